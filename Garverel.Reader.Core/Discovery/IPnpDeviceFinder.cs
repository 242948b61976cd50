/*
 * Contract that takes device identifiers and returns a sequence of found Plug and Play device
 * strings.
 */
namespace Garverel.Reader.Core.Discovery
{
    using System.Collections.Generic;

    public interface IPnpDeviceFinder
    {
        IEnumerable<string> FindPnpDevices(IEnumerable<string> deviceIds);
    }
}
