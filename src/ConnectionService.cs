using RALROVO.Drivers.SscpClient;
using RALROVO.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace RALROVO.ValvaFen.CmdTool
{
    /// <summary>
    /// Wraps the driver clients for discovery, login, transfer and reboot; apart from
    /// DetectDevices, the operations report failure as false or null rather than throwing.
    /// </summary>
    public static class ConnectionService
    {
        /// <summary>
        /// Gets local IPv4 addresses
        /// </summary>
        private static IEnumerable<IPAddress> GetLocalAddresses()
        {
            List<IPAddress> retVal = new List<IPAddress>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.OperationalStatus == OperationalStatus.Unknown)
                {
                    foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            retVal.Add(addressInfo.Address);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Detects devices on reachable LANs/VPNs per specified credentials.
        /// </summary>
        /// <param name="userName">Device username.</param>
        /// <param name="password">Device password.</param>
        /// <param name="interfaceIpAddresses">IP addresses of which subnets detection should be run on. Use it to cover non-obvious networks.</param>
        /// <param name="cancellationToken">Cancellation token to stop detection in the middle.</param>
        /// <param name="progressIndication">Progress for UI: 0-100%.</param>
        /// <returns>Detected devices.</returns>
        public static IEnumerable<DetectedDevice> DetectDevices(
            string userName,
            string password,
            IEnumerable<IPAddress> interfaceIpAddresses,
            CancellationToken cancellationToken,
            Action<int> progressIndication)
        {
            // An empty or null list of interface addresses falls back to every IPv4 address on
            // interfaces that are up or whose state is unknown.
            var localIps = (interfaceIpAddresses?.Count() > 0) ? interfaceIpAddresses.ToArray() : GetLocalAddresses().ToArray();

            List<DetectedDevice> retVal = new List<DetectedDevice>();
            // Serial numbers deduplicate devices that answer on more than one interface; the first
            // interface that finds a device keeps it.
            HashSet<long> serials = new HashSet<long>();

            const int RETRIES = 3;

            // The device list is passed back into each GetDevices call, so results build up across
            // retries and are carried over to the next interface.
            var availableDevicesLastScan = new List<PlcBasicInfo>();
            for (int index = 0; index < localIps.Count(); ++index)
            {
                // Progress is reported per interface; for example, interface 1 of 4 reports 25%.
                progressIndication(100 * index / localIps.Length);
                cancellationToken.ThrowIfCancellationRequested();

                // Each scan binds to one local interface address, so the device records the
                // parameters of the interface that found it.
                UdpConnectionParameters udpConnectionParameters = new UdpConnectionParameters("", 8010, localIps[index].ToString(), 0);
                SharkUdpClient client = new SharkUdpClient(1500, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));
                client.Connect(udpConnectionParameters);

                try
                {
                    // A UDP broadcast can miss replies, so each interface is scanned three times.
                    for (int retryIndex = 0; retryIndex < RETRIES; ++retryIndex)
                    {
                        // Finer progress across all retries; for example, interface 1 of 2 on retry 2
                        // gives 100*(1*3+2)/(3*2) = 83%.
                        progressIndication((int)(100d * (index * RETRIES + retryIndex) / (RETRIES * localIps.Length)));
                        cancellationToken.ThrowIfCancellationRequested();
                        availableDevicesLastScan = client.GetDevices(userName, password, availableDevicesLastScan, cancellationToken);
                    }
                }
                finally
                {
                    client.Disconnect();
                }

                if ((availableDevicesLastScan != null) && (availableDevicesLastScan.Count > 0))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    foreach (var device in availableDevicesLastScan)
                    {
                        // Skips duplicates; because the list is carried over, devices found on
                        // earlier interfaces show up again here.
                        if (serials.Contains(device.SerialNumber))
                            continue;

                        serials.Add(device.SerialNumber);
                        retVal.Add(new DetectedDevice()
                        {
                            PlcBasicInfo = device,
                            ConnectionParameters = udpConnectionParameters
                        });
                    }
                }
            }

            progressIndication(100);
            // Cancellation is still reported here even after progress has reached 100%.
            cancellationToken.ThrowIfCancellationRequested();

            return retVal;
        }

        /// <summary>
        /// Logins to PLC via TCP (optional) and transmits basic information. Fills ConnectionInfo.Client property with a set Client.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True - information was received, False otherwise</returns>
        public static bool Login(ConnectionInfo connectionInfo, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            // Returns false on null input or cancellation. The client is stored on connectionInfo
            // even when login fails, so callers must check the result before using it.
            bool result = false;
            SharkTcpClient client = null;

            if (connectionInfo is null)
                return false;

            updateProgress(5);

            try
            {
                // Skip operation if it is already canceled
                if (cancellationToken.IsCancellationRequested) return false;

                // Proxy connections get a longer timeout because every request is relayed; an
                // empty or whitespace ProxyId means a direct connection.
                TimeSpan timeout = string.IsNullOrWhiteSpace(connectionInfo.ProxyId) ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(30);

                // Init client
                client = new SharkTcpClient(1500, timeout, timeout, ProtocolParser.ChecksumType.None);
                // System commands such as clearing directories or accepting images can run far
                // longer than normal requests.
                client.TimeoutForSystemCommandExecution = TimeSpan.FromSeconds(120);

                // Client created
                updateProgress(10);

                // Skip operation if it is already canceled
                if (cancellationToken.IsCancellationRequested) return false;

                // Connect
                result = client.Connect(new TcpConnectionParameters(connectionInfo.Host, connectionInfo.Port, connectionInfo.SecureConnection));

                // Connected
                updateProgress(40);

                // Each stage runs only if the previous one succeeded; a cancellation from here on
                // is handled as an exception, so the connected client is released.
                if (result == true)
                {
                    // Skip operation if it is already canceled
                    cancellationToken.ThrowIfCancellationRequested();

                    // Change connection timeouts to cloud-standard values
                    client.ChangeTimeouts(TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(50));

                    // LoginExtended with sscpAddress is similar to regular Login except that it allows to make a login via proxy.
                    result = client.LoginExtended(connectionInfo.SscpAddress, connectionInfo.Username, connectionInfo.Password, connectionInfo.ProxyId);

                    // Logged in
                    updateProgress(60);
                }

                if (result == true)
                {
                    // Skip operation if it is already canceled
                    cancellationToken.ThrowIfCancellationRequested();

                    // Get basic plc info
                    var info = client.GetBasicInfoSimple(connectionInfo.SscpAddress, -1, connectionInfo.Username, connectionInfo.Password);
                    // A null info keeps any PlcBasicInfo that was already on connectionInfo.
                    if (info != null)
                        connectionInfo.PlcBasicInfo = info;

                    // Basic info downloaded
                    updateProgress(80);
                }
            }
            catch (Exception)
            {
                // On an exception, the client is logged out and disconnected, but it is still
                // assigned to connectionInfo below.
                if (client != null)
                {
                    client.Logout(connectionInfo.SscpAddress);
                    client.Disconnect();

                    result = false;
                }
            }

            connectionInfo.Client = client;

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Downloads plc statistics.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        private static bool Client_GetPlcStatistics(ConnectionInfo connectionInfo, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;
            PlcStatistics plcStatistics = null;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            updateProgress(5);

            // Read
            try
            {
                result = connectionInfo.Client.GetPlcStatistics(connectionInfo.SscpAddress, out plcStatistics);
                connectionInfo.PlcStatistics = plcStatistics;
            }
            catch (Exception)
            {
                result = false;
            }

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Waits until plc statistics state be EvaluatorState required.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="requiredState">Required state whether it should waits for. Pass null if just wait for any state.</param>
        /// <param name="timeout">Operation hard timeout. Quick step 2sec.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_WaitForState(
            ConnectionInfo connectionInfo,
            EvaluatorState? requiredState,
            TimeSpan timeout,
            CancellationToken cancellationToken,
            Action<int> updateProgress
        )
        {
            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // UTC is used so that local clock changes cannot stretch or shorten the wait.
            DateTime startedTime = DateTime.UtcNow;
            DateTime finishTime = startedTime + timeout;

            do
            {
                // Sleeps before every poll, so the state is never read immediately and each check
                // costs at least 2 seconds.
                Thread.Sleep(2000);

                // Read
                Client_GetPlcStatistics(connectionInfo, cancellationToken, progress => { });

                // Elapsed time as a percentage of the timeout, capped at 100; for example, 12 s
                // into a 30 s wait gives 40%.
                updateProgress(Math.Min(100, (int)(100L * (DateTime.UtcNow.Ticks - startedTime.Ticks) / (finishTime.Ticks - startedTime.Ticks))));
            } while ((connectionInfo.PlcStatistics?.EvalState != requiredState) && (DateTime.UtcNow < finishTime) && !cancellationToken.IsCancellationRequested); // wait some time to apply it

            // With a null requiredState, the loop only ends when EvalState is null or when the
            // wait times out or is cancelled.
            return connectionInfo.PlcStatistics?.EvalState == requiredState;
        }

        /// <summary>
        /// Uploads given stream to PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="stream">Data to be sent.</param>
        /// <param name="dataIdentification">Shark data identification, e.g. SHARK_DATA_IDENT_STATIC_CONTENT_ZIP_FILE etc.</param>
        /// <param name="acceptImage">Whether to accept new image after upload or not.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_WriteStream(ConnectionInfo connectionInfo, Stream stream, string dataIdentification, bool acceptImage, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // Progress events assigned
            OperationProgressDelegate progressEvent = (s, percent, userData) => updateProgress(10 + (int)(70 * percent / 100));
            // Driver progress (0 to 100) is mapped to the 10 to 80% band; the later steps use 80
            // to 100%.
            connectionInfo.Client.OperationProgress += progressEvent;

            try
            {
                // Len
                updateProgress(10);

                // The length is cast to uint, so streams larger than 4 GB are not supported.
                result = connectionInfo.Client.SendData(
                    connectionInfo.SscpAddress,
                    stream,
                    dataIdentification,
                    (uint)stream.Length,
                    DateTime.UtcNow,
                    cancellationToken
                );

                // Sent
                updateProgress(80);

                if (result == true)
                {
                    if (acceptImage == true)
                    {
                        // wait some time to apply it
                        Thread.Sleep(1000);

                        // Assumes failure until the controller reaches Stopped and then
                        // RunningNormalTasks.
                        bool acceptImageFailed = true;

                        // The return value is not checked here; only the state transitions that
                        // follow decide success.
                        connectionInfo.Client.AcceptNewImageV2(connectionInfo.SscpAddress, false, false);

                        // Wait until controller reboot.
                        if (Client_WaitForState(connectionInfo, EvaluatorState.Stopped, TimeSpan.FromSeconds(30), cancellationToken, progress => updateProgress(80 + 10 * progress / 100)))
                        {
                            acceptImageFailed = false;

                            connectionInfo.Client.StartPlcApplication(connectionInfo.SscpAddress, RunMode.Normal, true, true, true, true);

                            acceptImageFailed = !Client_WaitForState(connectionInfo, EvaluatorState.RunningNormalTasks, TimeSpan.FromSeconds(30), cancellationToken, progress => updateProgress(90 + 10 * progress / 100));

                            // Creates the boot project even when the wait for the running state
                            // failed.
                            connectionInfo.Client.CreateBootProject(connectionInfo.SscpAddress, 0); // 0 is a first project index
                        }

                        if (acceptImageFailed == true)
                            result = false; // ACCEPT IMAGE failed
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception @ Client_WriteStream: {e.Message}");
                result = false;
            }

            // Progress events dismissed
            connectionInfo.Client.OperationProgress -= progressEvent;

            // Complete
            updateProgress(100);

            return result;

        }

        /// <summary>
        /// Uploads specified file to PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="fileName">File name to upload to PLC.</param>
        /// <param name="dataIdentification">Shark data identification, e.g. SHARK_DATA_IDENT_STATIC_CONTENT_ZIP_FILE etc.</param>
        /// <param name="acceptImage">Whether to accept new image after upload or not.</param>
        /// <param name="startPlcApplicationParameters">Start PLC application parameters.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_WriteFile(ConnectionInfo connectionInfo, string fileName, string dataIdentification, bool acceptImage, StartPlcApplicationParameters startPlcApplicationParameters, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // Progress events assigned
            OperationProgressDelegate progressEvent = (s, percent, userData) => updateProgress(10 + (int)(30 * percent / 100));
            // Driver progress is mapped to the 10 to 40% band, leaving room for the image
            // acceptance steps.
            connectionInfo.Client.OperationProgress += progressEvent;

            try
            {
                // Open
                updateProgress(10);

                // The file is closed before acceptance starts, so the accept and restart steps do
                // not hold it open.
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    result = connectionInfo.Client.SendData(
                        connectionInfo.SscpAddress,
                        fs,
                        dataIdentification,
                        (uint)fs.Length,
                        DateTime.UtcNow,
                        cancellationToken
                    );
                }

                if (result == true)
                {
                    if (acceptImage == true)
                    {
                        // wait some time to apply it
                        Thread.Sleep(1000);

                        // Sequence: accept the image, wait for Stopped, optionally clear OEM
                        // parameters, start the application, wait for Running, create the boot
                        // project, then refresh the info. The first step that fails skips all
                        // later steps but is still logged.
                        var acceptImageResult = connectionInfo.Client.AcceptNewImageV2(connectionInfo.SscpAddress, false, false);
                        updateProgress(45);

                        if (acceptImageResult == true)
                        {
                            // Wait until controller reboot.
                            acceptImageResult = Client_WaitForState(connectionInfo, EvaluatorState.Stopped, TimeSpan.FromSeconds(60), cancellationToken, progress => updateProgress(45 + 5 * progress / 100));
                        }

                        if (acceptImageResult == false)
                            Console.WriteLine("Client_WaitForState(EvaluatorState.Stopped) FAILED");

                        updateProgress(50);

                        if (acceptImageResult == true)
                        {
                            // Clears OEM parameters only when they were requested and the
                            // controller capabilities report support.
                            if (startPlcApplicationParameters.ClearOemParameters && connectionInfo.ControllerCapabilities.GetOemParametersSupported() > 0)
                            {
                                acceptImageResult = Client_ClearDirectory(
                                    connectionInfo,
                                    KnownDirectoryId.OemParameters,
                                    cancellationToken,
                                    progress => updateProgress(50 + 5 * progress / 100)
                                );
                            }
                        }

                        if (acceptImageResult == false)
                            Console.WriteLine("Client_ClearDirectory - Clear Oem Parameters FAILED");

                        if (acceptImageResult == true)
                        {
                            acceptImageResult = connectionInfo.Client.StartPlcApplication(
                                connectionInfo.SscpAddress,
                                startPlcApplicationParameters.RunMode,
                                startPlcApplicationParameters.ClearFlashVariables,
                                startPlcApplicationParameters.ClearRetainVariables,
                                startPlcApplicationParameters.ClearManualModes,
                                startPlcApplicationParameters.RunAsColdRestart
                            );
                        }

                        if (acceptImageResult == false)
                            Console.WriteLine("StartPlcApplication FAILED");

                        updateProgress(60);

                        if (acceptImageResult == true)
                        {
                            // Wait until controller reboot.
                            acceptImageResult = Client_WaitForState(connectionInfo, EvaluatorState.RunningNormalTasks, TimeSpan.FromSeconds(60), cancellationToken, progress => updateProgress(60 + 10 * progress / 100));
                        }

                        if (acceptImageResult == false)
                            Console.WriteLine("Client_WaitForState(EvaluatorState.RunningNormalTasks) FAILED");

                        updateProgress(70);

                        // A missing capabilities document reads as 0, so the boot project step is
                        // skipped.
                        if (connectionInfo.ControllerCapabilities.GetBootProjectMaxCount() > 0) // only if capable
                        {
                            if (acceptImageResult == true)
                            {
                                acceptImageResult = connectionInfo.Client.CreateBootProject(connectionInfo.SscpAddress, 0); // 0 is a first project index
                            }

                            if (acceptImageResult == false)
                                Console.WriteLine("CreateBootProject FAILED");
                        }

                        updateProgress(80);

                        if (acceptImageResult == true)
                        {
                            // Get basic plc info
                            var info = connectionInfo.Client.GetBasicInfoSimple(connectionInfo.SscpAddress, -1, connectionInfo.Username, connectionInfo.Password);
                            if (info != null)
                                connectionInfo.PlcBasicInfo = info;
                        }

                        updateProgress(90);

                        if (acceptImageResult == false)
                        {
                            Console.WriteLine("acceptImageResult FAILED");
                            result = false; // ACCEPT IMAGE failed
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Client_WriteFile exception: {e.Message}");
                result = false;
            }

            // Progress events dismissed
            connectionInfo.Client.OperationProgress -= progressEvent;

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Uploads given data to PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="data">Data to upload to PLC.</param>
        /// <param name="dataIdentification">Shark data identification, e.g. SHARK_DATA_IDENT_STATIC_CONTENT_ZIP_FILE etc.</param>
        /// <param name="acceptImage">Whether to accept new image after upload or not.</param>
        /// <param name="startPlcApplicationParameters">Not used: the data are sent through Client_WriteStream, which starts the application normally.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_WriteFile(ConnectionInfo connectionInfo, byte[] data, string dataIdentification, bool acceptImage, StartPlcApplicationParameters startPlcApplicationParameters, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return Client_WriteStream(connectionInfo, stream, dataIdentification, acceptImage, cancellationToken, updateProgress);
            }
        }

        /// <summary>
        /// Downloads data specified by it's identification from PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="memoryStream">File stream for received data</param>
        /// <param name="dataIdentification">Shark data identification, e.g. SHARK_DATA_IDENT_STATIC_CONTENT_ZIP_FILE etc.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        public static bool Client_ReadFile(ConnectionInfo connectionInfo, MemoryStream memoryStream, string dataIdentification, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // Progress events assigned
            OperationProgressDelegate progressEvent = (s, percent, userData) => updateProgress(10 + (int)(70 * percent / 100));
            // ReceiveData progress is mapped to the 10 to 80% band.
            connectionInfo.Client.OperationProgress += progressEvent;

            try
            {
                result = connectionInfo.Client.ReceiveData(
                    connectionInfo.SscpAddress,
                    dataIdentification,
                    memoryStream,
                    cancellationToken,
                    0 // all data
                );
            }
            catch (Exception)
            {
                Console.WriteLine("Exception ReceiveData" + dataIdentification);
                result = false;
            }

            // Progress events dismissed
            connectionInfo.Client.OperationProgress -= progressEvent;

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Reboots target PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="coldRestart">True - reset plc non-persistent variables to default values, False - keep the current variables</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True - device successfully triggered to reboot, False otherwise</returns>
        public static bool Client_RebootPlc(ConnectionInfo connectionInfo, bool coldRestart, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // Progress events assigned
            OperationProgressDelegate progressEvent = (s, percent, userData) => updateProgress(10 + (int)(80 * percent / 100));
            connectionInfo.Client.OperationProgress += progressEvent;

            try
            {
                // Reboot issued
                updateProgress(10);

                // Send request
                result = connectionInfo.Client.RebootPlc(connectionInfo.SscpAddress, coldRestart);
            }
            catch (Exception)
            {
                // Typically exception is thrown due to TCP connection closed by PLC after restart.
                result = true;
            }

            // Progress events dismissed
            connectionInfo.Client.OperationProgress -= progressEvent;

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Downloads basic info of PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>Basic information of PLC.</returns>
        public static WBXmlDocument Client_GetBasicInfo(ConnectionInfo connectionInfo, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            WBXmlDocument result = null;

            if (connectionInfo is null)
                return null;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return null;

            updateProgress(5);

            try
            {
                // Read
                PlcBasicInfo plcBasicInfo = connectionInfo.Client.GetBasicInfo(connectionInfo.SscpAddress, connectionInfo.PlcBasicInfo.SerialNumber, connectionInfo.Username, connectionInfo.Password);

                if (plcBasicInfo is null)
                    return null;

                // Parse
                WBXmlDocument document = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
                // The platform tokens must be registered before Load so that the configuration can
                // be decoded.
                document.AddPlatformSpecificTokens();
                updateProgress(80);
                document.Load(plcBasicInfo.Configuration);
                result = document;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception @ Client_GetBasicInfo: {ex}");
                result = null;
            }

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Uploads basic info to PLC.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        /// <param name="hwConfiguration">Basic info of the PLC.</param>
        /// <param name="reboot">Whether to reboot the PLC to take effect of the new basic info.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_SetBasicInfo(ConnectionInfo connectionInfo, WBXmlDocument hwConfiguration, bool reboot, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            updateProgress(5);

            // Write
            try
            {
                // The PLC is addressed by serial number and credentials, not by the session alone.
                result = connectionInfo.Client.SetBasicInfo(connectionInfo.SscpAddress, connectionInfo.PlcBasicInfo.SerialNumber, connectionInfo.Username, connectionInfo.Password, hwConfiguration.GetBytes()) == ErrorCodes.OK;

                if (result == true)
                {
                    if (reboot == true)
                    {
                        updateProgress(66);
                        result = connectionInfo.Client.RebootPlcBasic(connectionInfo.SscpAddress, connectionInfo.PlcBasicInfo.SerialNumber, connectionInfo.Username, connectionInfo.Password) == ErrorCodes.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions leave result as it was, so a failure in the reboot step still returns
                // false.
                Console.WriteLine($"Exception @ Client_SetBasicInfo: {ex}");
            }

            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Uploads basic info to PLC.
        /// </summary>
        /// <param name="serialNumber">Serial number.</param>
        /// <param name="udpParams">UDP connection parameters</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="hwConfiguration">Basic info of the PLC.</param>
        /// <param name="reboot">Whether to reboot the PLC to take effect of the new basic info.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool SetBasicInfo(long serialNumber, UdpConnectionParameters udpParams, string userName, string password, WBXmlDocument hwConfiguration, bool reboot, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            updateProgress(5);

            bool result = false;

            // Sends directly over UDP without a TCP session, for devices found by discovery.
            SharkUdpClient client = new SharkUdpClient(200, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));
            try
            {
                // Write
                try
                {
                    // The Connect result is overwritten below, so only the SetBasicInfo
                    // outcome counts.
                    result = client.Connect(udpParams);
                    updateProgress(33);

                    result = client.SetBasicInfo(serialNumber, userName, password, hwConfiguration.GetBytes()) == ErrorCodes.OK;

                    if (result == true)
                    {
                        if (reboot == true)
                        {
                            updateProgress(66);
                            result = client.RebootPlcBasic(serialNumber, userName, password) == ErrorCodes.OK;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Exception @ SetBasicInfo: {ex}");
                }
            }
            finally
            {
                client.Disconnect();
            }
            // Complete
            updateProgress(100);

            return result;
        }

        /// <summary>
        /// Clears PLC's directory specified by given id.
        /// </summary>
        /// <param name="connectionInfo">Connection information.</param>
        /// <param name="knownDirectoryId">Directory Id.</param>
        /// <param name="cancellationToken">Cancellation token to interrupt operation at any moment.</param>
        /// <param name="updateProgress">Progress counter function.</param>
        /// <returns>True if success.</returns>
        public static bool Client_ClearDirectory(ConnectionInfo connectionInfo, KnownDirectoryId knownDirectoryId, CancellationToken cancellationToken, Action<int> updateProgress)
        {
            bool result = false;

            if (connectionInfo is null)
                return false;

            // Skip operation if it is already canceled
            if (cancellationToken.IsCancellationRequested) return false;

            // Progress events assigned
            OperationProgressDelegate progressEvent = (s, percent, userData) => updateProgress((int)percent);
            connectionInfo.Client.OperationProgress += progressEvent;

            try
            {
                // Clear
                TimeSpan prevTimeout = connectionInfo.Client.TimeoutForSystemCommandExecution;
                connectionInfo.Client.ChangeTimeouts(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
                connectionInfo.Client.TimeoutForSystemCommandExecution = TimeSpan.FromSeconds(30);

                result = connectionInfo.Client.ClearDirectory(connectionInfo.SscpAddress, knownDirectoryId);

                // Skipped if ClearDirectory throws, which leaves the 30-second values in place.
                // The request timeouts go back to the cloud-standard values that Login sets.
                connectionInfo.Client.TimeoutForSystemCommandExecution = prevTimeout;
                connectionInfo.Client.ChangeTimeouts(TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(50));
            }
            catch (Exception e)
            {
                Console.WriteLine($"Client_ClearDirectory exception: {e.Message}");
                result = false;
            }

            // Progress events dismissed
            connectionInfo.Client.OperationProgress -= progressEvent;

            // Complete
            updateProgress(100);

            return result;
        }
    }
}
