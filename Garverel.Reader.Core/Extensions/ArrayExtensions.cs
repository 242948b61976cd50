/*
 * Holds two groups of extension helpers. The first is typed readers over a NameValueCollection of
 * settings, each answering null for a missing, blank or unparseable value. The second is array
 * helpers for slicing, joining and hex formatting used by the packet code.
 */
using System;

namespace Garverel.Reader.Core.Extensions
{
    public static class SettingsEx
    {
        public static string GetString(this System.Collections.Specialized.NameValueCollection settings, string key)
        {
            var value = settings[key];

            // Blank or whitespace-only values count as missing, so the typed readers below see
            // null for them.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value;
        }

        public static Guid? GetGuid(this System.Collections.Specialized.NameValueCollection settings, string key)
        {
            var value = settings.GetString(key);

            if (value == null)
            {
                return null;
            }

            Guid result;
            if (!Guid.TryParse(value, out result))
            {
                return null;
            }

            return result;
        }

        public static TimeSpan? GetTimeSpan(this System.Collections.Specialized.NameValueCollection settings, string key)
        {
            var value = settings.GetString(key);

            if (value == null)
            {
                return null;
            }

            int number;
            // A plain integer is taken as milliseconds: "1500" gives 1.5 seconds. Otherwise a
            // TimeSpan string such as "00:02:00" gives two minutes.
            if (int.TryParse(value, out number))
            {
                return TimeSpan.FromMilliseconds(number);
            }

            TimeSpan result;
            if (TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                return result;
            }

            return null;
        }

        public static byte[] GetBytesBase64(this System.Collections.Specialized.NameValueCollection settings, string key)
        {
            var value = settings.GetString(key);

            if (value == null)
            {
                return null;
            }

            // Invalid Base64 text yields null rather than an exception.
            try
            {
                return Convert.FromBase64String(value);
            }
            catch
            {
                return null;
            }
        }
    }

    public static class ArrayExtensions
    {
        /// <summary>
        /// Copies count elements starting at offset; offset + count past the end throws
        /// IndexOutOfRangeException, and count 0 gives an empty array.
        /// </summary>
        public static T[] SubArray<T>(this T[] array, int offset, int count)
        {
            var subArray = new T[count];

            for (int i = 0; i < count; i++)
            {
                subArray[i] = array[i + offset];
            }

            return subArray;
        }

        public static T[] Concat<T>(this T[] sourceArray, T[] arrayToAppend)
        {
            var newArray = new T[sourceArray.Length + arrayToAppend.Length];
            sourceArray.CopyTo(newArray, 0);
            arrayToAppend.CopyTo(newArray, sourceArray.Length);

            return newArray;
        }

        /// <summary>
        /// Two uppercase hex digits per byte without separators: { 0x0A, 0xFF } gives "0AFF".
        /// </summary>
        public static string ToHexString(this byte[] byteArray)
        {
            return BitConverter.ToString(byteArray).Replace("-", "");
        }
    }
}
