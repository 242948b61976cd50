/*
 * Contract for a listener that raises OnPacketReceived with received packets between Start and
 * Stop.
 */
namespace Garverel.Reader.Core.Communication.Portation
{
    public interface IPacketListener
    {
        void Start();
        void Stop();
        event OnPacketReceivedEventHandler OnPacketReceived;
    }
}
