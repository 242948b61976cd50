using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Jalterex.Remoting
{

    internal static class Helpers
    {

        public static readonly Task CompletedTask = CreateCompletedTask();

        /// <summary>
        /// A TaskCompletionSource given a result yields a task that is already complete.
        /// </summary>
        private static Task CreateCompletedTask()
        {
            var source = new TaskCompletionSource<byte>();
            source.SetResult(default);
            return source.Task;
        }

        /// <summary>
        /// Shared by every zero-length frame, so it must never be written to.
        /// </summary>
        public static readonly byte[] EmptyByteArray = new byte[0];

        public static EndPoint ParseEndPoint(string endpoint)
        {
            if (endpoint.StartsWith("tcp://"))
            {
                endpoint = endpoint.Substring(6);
                var index = endpoint.LastIndexOf(':');
                if (index <= 0)
                    return null;
                var address = endpoint.Substring(0, index);
                var port = endpoint.Substring(index + 1);
                if (Int32.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    if (value < 0 || 0xFFFF < value)
                        throw new NotSupportedException($"The end point port is not supported. Port: \"{port}\".");
                    if (address == "*")
                        return new IPEndPoint(IPAddress.IPv6Any, value);
                    else if (IPAddress.TryParse(address, out var ip))
                        return new IPEndPoint(ip, value);
                    else
                        return new DnsEndPoint(address, value, AddressFamily.InterNetwork);
                }
            }
            throw new NotSupportedException($"The end point format is not supported.\nEnd point:\"{endpoint}\".");
        }

    }

}
