// Replacement of the maker's RALROVO.Drivers.SscpClient library: where a client connects.
namespace RALROVO.Drivers.SscpClient
{
    public class TcpConnectionParameters
    {
        public string Host { get; }
        public int Port { get; }
        public bool Secure { get; }

        public TcpConnectionParameters(string host, int port, bool secure)
        {
            Host = host;
            Port = port;
            Secure = secure;
        }
    }

    public class UdpConnectionParameters
    {
        /// <summary>
        /// Empty means the address the client is bound to.
        /// </summary>
        public string RemoteHost { get; }
        public int RemotePort { get; }
        public string LocalAddress { get; }
        public int LocalPort { get; }

        public UdpConnectionParameters(string remoteHost, int remotePort, string localAddress, int localPort)
        {
            RemoteHost = remoteHost;
            RemotePort = remotePort;
            LocalAddress = localAddress;
            LocalPort = localPort;
        }
    }
}
