/*
 * Reads the last two bytes of a response as one big-endian number: { ..., 0x6A, 0x82 } gives
 * 0x6A82. A null array or fewer than two bytes gives null.
 */
namespace Garverel.Reader.Core.Models
{
    public static class ResponseEx
    {
        public static int? GetResponseStatus(this byte[] array)
        {
            if (array == null)
            {
                return null;
            }

            var length = array.Length;

            if (length < 2)
            {
                return null;
            }

            return (array[length - 2] << 8) | array[length - 1];
        }
    }
}
