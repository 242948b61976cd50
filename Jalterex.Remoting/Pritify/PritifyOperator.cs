using System;
using System.Text;

namespace Jalterex.Remoting.Pritify
{
    /// <summary>
    /// Hex dump for the transport log: one line of sixteen bytes, led by the offset of its first.
    /// </summary>
    public static class PritifyOperator
    {
        private const int BytesPerLine = 16;

        public static string Pritify(byte[] bytes)
        {
            return Pritify(new ArraySegment<byte>(bytes));
        }

        public static string Pritify(ArraySegment<byte> bytes)
        {
            var text = new StringBuilder();
            for (var line = 0; line < bytes.Count; line += BytesPerLine)
            {
                if (line > 0)
                    text.Append('\n');
                text.Append(line.ToString("X4")).Append(' ');
                for (var i = line; i < Math.Min(line + BytesPerLine, bytes.Count); i++)
                    text.Append(' ').Append(bytes[i].ToString("X2"));
            }
            return text.ToString();
        }
    }
}
