namespace Garverel.Reader.Core.Wrapers
{
    /// <summary>
    /// Contract for the byte stream: read an expected count with retries and delays, write bytes,
    /// count pending bytes, and close.
    /// </summary>
    public interface IStream
    {
        byte[] Read(int expectedByteCount, int tryCount, int delayBetweenTries);
        void Write(byte[] bytes);
        int BytesToRead { get; }
        void Close();
    }
}
