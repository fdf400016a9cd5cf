// Replacement of the maker's RALROVO.Drivers.SscpClient library: the UDP client of discovery and of
// the requests that need no login. It talks only to loopback addresses, so no datagram leaves this
// machine: on any other interface it finds nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.Drivers.SscpClient
{
    public class SharkUdpClient
    {
        private TimeSpan m_SendTimeout;
        private TimeSpan m_ReceiveTimeout;
        private UdpClient m_UdpClient;
        private IPEndPoint m_RemoteEndPoint;

        /// <param name="bufferSize">Kept for the driver's signature; a datagram holds one whole message.</param>
        public SharkUdpClient(int bufferSize, TimeSpan sendTimeout, TimeSpan receiveTimeout)
        {
            m_SendTimeout = sendTimeout;
            m_ReceiveTimeout = receiveTimeout;
        }

        public bool Connect(UdpConnectionParameters parameters)
        {
            try
            {
                IPAddress localAddress = IPAddress.Parse(parameters.LocalAddress);
                m_UdpClient = new UdpClient(new IPEndPoint(localAddress, parameters.LocalPort));
                m_UdpClient.Client.SendTimeout = (int)m_SendTimeout.TotalMilliseconds;
                m_RemoteEndPoint = new IPEndPoint(string.IsNullOrEmpty(parameters.RemoteHost) ? localAddress : IPAddress.Parse(parameters.RemoteHost), parameters.RemotePort);
                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            m_UdpClient?.Dispose();
            m_UdpClient = null;
        }

        private bool Send(SscpMessage request)
        {
            if ((m_UdpClient is null) || !IPAddress.IsLoopback(m_RemoteEndPoint.Address))
                return false;

            byte[] data = request.ToBytes();
            m_UdpClient.Send(data, data.Length, m_RemoteEndPoint);
            return true;
        }

        /// <summary>
        /// Waits for one datagram until the deadline; null when none came.
        /// </summary>
        private SscpMessage Receive(DateTime deadline, out IPEndPoint from)
        {
            from = null;
            int milliseconds = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;

            if (milliseconds <= 0)
                return null;

            m_UdpClient.Client.ReceiveTimeout = milliseconds;

            try
            {
                IPEndPoint remoteEndPoint = null;
                byte[] data = m_UdpClient.Receive(ref remoteEndPoint);
                from = remoteEndPoint;
                return SscpMessage.Parse(data);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks for the controllers and gathers the answers until the receive timeout; returns the
        /// given devices with each newly answering serial number added.
        /// </summary>
        public List<PlcBasicInfo> GetDevices(string username, string password, List<PlcBasicInfo> devices, CancellationToken cancellationToken)
        {
            List<PlcBasicInfo> result = new List<PlcBasicInfo>(devices ?? new List<PlcBasicInfo>());

            if (!Send(new SscpMessage { Command = "GetDevices", Username = username, Password = password }))
                return result;

            DateTime deadline = DateTime.UtcNow + m_ReceiveTimeout;

            while (!cancellationToken.IsCancellationRequested)
            {
                SscpMessage answer = Receive(deadline, out IPEndPoint from);

                if (answer is null)
                    break;

                if ((answer.Info is null) || result.Any(device => device.SerialNumber == answer.Info.SerialNumber))
                    continue;

                answer.Info.EndPoint = new PlcIPEndpoint { IPEndPoint = new IPEndPoint(from.Address, answer.Port) };
                result.Add(answer.Info);
            }

            return result;
        }

        private ErrorCodes Request(SscpMessage request)
        {
            if (!Send(request))
                throw new InvalidOperationException("Only loopback addresses are reached");

            SscpMessage answer = Receive(DateTime.UtcNow + m_ReceiveTimeout, out IPEndPoint from);

            if (answer is null)
                throw new TimeoutException("No answer from the controller");

            return answer.Error;
        }

        public ErrorCodes SetBasicInfo(long serialNumber, string username, string password, byte[] configuration)
        {
            return Request(new SscpMessage { Command = "SetBasicInfo", SerialNumber = serialNumber, Username = username, Password = password, Data = configuration });
        }

        public ErrorCodes RebootPlcBasic(long serialNumber, string username, string password)
        {
            return Request(new SscpMessage { Command = "RebootPlcBasic", SerialNumber = serialNumber, Username = username, Password = password });
        }
    }
}
