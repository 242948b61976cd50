/*
 * Contract for a connection with an address, open and close steps, disposal, and a wrapped stream.
 */
namespace Garverel.Reader.Core.Wrapers
{
    public interface IClient
    {
        string Address { get; }
        WrapedStream Stream { get; }
        void Close();
        void Dispose();
        void Open();
    }
}
