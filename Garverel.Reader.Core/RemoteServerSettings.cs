/*
 * Immutable pair of server and service endpoint strings, built from app settings by the
 * configuration module.
 */
namespace Garverel.Reader.Core
{
    public class RemoteServerSettings
    {
        public string ServerEndPoint { get; }

        public string ServiceEndPoint { get; }

        public RemoteServerSettings(string serverEndPoint, string serviceEndPoint)
        {
            ServerEndPoint = serverEndPoint;
            ServiceEndPoint = serviceEndPoint;
        }
    }
}
