// Replacement of the maker's RALROVO.Drivers.SscpClient library: the TCP client of a controller,
// speaking the plain wire format of SscpMessage, in TLS when asked (the controller stand-in's
// self-signed certificate is accepted).
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.Drivers.SscpClient
{
    public class SharkTcpClient
    {
        private readonly int m_BufferSize;
        private TimeSpan m_SendTimeout;
        private TimeSpan m_ReceiveTimeout;
        private TcpClient m_TcpClient;
        private Stream m_Stream;
        private StreamReader m_Reader;

        public event OperationProgressDelegate OperationProgress;

        /// <summary>
        /// Receive timeout of the commands that run long on the controller.
        /// </summary>
        public TimeSpan TimeoutForSystemCommandExecution { get; set; }

        /// <param name="bufferSize">Largest data chunk of one transfer message.</param>
        public SharkTcpClient(int bufferSize, TimeSpan sendTimeout, TimeSpan receiveTimeout, ProtocolParser.ChecksumType checksumType)
        {
            // The checksum type is ignored here, because messages travel as text lines without a
            // checksum. The buffer size only sets the chunk size of SendData and ReceiveData.
            m_BufferSize = bufferSize;
            m_SendTimeout = sendTimeout;
            m_ReceiveTimeout = receiveTimeout;
            TimeoutForSystemCommandExecution = receiveTimeout;
        }

        public bool Connect(TcpConnectionParameters parameters)
        {
            try
            {
                m_TcpClient = new TcpClient();

                // The send timeout also limits how long the connection attempt may take.
                if (!m_TcpClient.ConnectAsync(parameters.Host, parameters.Port).Wait(m_SendTimeout))
                {
                    Disconnect();
                    return false;
                }

                m_Stream = m_TcpClient.GetStream();
                ChangeTimeouts(m_SendTimeout, m_ReceiveTimeout);

                if (parameters.Secure)
                {
                    SslStream sslStream = new SslStream(m_Stream, false, (sender, certificate, chain, errors) => true);
                    sslStream.AuthenticateAsClient(parameters.Host);
                    m_Stream = sslStream;
                }

                m_Reader = new StreamReader(m_Stream, new UTF8Encoding(false));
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
            m_Reader?.Dispose();
            m_Stream?.Dispose();
            m_TcpClient?.Dispose();
            m_Reader = null;
            m_Stream = null;
            m_TcpClient = null;
        }

        public void ChangeTimeouts(TimeSpan sendTimeout, TimeSpan receiveTimeout)
        {
            m_SendTimeout = sendTimeout;
            m_ReceiveTimeout = receiveTimeout;

            if (m_TcpClient is not null)
            {
                m_TcpClient.SendTimeout = (int)sendTimeout.TotalMilliseconds;
                m_TcpClient.ReceiveTimeout = (int)receiveTimeout.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Sends one request and reads its answer; a broken or silent connection throws.
        /// </summary>
        private SscpMessage Request(SscpMessage request, bool systemCommand = false)
        {
            if (m_Stream is null)
                throw new InvalidOperationException("Not connected");

            // The receive timeout is set again for each request. Commands that run long on the
            // controller use TimeoutForSystemCommandExecution, and all others use the normal
            // timeout.
            m_TcpClient.ReceiveTimeout = (int)(systemCommand ? TimeoutForSystemCommandExecution : m_ReceiveTimeout).TotalMilliseconds;
            m_Stream.Write(Encoding.UTF8.GetBytes(request.ToLine() + "\n"));
            m_Stream.Flush();

            string answer = m_Reader.ReadLine();

            if (answer is null)
                throw new IOException("Connection closed by the controller");

            return SscpMessage.Parse(answer);
        }

        public bool LoginExtended(byte sscpAddress, string username, string password, string proxyId)
        {
            return Request(new SscpMessage { Command = "Login", SscpAddress = sscpAddress, Username = username, Password = password, ProxyId = proxyId }).Error == ErrorCodes.OK;
        }

        /// <summary>
        /// Never throws, so it can be called while a failure is handled.
        /// </summary>
        public bool Logout(byte sscpAddress)
        {
            try
            {
                return Request(new SscpMessage { Command = "Logout", SscpAddress = sscpAddress }).Error == ErrorCodes.OK;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private PlcBasicInfo GetInfo(string command, byte sscpAddress, long serialNumber, string username, string password)
        {
            SscpMessage answer = Request(new SscpMessage { Command = command, SscpAddress = sscpAddress, SerialNumber = serialNumber, Username = username, Password = password });

            if (answer.Error != ErrorCodes.OK)
                return null;

            // The endpoint is the TCP peer this client is connected to, not an address reported by
            // the controller.
            answer.Info.EndPoint = new PlcIPEndpoint { IPEndPoint = m_TcpClient.Client.RemoteEndPoint as System.Net.IPEndPoint };
            return answer.Info;
        }

        /// <summary>
        /// Basic info without the configuration; a serial number of -1 takes any controller.
        /// </summary>
        public PlcBasicInfo GetBasicInfoSimple(byte sscpAddress, long serialNumber, string username, string password)
        {
            return GetInfo("GetBasicInfoSimple", sscpAddress, serialNumber, username, password);
        }

        public PlcBasicInfo GetBasicInfo(byte sscpAddress, long serialNumber, string username, string password)
        {
            return GetInfo("GetBasicInfo", sscpAddress, serialNumber, username, password);
        }

        public ErrorCodes SetBasicInfo(byte sscpAddress, long serialNumber, string username, string password, byte[] configuration)
        {
            return Request(new SscpMessage { Command = "SetBasicInfo", SscpAddress = sscpAddress, SerialNumber = serialNumber, Username = username, Password = password, Data = configuration }).Error;
        }

        public ErrorCodes RebootPlcBasic(byte sscpAddress, long serialNumber, string username, string password)
        {
            return Request(new SscpMessage { Command = "RebootPlcBasic", SscpAddress = sscpAddress, SerialNumber = serialNumber, Username = username, Password = password }).Error;
        }

        public bool RebootPlc(byte sscpAddress, bool coldRestart)
        {
            return Request(new SscpMessage { Command = "RebootPlc", SscpAddress = sscpAddress, Flags = new[] { coldRestart } }).Error == ErrorCodes.OK;
        }

        public bool GetPlcStatistics(byte sscpAddress, out PlcStatistics plcStatistics)
        {
            SscpMessage answer = Request(new SscpMessage { Command = "GetPlcStatistics", SscpAddress = sscpAddress });
            plcStatistics = answer.Statistics;
            return answer.Error == ErrorCodes.OK;
        }

        /// <summary>
        /// Sends the stream in chunks of the buffer size to the file of the data identification.
        /// </summary>
        public bool SendData(byte sscpAddress, Stream stream, string dataIdentification, uint length, DateTime time, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[m_BufferSize];
            long offset = 0;

            do
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // The time argument is not used. Example: a length of 10 with a 4-byte buffer
                // sends chunks of 4, 4 and 2. If the stream ends early, an empty chunk is sent and
                // the method returns false.
                int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - offset));
                SscpMessage answer = Request(new SscpMessage { Command = "SendData", SscpAddress = sscpAddress, Path = dataIdentification, Offset = offset, Length = length, Data = buffer[..count] });

                if (answer.Error != ErrorCodes.OK)
                    return false;

                offset += count;
                OperationProgress?.Invoke(this, length == 0 ? 100 : 100d * offset / length, null);

                if (count == 0)
                    break;
            }
            while (offset < length);

            return offset == length;
        }

        /// <summary>
        /// Reads the file of the data identification into the stream; a maximum length of 0 reads
        /// it all.
        /// </summary>
        public bool ReceiveData(byte sscpAddress, string dataIdentification, Stream stream, CancellationToken cancellationToken, uint maxLength)
        {
            long offset = 0;
            long length;

            do
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                SscpMessage answer = Request(new SscpMessage { Command = "ReceiveData", SscpAddress = sscpAddress, Path = dataIdentification, Offset = offset, Length = m_BufferSize });

                if (answer.Error != ErrorCodes.OK)
                    return false;

                // The total comes from each answer and is capped by maxLength. Example: a 10-byte
                // file, a 4-byte buffer and maxLength 6 read 4 bytes, then 2, and return true.
                length = (maxLength == 0) ? answer.Length : Math.Min(maxLength, answer.Length);
                int count = (int)Math.Min(answer.Data.Length, length - offset);
                stream.Write(answer.Data, 0, count);
                offset += count;
                OperationProgress?.Invoke(this, length == 0 ? 100 : 100d * offset / length, null);

                if (answer.Data.Length == 0)
                    break;
            }
            while (offset < length);

            return offset == length;
        }

        public bool AcceptNewImageV2(byte sscpAddress, bool first, bool second)
        {
            return Request(new SscpMessage { Command = "AcceptNewImageV2", SscpAddress = sscpAddress, Flags = new[] { first, second } }, true).Error == ErrorCodes.OK;
        }

        public bool StartPlcApplication(byte sscpAddress, RunMode runMode, bool clearFlashVariables, bool clearRetainVariables, bool clearManualModes, bool runAsColdRestart)
        {
            return Request(new SscpMessage { Command = "StartPlcApplication", SscpAddress = sscpAddress, RunMode = runMode, Flags = new[] { clearFlashVariables, clearRetainVariables, clearManualModes, runAsColdRestart } }, true).Error == ErrorCodes.OK;
        }

        public bool CreateBootProject(byte sscpAddress, int projectIndex)
        {
            return Request(new SscpMessage { Command = "CreateBootProject", SscpAddress = sscpAddress, Index = projectIndex }, true).Error == ErrorCodes.OK;
        }

        public bool ClearDirectory(byte sscpAddress, KnownDirectoryId knownDirectoryId)
        {
            return Request(new SscpMessage { Command = "ClearDirectory", SscpAddress = sscpAddress, Directory = knownDirectoryId }, true).Error == ErrorCodes.OK;
        }
    }
}
