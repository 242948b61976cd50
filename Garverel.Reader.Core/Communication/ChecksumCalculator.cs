namespace Garverel.Reader.Core.Communication
{
    public static class ChecksumCalculator
    {
        /// <summary>
        /// Returns the two's-complement of the byte sum so the whole packet sums to 0 mod 256; e.g.
        /// bytes summing to 300 give 212.
        /// </summary>
        public static byte CalculateChecksum(byte[] bytes)
        {
            int sum = 0;

            foreach (var b in bytes)
            {
                sum += b;
            }

            return (byte)(256 - sum % 256);
        }

        /// <summary>
        /// Returns true when the sum is not zero mod 256, that is, when the checksum does not match.
        /// </summary>
        public static bool IsInvalidPacket(byte[] bytes)
        {
            int sum = 0;

            foreach (var b in bytes)
            {
                sum += b;
            }

            return sum % 256 != 0;
        }
    }
}
