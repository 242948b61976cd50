/*
 * Contract for listening for readers and raising OnDeviceDiscovered with a string per discovered
 * device.
 */
namespace Garverel.Reader.Core.Discovery
{
    using System;

    public interface IReaderDiscoveryService
    {
        event Action<string> OnDeviceDiscovered;
        void Listen();
    }
}
