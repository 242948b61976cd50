namespace Jalterex.Remoting
{
    static class Helpers
    {
        /// <summary>
        /// Shared zero-length array; being empty, it cannot be altered through the reference.
        /// </summary>
        public static readonly byte[] EmptyByteArray = new byte[0];
    }
}
