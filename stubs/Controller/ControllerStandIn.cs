// Stand-in for a controller (a device): answers discovery on UDP 8010 and the driver's requests on
// TCP 12346 (TLS on 12347; with a proxy id also 12348 and 12349) of one address, in the wire format
// of SscpMessage, keeping its files in a data folder. It never reports a valid licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALROVO;
using RALROVO.Drivers.SscpClient;
using RALROVO.Drivers.SscpParser;

namespace StandIn
{
    public sealed class ControllerStandIn : IDisposable
    {
        public const int DiscoveryPort = 8010;
        public const int TcpPort = 12346;

        public string Address { get; set; } = "127.0.0.1";
        public long SerialNumber { get; set; } = 0x1A2B3C4D;
        public string Name { get; set; } = "PLC1";
        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "admin";
        public byte SscpAddress { get; set; } = 1;
        public PlatformId Platform { get; set; } = PlatformId.ScadaController;
        public string RuntimeVersion { get; set; } = "2.4.0";
        public string ProxyId { get; set; }
        /// <summary>
        /// A data identification such as /d/web/css/a.css is the file of that path under it.
        /// </summary>
        public string DataFolder { get; set; }

        private readonly object m_Lock = new object();
        private readonly CancellationTokenSource m_Stop = new CancellationTokenSource();
        private readonly List<TcpListener> m_Listeners = new List<TcpListener>();
        private UdpClient m_UdpClient;
        private X509Certificate2 m_Certificate;
        private EvaluatorState m_State = EvaluatorState.RunningNormalTasks;

        private class Session
        {
            public bool Proxy;
            public bool LoggedIn;
        }

        public void Start()
        {
            // When no data folder is given, each start makes a fresh temporary folder, so files
            // written in one run are not seen by the next unless --data names a folder.
            DataFolder ??= Directory.CreateTempSubdirectory("controller-").FullName;
            IPAddress address = IPAddress.Parse(Address);

            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=controller stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    m_Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }

            m_UdpClient = new UdpClient(new IPEndPoint(address, DiscoveryPort));
            _ = Task.Run(ServeUdpAsync);

            Listen(address, TcpPort, false, false);
            Listen(address, TcpPort + 1, true, false);

            if (!string.IsNullOrEmpty(ProxyId))
            {
                Listen(address, TcpPort + 2, false, true);
                Listen(address, TcpPort + 3, true, true);
            }

            Console.WriteLine($"Controller {SerialNumber:X16} '{Name}' on {Address}, data folder {DataFolder}");
        }

        public void Dispose()
        {
            m_Stop.Cancel();
            m_UdpClient?.Dispose();

            foreach (TcpListener listener in m_Listeners)
            {
                listener.Stop();
            }
        }

        private void Listen(IPAddress address, int port, bool secure, bool proxy)
        {
            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            m_Listeners.Add(listener);

            _ = Task.Run(async () =>
            {
                while (!m_Stop.IsCancellationRequested)
                {
                    try
                    {
                        TcpClient client = await listener.AcceptTcpClientAsync(m_Stop.Token);
                        _ = Task.Run(() => ServeConnectionAsync(client, secure, new Session { Proxy = proxy }));
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            });
        }

        private async Task ServeConnectionAsync(TcpClient client, bool secure, Session session)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();

                    if (secure)
                    {
                        SslStream sslStream = new SslStream(stream);
                        await sslStream.AuthenticateAsServerAsync(m_Certificate);
                        stream = sslStream;
                    }

                    StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                    string line;

                    while ((line = await reader.ReadLineAsync(m_Stop.Token)) is not null)
                    {
                        SscpMessage request = SscpMessage.Parse(line);
                        SscpMessage answer = Handle(request, session);
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToLine() + "\n"));
                        await stream.FlushAsync();

                        // A reboot ends the connection after its answer.
                        if ((request.Command == "RebootPlc") && (answer.Error == ErrorCodes.OK))
                            break;
                    }
                }
                catch (Exception)
                {
                    // The connection ends.
                }
            }
        }

        private async Task ServeUdpAsync()
        {
            while (!m_Stop.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult received = await m_UdpClient.ReceiveAsync(m_Stop.Token);
                    byte[] answer = Handle(SscpMessage.Parse(received.Buffer), null).ToBytes();
                    await m_UdpClient.SendAsync(answer, answer.Length, received.RemoteEndPoint);
                }
                catch (Exception) when (!m_Stop.IsCancellationRequested)
                {
                    // A malformed datagram is not answered.
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Answers one request; session is null over UDP, where only discovery and the requests
        /// checked by serial number and credentials are served.
        /// </summary>
        private SscpMessage Handle(SscpMessage request, Session session)
        {
            SscpMessage answer = new SscpMessage { Command = request.Command };
            bool credentialsValid = (request.SerialNumber == SerialNumber) && (request.Username == Username) && (request.Password == Password);

            lock (m_Lock)
            {
                if (session is null)
                {
                    switch (request.Command)
                    {
                        case "GetDevices":
                            answer.Info = GetBasicInfo(false);
                            // The port in the discovery answer is always the plain TCP port, even
                            // when a proxy id is set.
                            answer.Port = TcpPort;
                            break;
                        case "SetBasicInfo":
                        case "RebootPlcBasic":
                            answer.Error = HandleBasicRequest(request, credentialsValid);
                            break;
                        default:
                            answer.Error = ErrorCodes.UnknownCommand;
                            break;
                    }
                }
                else if (request.Command == "Login")
                {
                    // The proxy id is compared only on the two proxy ports. On the other ports,
                    // any proxy id in the request is ignored.
                    session.LoggedIn = (request.SscpAddress == SscpAddress) && (request.Username == Username) && (request.Password == Password) && (!session.Proxy || (request.ProxyId == ProxyId));
                    answer.Error = session.LoggedIn ? ErrorCodes.OK : ErrorCodes.AccessDenied;
                }
                else if (!session.LoggedIn)
                {
                    answer.Error = ErrorCodes.NotLoggedIn;
                }
                else
                {
                    answer.Error = HandleSessionRequest(request, answer, session, credentialsValid);
                }
            }

            string detail = (request.Command == "ClearDirectory") ? request.Directory.ToString() : request.Path;
            Console.WriteLine($"[{Address}] {(session is null ? "UDP" : "TCP")} {request.Command} {detail} {(request.Flags is null ? "" : string.Join(",", request.Flags))}: {answer.Error}");
            return answer;
        }

        private ErrorCodes HandleBasicRequest(SscpMessage request, bool credentialsValid)
        {
            if (!credentialsValid)
                return ErrorCodes.AccessDenied;

            if (request.Command == "SetBasicInfo")
            {
                WriteFile("/sys/config", request.Data, 0);
            }

            return ErrorCodes.OK;
        }

        private ErrorCodes HandleSessionRequest(SscpMessage request, SscpMessage answer, Session session, bool credentialsValid)
        {
            switch (request.Command)
            {
                case "Logout":
                    session.LoggedIn = false;
                    return ErrorCodes.OK;
                case "GetBasicInfoSimple":
                    answer.Info = GetBasicInfo(false);
                    return ((request.SerialNumber == -1) || (request.SerialNumber == SerialNumber)) ? ErrorCodes.OK : ErrorCodes.AccessDenied;
                case "GetBasicInfo":
                    answer.Info = credentialsValid ? GetBasicInfo(true) : null;
                    return credentialsValid ? ErrorCodes.OK : ErrorCodes.AccessDenied;
                case "SetBasicInfo":
                case "RebootPlcBasic":
                    return HandleBasicRequest(request, credentialsValid);
                // Nothing is restarted and the cold-restart flag is ignored. The only effect is
                // that the connection closes after this answer, so a client has to connect again.
                case "RebootPlc":
                    return ErrorCodes.OK;
                case "GetPlcStatistics":
                    answer.Statistics = new PlcStatistics { EvalState = m_State };
                    return ErrorCodes.OK;
                case "SendData":
                    return WriteFile(request.Path, request.Data, request.Offset);
                case "ReceiveData":
                    return ReadFile(request, answer);
                // The flags of this request are ignored. The only effect is that later statistics
                // report Stopped until StartPlcApplication is called.
                case "AcceptNewImageV2":
                    m_State = EvaluatorState.Stopped;
                    return ErrorCodes.OK;
                case "StartPlcApplication":
                    m_State = EvaluatorState.RunningNormalTasks;
                    return ErrorCodes.OK;
                // The project index is ignored and no boot project is written.
                case "CreateBootProject":
                    return ErrorCodes.OK;
                case "ClearDirectory":
                    // Any directory other than Web clears /oem.
                    string folder = GetFilePath(request.Directory == KnownDirectoryId.Web ? "/d/web" : "/oem");

                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);

                    Directory.CreateDirectory(folder);
                    return ErrorCodes.OK;
                default:
                    return ErrorCodes.UnknownCommand;
            }
        }

        private PlcBasicInfo GetBasicInfo(bool withConfiguration)
        {
            string configurationPath = GetFilePath("/sys/config");

            return new PlcBasicInfo
            {
                SerialNumber = SerialNumber,
                Name = Name,
                PlatformId = Platform,
                PlatformString = Platform.ToString(),
                RuntimeVersion = new SoftwareVersion { VersionString = RuntimeVersion },
                RunApplicationVersion = new SoftwareVersion { VersionString = "1.0.0" },
                LicenseStatus = LicenseStatus.NoLicense,
                SlaveAddress = SscpAddress,
                NumberOfIoModuleSlots = 0,
                IoModules = new string[0],
                Configuration = !withConfiguration ? null : File.Exists(configurationPath) ? File.ReadAllBytes(configurationPath) : GetDefaultConfiguration()
            };
        }

        private byte[] GetDefaultConfiguration()
        {
            WBXmlDocument document = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
            document.AddNewToken(WBXmlDocument.TokenKind.Cmd, 10, 5, "cloudAccess");
            document.LoadXml($"<hwconfig><network><ethernet address=\"{Address}\" mask=\"255.0.0.0\" dhcp=\"0\" /></network><sscp address=\"{SscpAddress}\" port=\"{TcpPort}\" /><cloudAccess enabled=\"0\" /></hwconfig>");
            return document.GetBytes();
        }

        private static byte[] GetDefaultCapabilities()
        {
            WBXmlDocument document = new WBXmlDocument();
            document.LoadXml("<capabilities><terminal><hmi><web available=\"1\" /></hmi></terminal><execute><bootproject maxcount=\"1\" /><oem><parameters supported=\"1\" /></oem></execute></capabilities>");
            return document.GetBytes();
        }

        /// <summary>
        /// The file of a data identification under the data folder.
        /// </summary>
        private string GetFilePath(string dataIdentification)
        {
            return Path.Combine(DataFolder, dataIdentification.TrimStart('/'));
        }

        private ErrorCodes WriteFile(string dataIdentification, byte[] data, long offset)
        {
            string path = GetFilePath(dataIdentification);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // An offset of 0 truncates, so a new upload replaces the old file. The announced total
            // length is ignored, so a shorter upload at a later offset leaves the old tail in
            // place.
            using (FileStream stream = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                stream.Position = offset;
                stream.Write(data ?? new byte[0]);
            }

            return ErrorCodes.OK;
        }

        private ErrorCodes ReadFile(SscpMessage request, SscpMessage answer)
        {
            string path = GetFilePath(request.Path);
            byte[] content;

            if (File.Exists(path))
                content = File.ReadAllBytes(path);
            else if (request.Path == "/sys/caps")
                content = GetDefaultCapabilities();
            else
                return ErrorCodes.NotFound;

            // Example: a 10-byte file, offset 4 and length 100 give bytes 4 to 9, with Length 10
            // as the whole size. An offset past the end gives an empty chunk.
            long offset = Math.Min(request.Offset, content.Length);
            answer.Length = content.Length;
            answer.Data = content[(int)offset..(int)Math.Min(content.Length, offset + request.Length)];
            return ErrorCodes.OK;
        }
    }
}
