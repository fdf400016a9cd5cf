/*
 * Implements a command-line tool that works with controllers over the network. Main builds a
 * System.CommandLine root command with nine subcommands. Each subcommand is registered by a
 * Register method that adds the shared login and output options and binds a handler. Most handlers
 * follow one pattern: they start the real work on a background task and await AppLoop. The worker
 * stores its outcome in a captured returnValue and cancels a shared CancellationTokenSource when
 * it finishes, while AppLoop also cancels on Ctrl+X. Every handler except Scan reaches a
 * controller through Login, which resolves the host, retries until a timeout and rejects
 * unsupported platforms.
 */
using RALROVO.Core.Gettext;
using RALROVO.Drivers.SscpClient;
using RALROVO.Drivers.SscpParser;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RALROVO.ValvaFen.CmdTool
{
    /// <summary>
    /// Static container for the entry point, the subcommand registrations, their handlers and the
    /// shared Login and AppLoop helpers; it holds no instance state, so each handler keeps its
    /// state in locals captured by its worker lambda.
    /// </summary>
    class PlcTool
    {
        #region Command names

        /// <summary>
        /// Serves both as the root command description and as the tool name passed to every
        /// OutputWriter.Create call.
        /// </summary>
        public const string CMD_NAME_PLC_TOOL = "Mervis Plc Tool";
        /// <summary>
        /// Each of these names is used twice: as the subcommand token on the command line and as
        /// the command identifier given to OutputWriter.Create in the matching handler.
        /// </summary>
        public const string CMD_NAME_DOWNLOAD_CONFIG = "download-config";
        public const string CMD_NAME_LICENSE = "license";
        public const string CMD_NAME_REBOOT = "reboot";
        public const string CMD_NAME_SCAN = "scan";
        public const string CMD_NAME_UPLOAD_CONFIG = "upload-config";
        public const string CMD_NAME_UPLOAD_IMAGE = "upload-image";
        public const string CMD_NAME_UPLOAD_RUNTIME = "upload-rt";
        public const string CMD_NAME_UPLOAD_WEB = "upload-web";
        public const string CMD_NAME_WAIT = "wait";

        #endregion

        /// <summary>
        /// Registers every subcommand on one root command and lets InvokeAsync parse the arguments
        /// and run the chosen handler; the handler's Task&lt;int&gt; becomes the process exit code.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            RootCommand rootCommand = new RootCommand(CMD_NAME_PLC_TOOL);

            // Runs before any command is invoked, so every handler can rely on the extra code page
            // encodings being registered.
            Initialize();

            // -------------------------------------------------------------------------
            // License command
            // -------------------------------------------------------------------------
            RegisterLicenseCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Reboot command
            // -------------------------------------------------------------------------
            RegisterRebootCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Scan command
            // -------------------------------------------------------------------------
            RegisterScanCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Download configuration command
            // -------------------------------------------------------------------------
            RegisterDownloadConfigurationCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Upload configuration command
            // -------------------------------------------------------------------------
            RegisterUploadConfigurationCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Upload image command
            // -------------------------------------------------------------------------
            RegisterUploadImageCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Upload runtime command
            // -------------------------------------------------------------------------
            RegisterUploadRuntimeCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Upload web command
            // -------------------------------------------------------------------------
            RegisterUploadWebCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Wait command
            // -------------------------------------------------------------------------
            RegisterWaitCommand(rootCommand);

            // -------------------------------------------------------------------------
            // Command line parsing
            // -------------------------------------------------------------------------
            return await rootCommand.InvokeAsync(args);
        }

        /// <summary>
        /// Registering CodePagesEncodingProvider makes the legacy code pages available through
        /// Encoding.GetEncoding on .NET Core. Without it, looking up such an encoding by name or
        /// number fails.
        /// </summary>
        static void Initialize()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Keeps the main flow alive while a handler's worker task runs, polling every 500 ms. It
        /// returns 0 once the token source has been cancelled, normally by the worker when it
        /// finishes. It returns -1 when the user presses Ctrl+X, after cancelling the source itself
        /// so that the worker's token-aware calls can stop.
        /// </summary>
        static async Task<int> AppLoop(CancellationTokenSource cancellationTokenSource)
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // The delay sets the polling rate, so a finished worker can take up to about half
                // a second to end the command.
                await Task.Delay(500).ConfigureAwait(false);

                // Console.KeyAvailable throws when input is redirected, so keys are read only from
                // a console.
                if (!Console.IsInputRedirected && Console.KeyAvailable)
                {
                    // Passing true keeps the key from being echoed; any key other than Ctrl+X is
                    // read and discarded.
                    ConsoleKeyInfo keyInfo = Console.ReadKey(true);

                    if (keyInfo.Modifiers == ConsoleModifiers.Control && keyInfo.Key == ConsoleKey.X)
                    {
                        // The extra check avoids a second Cancel if the worker cancelled between
                        // the loop test and the key press. In that case the loop ends on its next
                        // test and returns 0.
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            cancellationTokenSource.Cancel();
                            // Returning here does not wait for the worker. Its returnValue is read
                            // as it stands at this moment, usually still -1.
                            return -1;
                        }
                    }
                }
            }

            return 0;
        }

        #region Download configuration command

        /// <summary>
        /// Adds download-config with a required file path option. The login options come first and
        /// the output options last, around the command's own options.
        /// </summary>
        static void RegisterDownloadConfigurationCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_DOWNLOAD_CONFIG, "Download Configuration from Controller");

            Option<FileInfo> configurationFilePathOption = new Option<FileInfo>(new string[] { "--configuration-file-path", "-f" }, "Configuration file path (i.e.: config.xml)");
            configurationFilePathOption.IsRequired = true;

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(configurationFilePathOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            // SetHandler passes the binder and option values to the lambda by position, so the
            // type arguments, the lambda parameters and the trailing binder list must stay in the
            // same order.
            command.SetHandler<LoginParameters, FileInfo, OutputParameters>((loginParameters, configurationFilePath, outputParameters) => DownloadConfiguration(loginParameters, configurationFilePath, outputParameters), loginParametersBinder, configurationFilePathOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Logs in, reads the controller configuration as a WBXml document and saves it to the
        /// given path. The exit code comes from the worker's returnValue plus AppLoop's value.
        /// </summary>
        static async Task<int> DownloadConfiguration(LoginParameters loginParameters, FileInfo configurationFilePath, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_DOWNLOAD_CONFIG, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            // Starts as failure; only a successfully downloaded document sets it to 0, so any
            // early exit or exception leaves -1.
            int returnValue = -1;

            // The task is discarded on purpose: completion is signalled only through the token
            // source. Every exception is caught inside, so none is lost unobserved.
            _ = Task.Run(() =>
            {
                try
                {
                    // Login returns null when no controller is found or the platform is
                    // unsupported, and a ConnectionInfo with LoginResult false when authentication
                    // failed.
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    // A null connection and a failed login both count as false here, so the
                    // command then only prints its failed result.
                    if (connectionInfo?.LoginResult ?? false)
                    {
                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Downloading Configuration from Controller"))
                        {
                            WBXmlDocument? xmlDocument = ConnectionService.Client_GetBasicInfo(connectionInfo, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);

                            // Only a downloaded document is saved; a failed download is reported by
                            // SetResult.
                            xmlDocument?.Save(configurationFilePath.ToString());

                            activityMessageContext.SetResult(xmlDocument is not null, "OK", "FAILED");

                            if (xmlDocument is not null)
                            {
                                returnValue = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                // Printed on every path, including after an exception, so the output always ends
                // with one command result line.
                outputWriter.WriteCommandResultMessage("Download Configuration command result", returnValue == 0, "OK", "FAILED");

                // This cancellation is what ends AppLoop. Without it the main flow would poll
                // forever after the worker finished.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            // Possible exit codes: 0 for success without Ctrl+X; -1 for failure (0 + -1) or for
            // Ctrl+X after the worker had already set success (-1 + 0); -2 for Ctrl+X before
            // success (-1 + -1).
            return appLoopValue + returnValue;
        }

        #endregion

        #region License command

        /// <summary>
        /// Adds the license command: a required license number, a license server Uri with a
        /// default, an optional email, and two flags.
        /// </summary>
        static void RegisterLicenseCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_LICENSE, "License Controller");

            Option<string?> licenseNumberOption = new Option<string?>(new string[] { "--license-number", "-l" }, "License number");
            licenseNumberOption.IsRequired = true;

            Option<Uri> licenseServerUriOption = new Option<Uri>(new string[] { "--license-server", "-ls" }, () => new Uri("https://licenses.example/"), "License Server Uri");
            Option<string?> emailOption = new Option<string?>(new string[] { "--email", "-e" }, "Email");
            // Passed through as WithRuntimeTransfer in the activation request.
            Option<bool> usePreviousOption = new Option<bool>(new string[] { "--use-previous", "-up" }, () => false, "Use result of previous Activation");
            // Defaults to true, so the controller reboots after upload unless the flag is given as
            // false.
            Option<bool> rebootOption = new Option<bool>(new string[] { "--reboot", "-r" }, () => true, "Reboot Controller when Activated License is uploaded");

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(licenseNumberOption);
            command.AddOption(licenseServerUriOption);
            command.AddOption(emailOption);
            command.AddOption(usePreviousOption);
            command.AddOption(rebootOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            // The null-forgiving operator on licenseNumber relies on the option being required,
            // since parsing fails before the handler runs when it is missing.
            command.SetHandler<LoginParameters, string?, Uri, string?, bool, bool, OutputParameters>((loginParameters, licenseNumber, licenseServer, email, usePrevious, reboot, outputParameters) => LicenseController(loginParameters, licenseNumber!, licenseServer, email, usePrevious, reboot, outputParameters), loginParametersBinder, licenseNumberOption, licenseServerUriOption, emailOption, usePreviousOption, rebootOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Activates a license on the license server from the controller's identity and uploads the
        /// returned data to the controller. It can also upload runtime-transfer licenses and reboot
        /// the controller. The result and exit code follow the same worker and AppLoop pattern as
        /// the other handlers.
        /// </summary>
        static async Task<int> LicenseController(LoginParameters loginParameters, string? licenseNumber, Uri? licenseServer, string? email, bool usePrevious, bool reboot, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_LICENSE, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(async () =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    // Unlike most handlers, a null connection and a failed login are handled
                    // separately here. Only the failed-login case reaches the else branch below.
                    if (connectionInfo is not null)
                    {
                        if (connectionInfo.LoginResult)
                        {
                            RALROVO.ValvaFen.Licenses.RemoteAccess.ActivateLicenseOutputMessage? result = null;

                            using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Activating License"))
                            {
                                // The controller identity comes from PlcBasicInfo filled in by
                                // Login. The serial number is formatted as 16 upper-case hex
                                // digits, for example 0x1A2B becomes "0000000000001A2B", the same
                                // form Login matches serial numbers against.
                                RALROVO.ValvaFen.Licenses.RemoteAccess.ActivateLicenseInputMessage inputMessage = new RALROVO.ValvaFen.Licenses.RemoteAccess.ActivateLicenseInputMessage()
                                {
                                    LicenseNumber = licenseNumber,
                                    PlcSerialNumber = connectionInfo.PlcBasicInfo!.SerialNumber.ToString("X16"),
                                    PlcPlatformId = connectionInfo.PlcBasicInfo.PlatformId,
                                    PlcVersion = connectionInfo.PlcBasicInfo.RunApplicationVersion.VersionString,
                                    NumberOfIoModuleSlots = connectionInfo.PlcBasicInfo.NumberOfIoModuleSlots,
                                    IoModules = connectionInfo.PlcBasicInfo.IoModules!,
                                    Email = email,
                                    WithRuntimeTransfer = usePrevious
                                };

                                RALROVO.ValvaFen.Licenses.RemoteAccess.BackendClient client = new RALROVO.ValvaFen.Licenses.RemoteAccess.BackendClient(licenseServer);
                                // Awaiting here is why this worker lambda is async; the using
                                // scope stays open until the server answers or throws.
                                result = await client.ActivateAsync(inputMessage).ConfigureAwait(false);
                                activityMessageContext.SetResult(result is not null, "OK", "FAILED");
                            }

                            if (result is not null)
                            {
                                // A response whose Success is null counts as invalid here. This
                                // line only reports the value: the license data is uploaded
                                // whatever it says.
                                outputWriter.WriteActivityResultMessage("Check License Validity", result.Success.GetValueOrDefault(), "OK", "INVALID");

                                // The activation response is turned into bytes and written to the
                                // controller's license path.
                                byte[] rawData = result.ToRawData();

                                using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading License to Controller"))
                                {
                                    bool licenseUploaded = ConnectionService.Client_WriteFile(connectionInfo, rawData, "/sys/license", true, null, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                    activityMessageContext.SetResult(licenseUploaded, "OK", "FAILED");

                                    // The first upload sets returnValue. A later runtime-transfer
                                    // upload overwrites it, so the last upload decides the result.
                                    returnValue = licenseUploaded ? 0 : -1;
                                }

                                // Runtime-transfer licenses are written to the same license path,
                                // after the main license, and only when the server returned them.
                                if (result.LicensesWithRuntimeTransfer is not null)
                                {
                                    using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading Runtime Transfer to Controller"))
                                    {
                                        bool licenseUploaded = ConnectionService.Client_WriteFile(connectionInfo, result.LicensesWithRuntimeTransfer, "/sys/license", true, null, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                        activityMessageContext.SetResult(licenseUploaded, "OK", "FAILED");

                                        returnValue = licenseUploaded ? 0 : -1;
                                    }
                                }

                                // The reboot outcome is only displayed: it does not change
                                // returnValue, so a failed reboot still gives exit code 0 when the
                                // uploads succeeded.
                                if (reboot)
                                {
                                    using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Rebooting Controller"))
                                    {
                                        bool rebootSuccess = ConnectionService.Client_RebootPlc(connectionInfo, false, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                        activityMessageContext.SetResult(rebootSuccess, "OK", "FAILED");
                                    }
                                }
                            }

                            // Reports whether the server answered at all, separately from the
                            // final command result, which depends on the uploads.
                            outputWriter.WriteActivityResultMessage("Activate command result", result is not null, "OK", "FAILED");
                        }
                        else
                        {
                            using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading License to Controller over UDP"))
                            {
                                // This branch sets returnValue to a non-zero ApplicationError
                                // value and performs no transfer, so the command result below
                                // reads as failed.
                                returnValue = (int) ApplicationError.UnknownStatusWord;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Walks the InnerException chain so that network failures wrapped by the HTTP
                    // client are found, and stops at the first HTTP or socket exception.
                    Exception? inEx = ex;

                    while (inEx is not null)
                    {
                        if (inEx is System.Net.Http.HttpRequestException httpRequestException)
                        {
                            Console.WriteLine("https://licenses.example est hors service.");
                            break;
                        }

                        if (inEx is System.Net.Sockets.SocketException socketException)
                        {
                            // Names the configured server's host on port 5000. licenseServer is
                            // not null here because the option has a default value.
                            Console.WriteLine($"http://{licenseServer!.Host}:5000 est hors service.");
                            break;
                        }

                        inEx = inEx.InnerException;
                    }

                    // inEx is null only when the whole chain held neither exception type. Then the
                    // outer exception is written in full; otherwise only the matched inner message
                    // is printed.
                    if (inEx is null)
                    {
                        outputWriter.WriteException(ex);
                    }
                    else
                    {
                        Console.WriteLine(inEx.Message);
                    }
                }

                outputWriter.WriteCommandResultMessage("Activate command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        /// <summary>
        /// Finds the target controller and logs in, retrying until loginParameters.Timeout seconds
        /// have passed. With loginNotRequired set, finding a controller by discovery is enough and
        /// the login call is skipped. Returns null when nothing is found or the platform is not a
        /// ScadaController or ScadaController2. Otherwise it returns a ConnectionInfo whose
        /// LoginResult tells whether authentication succeeded. Results are reported through
        /// outputWriter.
        /// </summary>
        static ConnectionInfo? Login(LoginParameters loginParameters, OutputWriter outputWriter, CancellationTokenSource cancellationTokenSource, bool loginNotRequired = false)
        {
            DetectedDevice? device = null;
            bool loginResult = false;
            ConnectionInfo? connectionInfo = null;
            DateTime timeoutStart = DateTime.UtcNow;
            // The deadline is fixed once before the first attempt, so every retry shares one time
            // budget.
            DateTime timeoutStop = timeoutStart + TimeSpan.FromSeconds(loginParameters.Timeout);

            // The body always runs at least once, even with a timeout of 0. Retries stop once the
            // deadline passes, the login succeeds, a connection is built while login is not
            // required, or the token is cancelled.
            do
            {
                string? hostName = null;
                // Overwritten below in every pass; this initial value is never used to connect.
                ushort tcpPort = 12346;

                // Discovery is used only without a proxy, and only when the host holds a '*' or
                // '?' wildcard or a serial number is given. A plain host name, or any proxy
                // connection, is used as given.
                if (string.IsNullOrWhiteSpace(loginParameters.ProxyId) && ((!string.IsNullOrWhiteSpace(loginParameters.Host) && (loginParameters.Host.Contains('*') || loginParameters.Host.Contains('?'))) || !string.IsNullOrWhiteSpace(loginParameters.SerialNumber)))
                {
                    IEnumerable<DetectedDevice?>? detectedDevices = ConnectionService.DetectDevices("", "", loginParameters.InterfaceIpAddresses, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);

                    // A null discovery result ends Login at once, without retrying and without any
                    // found/not-found message.
                    if (detectedDevices is null)
                    {
                        return null;
                    }

                    // FileSystemName.MatchesSimpleExpression treats '*' and '?' as wildcards and
                    // ignores case here. For example, host "192.168.1.*" selects a device at
                    // 192.168.1.20. Devices without an IP endpoint are compared against a null
                    // address.
                    DetectedDevice[] selectedDevices = detectedDevices.Where(device => FileSystemName.MatchesSimpleExpression(loginParameters.Host, ((device!.PlcBasicInfo!.EndPoint as PlcIPEndpoint)?.IPEndPoint as IPEndPoint)?.Address.ToString(), true)).ToArray();

                    // Only a unique match is used. Two or more matches leave hostName empty, so an
                    // ambiguous pattern never connects to an arbitrary device.
                    if (selectedDevices.Length == 1)
                    {
                        device = selectedDevices.FirstOrDefault();
                        hostName = ((device!.PlcBasicInfo!.EndPoint as PlcIPEndpoint)?.IPEndPoint as IPEndPoint)?.Address?.ToString();
                    }

                    // The serial number is tried only when the host pattern gave no unique device
                    // and discovery returned something.
                    if (string.IsNullOrWhiteSpace(hostName) && (detectedDevices.Count() > 0) && !string.IsNullOrWhiteSpace(loginParameters.SerialNumber))
                    {
                        // Serial numbers are compared in the same 16-digit upper-case hex form,
                        // with wildcards, ignoring case. For example, "*1A2B" matches
                        // "0000000000001A2B".
                        DetectedDevice[] selectedDevicesBySerialNumber = detectedDevices.Where(device => FileSystemName.MatchesSimpleExpression(loginParameters.SerialNumber, device!.PlcBasicInfo!.SerialNumber.ToString("X16"), true)).ToArray();

                        if (selectedDevicesBySerialNumber.Length == 1)
                        {
                            device = selectedDevicesBySerialNumber.FirstOrDefault();
                            hostName = ((device!.PlcBasicInfo!.EndPoint as PlcIPEndpoint)?.IPEndPoint as IPEndPoint)?.Address?.ToString();
                        }
                    }
                }
                else
                {
                    hostName = loginParameters.Host;
                }

                // An explicit port wins over the defaults below, including the secure-connection
                // offset.
                if (loginParameters.Port.HasValue)
                {
                    tcpPort = loginParameters.Port.Value;
                }
                else
                {
                    // Default ports: 12346 for a direct connection and 12348 through a proxy. The
                    // secure step below turns them into 12347 and 12349.
                    tcpPort = (ushort) (string.IsNullOrWhiteSpace(loginParameters.ProxyId) ? 12346 : 12348);

                    if (loginParameters.SecureConnection)
                    {
                        tcpPort++;
                    }
                }

                // With no host resolved, no connection is built in this pass. connectionInfo keeps
                // any value from an earlier pass, so the loop simply tries again.
                if (!string.IsNullOrWhiteSpace(hostName))
                {
                    // A host given directly leaves device null, so PlcBasicInfo and the UDP
                    // parameters stay null here unless ConnectionService.Login fills them.
                    connectionInfo = new ConnectionInfo
                    {
                        Username = loginParameters.Username,
                        Password = loginParameters.Password,
                        Host = hostName,
                        Port = tcpPort,
                        PlcBasicInfo = device is not null ? device.PlcBasicInfo : null,
                        UdpConnectionParameters = device is not null ? device.ConnectionParameters : null,
                        ProxyId = loginParameters.ProxyId,
                        SscpAddress = loginParameters.SscpAddress,
                        SecureConnection = loginParameters.SecureConnection
                    };

                    // The login call is skipped only when login is not required, no proxy is used
                    // and discovery found the device. A directly given host or a proxy always goes
                    // through a real login.
                    if (!(loginNotRequired && string.IsNullOrWhiteSpace(loginParameters.ProxyId)) || (device is null))
                    {
                        loginResult = ConnectionService.Login(connectionInfo, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                    }

                    // Written in every pass, so a skipped login stores false even when an earlier
                    // pass had set it.
                    connectionInfo.LoginResult = loginResult;
                }
            }
            while ((DateTime.UtcNow < timeoutStop) && !((loginNotRequired && connectionInfo is not null) || loginResult) && !cancellationTokenSource.IsCancellationRequested);

            if (connectionInfo is not null)
            {
                // A login result is shown whenever an attempt was made or required. The "found"
                // form below is used only when discovery alone was enough.
                if (loginResult || (loginNotRequired == false) || !string.IsNullOrWhiteSpace(loginParameters.ProxyId))
                {
                    outputWriter.WriteActivityResultMessage(SH.Format("Login to {0}:{1} ({2})", connectionInfo.Host, connectionInfo.Port, connectionInfo.Username), loginResult, "OK", "FAILED");
                }
                else
                {
                    // Counts as found when a device came from discovery, even though no login took
                    // place.
                    outputWriter.WriteActivityResultMessage(SH.Format("Controller '{0}'", connectionInfo.Host), loginResult || device is not null, "FOUND", "NOT FOUND");
                }
            }
            else
            {
                // Nothing resolved at all: the serial number, when given, is named in the
                // not-found message.
                if (!string.IsNullOrWhiteSpace(loginParameters.SerialNumber))
                {
                    outputWriter.WriteActivityResultMessage(SH.Format("Controller '{0}'", loginParameters.SerialNumber), false, "FOUND", "NOT FOUND");
                }
                else
                {
                    outputWriter.WriteActivityResultMessage("Controller", false, "FOUND", "NOT FOUND");
                }
            }

            // The check is on PlcBasicInfo, so a null connection or a null PlcBasicInfo also
            // counts as unsupported. In that case this message is written as well and null is
            // returned, even after a successful login.
            if ((connectionInfo?.PlcBasicInfo?.PlatformId != PlatformId.ScadaController) && (connectionInfo?.PlcBasicInfo?.PlatformId != PlatformId.ScadaController2))
            {
                outputWriter.WriteException(new NotSupportedException(SH.Format("Unsupported platform {0}", connectionInfo?.PlcBasicInfo?.PlatformId)));
                connectionInfo = null;
            }

            return connectionInfo;
        }

        #region Reboot command

        /// <summary>
        /// Adds the reboot command with an optional cold-restart flag on top of the shared login
        /// and output options.
        /// </summary>
        static void RegisterRebootCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_REBOOT, "Reboot Controller");
            Option<bool> coldRestartOption = new Option<bool>(new string[] { "--cold-restart", "-cr" }, () => false, "Controller Cold Restart");

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(coldRestartOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, bool, OutputParameters>((loginParameters, coldRestart, outputParameters) => Reboot(loginParameters, coldRestart, outputParameters), loginParametersBinder, coldRestartOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Logs in and asks the controller to reboot, as a cold restart when requested. Only a
        /// successful login reaches the reboot call, and only a successful reboot sets returnValue
        /// to 0.
        /// </summary>
        static async Task<int> Reboot(LoginParameters loginParameters, bool coldRestart, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_REBOOT, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(() =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    if (connectionInfo?.LoginResult ?? false)
                    {
                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Rebooting Controller"))
                        {
                            bool success = ConnectionService.Client_RebootPlc(connectionInfo, coldRestart, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);

                            activityMessageContext.SetResult(success, "OK", "FAILED");

                            if (success)
                            {
                                returnValue = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                outputWriter.WriteCommandResultMessage("Reboot Controller command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        #region Scan command

        /// <summary>
        /// Adds the scan command. It takes no login options, because it only discovers controllers
        /// and never connects to one.
        /// </summary>
        static void RegisterScanCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_SCAN, "Scan network interfaces for available Controllers");

            Option<bool> continuousOption = new Option<bool>(new string[] { "--continuous", "-c" }, () => false, "Continuous scan");
            Option<IEnumerable<IPAddress>> interfaceIpOption = new Option<IEnumerable<IPAddress>>(new string[] { "--interface-ip-address", "-ia" }, () => null!, "Interface ip address to scan")
            {
                AllowMultipleArgumentsPerToken = true
            };

            command.AddOption(continuousOption);
            command.AddOption(interfaceIpOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<bool, IEnumerable<IPAddress>, OutputParameters>((continuous, interfaceIpAddresses, outputParameters) => Scan(continuous, interfaceIpAddresses, outputParameters), continuousOption, interfaceIpOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Discovers controllers on the network, once or repeatedly. Continuous mode redraws the
        /// result in place every two seconds until Ctrl+X, so it works only with text output on a
        /// console. A single scan succeeds only when discovery reports 100 percent progress.
        /// </summary>
        static async Task<int> Scan(bool continuous, IEnumerable<IPAddress>? interfaceIpAddresses, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_SCAN, outputParameters);

            if (continuous)
            {
                // This check runs before the worker and AppLoop start, so in that case the command
                // returns -1 directly, with no title.
                if (!outputParameters.Format.Equals("text", StringComparison.InvariantCultureIgnoreCase))
                {
                    outputWriter.WriteCommandResultMessage("Continous scan (-c / --continuous) is valid only for text output (-o / --output text)", false, "OK", "FAILED");
                    return -1;
                }

                // Continuous mode redraws fixed console rows, so it starts from a cleared screen.
                ConsoleHelpers.Clear();
            }

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;
            // Remembers how far the previous pass wrote, so that longer old output can be cleared
            // when the next list is shorter.
            int lastCursorTop = 0;

            _ = Task.Run(async () =>
            {
                try
                {
                    outputWriter.WriteTitle(continuous);

                    if (continuous)
                    {
                        // Continuous mode counts as success from the start; it ends only by
                        // Ctrl+X, which makes the exit code -1 (-1 + 0), or by an exception.
                        returnValue = 0;

                        do
                        {
                            // Row 1 holds the progress line and rows from 2 onward the device
                            // list, so each pass resets the progress row before detecting again.
                            ConsoleHelpers.ClearLine(1);
                            Console.SetCursorPosition(0, 1);

                            using (DetectDevicesActivityMessageContext activityMessageContext = outputWriter.WriteDetectDevicesActivityMessage("Detecting Controllers"))
                            {
                                IEnumerable<DetectedDevice?>? detectedDevices = ConnectionService.DetectDevices("", "", interfaceIpAddresses, cancellationTokenSource.Token, (int progress) =>
                                {
                                    activityMessageContext.SetProgress(progress);
                                });

                                activityMessageContext.SetDetectedDevices(detectedDevices);

                                // Clears the rows written by the previous pass, starting at row 2,
                                // before the cursor goes back there. As an example, if the last
                                // list ended on row 6, lastCursorTop is 6 and rows 2 to 7 are
                                // cleared.
                                for (int i = 0; i < lastCursorTop; i++)
                                {
                                    ConsoleHelpers.ClearLine(2 + i);
                                }

                                Console.SetCursorPosition(0, 2);
                            }

                            // Read after the context is disposed, so the row count includes
                            // whatever the context wrote when it closed.
                            lastCursorTop = Console.CursorTop;

                            // The wait sets the pause between scans. The cancellation check in the
                            // loop condition runs only after this delay.
                            await Task.Delay(2000).ConfigureAwait(false);
                        }
                        while (!cancellationTokenSource.IsCancellationRequested);
                    }
                    else
                    {
                        using (DetectDevicesActivityMessageContext activityMessageContext = outputWriter.WriteDetectDevicesActivityMessage("Detecting Controllers"))
                        {
                            IEnumerable<DetectedDevice?>? detectedDevices = ConnectionService.DetectDevices("", "", interfaceIpAddresses, cancellationTokenSource.Token, (int progress) =>
                            {
                                // Success depends on discovery reaching full progress. A scan that
                                // ends early, for example through cancellation, leaves returnValue
                                // at -1.
                                if (progress == 100)
                                {
                                    returnValue = 0;
                                }

                                activityMessageContext.SetProgress(progress);
                            });

                            activityMessageContext.SetDetectedDevices(detectedDevices);
                        }

                        outputWriter.WriteCommandResultMessage("Scan command result", returnValue == 0, "OK", "FAILED");

                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            cancellationTokenSource.Cancel();
                        }
                    }
                }
                catch (Exception e)
                {
                    outputWriter.WriteException(e);
                    // Also turns continuous mode's preset 0 into failure when a pass throws.
                    returnValue = -1;
                }

                // Needed after the continuous loop and the catch block; after a single scan the
                // earlier cancellation already happened and this check skips it.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        #region Upload configuration command

        /// <summary>
        /// Adds upload-config with a required configuration file and a reboot flag that defaults to
        /// true.
        /// </summary>
        static void RegisterUploadConfigurationCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_UPLOAD_CONFIG, "Upload Configuration to Controller");

            Option<FileInfo> configurationFilePathOption = new Option<FileInfo>(new string[] { "--configuration-file-path", "-f" }, "Configuration file path (i.e.: config.xml)");
            configurationFilePathOption.IsRequired = true;

            Option<bool> rebootOption = new Option<bool>(new string[] { "--reboot", "-r" }, () => true, "Reboot Controller when Configuration is uploaded");

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(configurationFilePathOption);
            command.AddOption(rebootOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, FileInfo, bool, OutputParameters>((loginParameters, configurationFilePath, reboot, outputParameters) => UploadConfiguration(loginParameters, configurationFilePath, reboot, outputParameters), loginParametersBinder, configurationFilePathOption, rebootOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }


        /// <summary>
        /// Parses an XML configuration file into a WBXml document and sends it to the controller,
        /// rebooting afterwards when requested. It sends over TCP after a successful login. After a
        /// failed login it falls back to a UDP transfer that uses the discovery data and
        /// credentials.
        /// </summary>
        static async Task<int> UploadConfiguration(LoginParameters loginParameters, FileInfo configurationFilePath, bool reboot, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_UPLOAD_CONFIG, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(() =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    // Unlike the other upload handlers, a failed login still continues here,
                    // because the UDP path below needs only a found controller.
                    if (connectionInfo is not null)
                    {
                        // The parser is prepared with the hardware-configuration tokens and then
                        // the platform-specific ones before loading. The file is parsed against
                        // that token set, so these calls must come before Load.
                        WBXmlDocument xmlDocument = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
                        ControllerConfigurationHelper.AddPlatformSpecificTokens(xmlDocument);
                        // A missing or malformed file throws here, before any transfer; the catch
                        // below reports it and the command fails.
                        xmlDocument.Load(configurationFilePath.FullName);

                        bool success = false;

                        if (connectionInfo.LoginResult)
                        {
                            using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading Configuration to Controller over TCP"))
                            {
                                success = ConnectionService.Client_SetBasicInfo(connectionInfo, xmlDocument, reboot, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                activityMessageContext.SetResult(success, "OK", "FAILED");
                            }
                        }
                        else
                        {
                            using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading Configuration to Controller over UDP"))
                            {
                                // The UDP path takes the serial number and connection parameters
                                // that Login copied from discovery. A controller given by a plain
                                // host name leaves them null unless ConnectionService.Login sets
                                // them.
                                success = ConnectionService.SetBasicInfo(connectionInfo.PlcBasicInfo!.SerialNumber, connectionInfo.UdpConnectionParameters!, connectionInfo.Username!, connectionInfo.Password!, xmlDocument, reboot, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                activityMessageContext.SetResult(success, "OK", "FAILED");
                            }
                        }

                        if (success)
                        {
                            returnValue = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                outputWriter.WriteCommandResultMessage("Upload Configuration command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        #region Upload image command

        /// <summary>
        /// Adds upload-image with a required image file and three restart flags, all false by
        /// default.
        /// </summary>
        static void RegisterUploadImageCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_UPLOAD_IMAGE, "Upload Image to Controller");

            Option<FileInfo> imageFilePathOption = new Option<FileInfo>(new string[] { "--image-file-path", "-f" }, "Image file path (i.e.: program.exs)");
            imageFilePathOption.IsRequired = true;

            Option<bool> clearFlashVariablesOption = new Option<bool>(new string[] { "--clear-flash-variables", "-cf" }, () => false, "Clear Flash Variables on Controller Restart");
            Option<bool> clearOemParametersOption = new Option<bool>(new string[] { "--clear-oem-parameters", "-co" }, () => false, "Clear OEM Parameters on Controller Restart");
            Option<bool> runAsColdRestartOption = new Option<bool>(new string[] { "--cold-restart", "-cr" }, () => false, "Run as Cold Restart");

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(imageFilePathOption);
            command.AddOption(clearFlashVariablesOption);
            command.AddOption(clearOemParametersOption);
            command.AddOption(runAsColdRestartOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, FileInfo, bool, bool, bool, OutputParameters>((loginParameters, imageFilePath, clearFlashVariables, clearOemParameters, runAsColdRestart, outputParameters) => UploadImage(loginParameters, imageFilePath, clearFlashVariables, clearOemParameters, runAsColdRestart, outputParameters), loginParametersBinder, imageFilePathOption, clearFlashVariablesOption, clearOemParametersOption, runAsColdRestartOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Uploads a program image and has the controller start it. First the controller
        /// capabilities are read from /sys/caps and stored on the connection; the image is written
        /// only if that succeeds. The restart flags go to the controller together with the image
        /// write.
        /// </summary>
        static async Task<int> UploadImage(LoginParameters loginParameters, FileInfo imageFilePath, bool clearFlashVariables, bool clearOemParameters, bool runAsColdRestart, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_UPLOAD_IMAGE, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(() =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    if (connectionInfo?.LoginResult ?? false)
                    {
                        // Download Controller Capabilities
                        bool capabilitiesDownloadResult = false;

                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Downloading Controller Capabilities"))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The capabilities file is read into memory; only when the read
                                // succeeds is the buffer handed to SetControllerCapabilities,
                                // whose own result then decides.
                                capabilitiesDownloadResult = ConnectionService.Client_ReadFile(connectionInfo, ms, "/sys/caps", cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);

                                if (capabilitiesDownloadResult)
                                {
                                    capabilitiesDownloadResult = connectionInfo.SetControllerCapabilities(ms.GetBuffer());
                                }

                                activityMessageContext.SetResult(capabilitiesDownloadResult, "OK", "FAILED");
                            }
                        }

                        if (!capabilitiesDownloadResult)
                        {
                            // Cancel when Controller Capabilities failed
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                cancellationTokenSource.Cancel();
                            }

                            // Returning early skips the shared result lines after the catch, so
                            // the command result is written here instead. returnValue is still -1
                            // at this point, so it always reads as failed.
                            outputWriter.WriteCommandResultMessage("Upload Image command result", returnValue == 0, "OK", "FAILED");
                            return;
                        }

                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading Image to Controller"))
                        {
                            // The StartPlcApplicationParameters travel with the write, so the
                            // controller starts the uploaded image in RunMode.RunTarget with the
                            // chosen clear and restart options.
                            bool success = ConnectionService.Client_WriteFile(connectionInfo, imageFilePath.FullName, "/sys/sexm", true, new StartPlcApplicationParameters(RunMode.RunTarget) { ClearFlashVariables = clearFlashVariables, ClearOemParameters = clearOemParameters, RunAsColdRestart = runAsColdRestart }, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                            activityMessageContext.SetResult(success, "OK", "FAILED");

                            if (success)
                            {
                                returnValue = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                outputWriter.WriteCommandResultMessage("Upload Image command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        #region Upload runtime command

        /// <summary>
        /// Adds upload-rt with a required runtime file path.
        /// </summary>
        static void RegisterUploadRuntimeCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_UPLOAD_RUNTIME, "Upload Runtime to Controller");

            Option<FileInfo> runtimeFilePathOption = new Option<FileInfo>(new string[] { "--runtime-file-path", "-f" }, "Runtime file path (i.e.: plc.sh)");
            runtimeFilePathOption.IsRequired = true;

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(runtimeFilePathOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, FileInfo, OutputParameters>((loginParameters, runtimeFilePath, outputParameters) => UploadRt(loginParameters, runtimeFilePath, outputParameters), loginParametersBinder, runtimeFilePathOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Logs in and writes the given runtime file to /sys/rt on the controller. Success of that
        /// single write decides the result.
        /// </summary>
        static async Task<int> UploadRt(LoginParameters loginParameters, FileInfo runtimeFilePath, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_UPLOAD_RUNTIME, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(() =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    if (connectionInfo?.LoginResult ?? false)
                    {
                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Uploading Runtime to Controller"))
                        {
                            // Passes false and no start parameters, where the image and license
                            // uploads pass true; the runtime file is written without starting an
                            // application.
                            bool success = ConnectionService.Client_WriteFile(connectionInfo, runtimeFilePath.FullName, "/sys/rt", false, null, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                            activityMessageContext.SetResult(success, "OK", "FAILED");

                            if (success)
                            {
                                returnValue = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                outputWriter.WriteCommandResultMessage("Upload Runtime command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion

        #region Upload web command

        /// <summary>
        /// Adds upload-web with a required local web panel directory.
        /// </summary>
        static void RegisterUploadWebCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_UPLOAD_WEB, "Upload Web to Controller");

            Option<DirectoryInfo> webPanelDirectoryOption = new Option<DirectoryInfo>(new string[] { "--web-panel-directory", "-w" }, "Web Panel directory");
            webPanelDirectoryOption.IsRequired = true;

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(webPanelDirectoryOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, DirectoryInfo, OutputParameters>((loginParameters, webPanelDirectory, outputParameters) => UploadWeb(loginParameters, webPanelDirectory, outputParameters), loginParametersBinder, webPanelDirectoryOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

#pragma warning disable CA1031
        /// <summary>
        /// Replaces the controller's web content with the files of a local directory. The steps run
        /// strictly in order, and each one gates the next: read the capabilities, check that HMI
        /// web is available, clear the remote web directory, then upload every file. Any failed
        /// gate ends the worker early with a failed result.
        /// </summary>
        static async Task<int> UploadWeb(LoginParameters loginParameters, DirectoryInfo webPanelDirectory, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_UPLOAD_WEB, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(async () =>
            {
                try
                {
                    ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, cancellationTokenSource, false);

                    if (connectionInfo?.LoginResult ?? false)
                    {
                        // Download Controller Capabilities
                        bool capabilitiesDownloadResult = false;

                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Downloading Controller Capabilities"))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                capabilitiesDownloadResult = ConnectionService.Client_ReadFile(connectionInfo, ms, "/sys/caps", cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);

                                if (capabilitiesDownloadResult)
                                {
                                    capabilitiesDownloadResult = connectionInfo.SetControllerCapabilities(ms.GetBuffer());
                                }

                                activityMessageContext.SetResult(capabilitiesDownloadResult, "OK", "FAILED");
                            }
                        }

                        if (!capabilitiesDownloadResult)
                        {
                            // Cancel when Controller Capabilities failed
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                cancellationTokenSource.Cancel();
                            }

                            outputWriter.WriteCommandResultMessage("Upload Web command result", returnValue == 0, "OK", "FAILED");
                            return;
                        }

                        // Check HMI Web Capabilities
                        bool hmiWebAvailable = ControllerCapabilitiesHelper.GetHmiWebAvailable(connectionInfo.ControllerCapabilities) == 1;
                        // Capability value 1 means available; any other value, including one from
                        // capabilities that lack the entry, stops the upload before anything on
                        // the controller changes.
                        outputWriter.WriteActivityResultMessage("Check HMI Web Capabilities", hmiWebAvailable, "OK", "FAILED");

                        if (!hmiWebAvailable)
                        {
                            // Cancel when HMI Web Capabilities not supported
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                cancellationTokenSource.Cancel();
                            }

                            outputWriter.WriteCommandResultMessage("Upload Web command result", returnValue == 0, "OK", "FAILED");
                            return;
                        }

                        // Clear web directory
                        bool directoryCleared = false;

                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Clearing Web Directory on the Controller"))
                        {
                            // Clearing comes before uploading so that files removed locally do not
                            // remain on the controller. After this point a failed upload leaves
                            // the web directory only partly filled.
                            directoryCleared = ConnectionService.Client_ClearDirectory(connectionInfo, KnownDirectoryId.Web, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                            activityMessageContext.SetResult(directoryCleared, "OK", "FAILED");
                        }

                        if (!directoryCleared)
                        {
                            // Cancel when directory could not be cleared
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                cancellationTokenSource.Cancel();
                            }

                            outputWriter.WriteCommandResultMessage("Upload Web command result", returnValue == 0, "OK", "FAILED");
                            return;
                        }

                        // Upload all files
                        bool result = true;
                        (string localFilePath, string remoteFilePath)[] filesToUpload = GetFilesToUpload(webPanelDirectory).ToArray();

                        // The file list is built in full before the first upload. With an empty
                        // directory the loop does nothing, result stays true and the command
                        // succeeds after only clearing the remote directory.
                        foreach ((string localFilePath, string remoteFilePath) fileToUpload in filesToUpload)
                        {
                            using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage(SH.Format("Uploading Web file '{0}' on the Controller", Path.GetFileName(fileToUpload.localFilePath))))
                            {
                                using (FileStream fs = File.Open(fileToUpload.localFilePath, FileMode.Open, FileAccess.Read))
                                {
                                    // Each file is copied into a memory stream sized to the file
                                    // length and rewound before the write, so the transfer always
                                    // reads it from the start.
                                    using (MemoryStream ms = new MemoryStream((int) fs.Length))
                                    {
                                        fs.Position = 0;
                                        fs.CopyTo(ms);
                                        ms.Position = 0;

                                        result = ConnectionService.Client_WriteStream(connectionInfo, ms, fileToUpload.remoteFilePath, false, cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                    }
                                }

                                activityMessageContext.SetResult(result, "OK", "FAILED");
                                // The first failed file stops the loop. result stays false, so the
                                // summary line and the command both report failure.
                                if (!result)
                                {
                                    break;
                                }
                            }
                        }

                        outputWriter.WriteActivityResultMessage("Uploading Web on the Controller", result, "OK", "FAILED");

                        if (result)
                        {
                            returnValue = 0;
                        }
                    }
                }
                catch (Exception e)
                {
                    outputWriter.WriteException(e);
                }

                outputWriter.WriteCommandResultMessage("Upload Web command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }
#pragma warning restore CA1031

        /// <summary>
        /// Lists every file below the directory, recursively, paired with its path on the
        /// controller under /d/web/. For example, a panel at C:\panel holding img\logo.png gives
        /// ("C:\panel\img\logo.png", "/d/web/img/logo.png"). Files such as .git\config or .env are
        /// left out.
        /// </summary>
        internal static IEnumerable<(string localFilePath, string remoteFilePath)> GetFilesToUpload(DirectoryInfo webPanelDirectory)
        {
            // Hidden files are left out: those whose name, or the name of a folder between the web
            // panel directory and them, begins with a dot.
            FileInfo[] filesToSend = webPanelDirectory.EnumerateFiles("*", SearchOption.AllDirectories).Where(fileInfo => !Path.GetRelativePath(webPanelDirectory.FullName, fileInfo.FullName).Split(Path.DirectorySeparatorChar).Any(name => name.StartsWith("."))).ToArray();

            foreach (FileInfo fileInfo in filesToSend)
            {
                // Backslashes become forward slashes so that remote paths match on any host OS.
                // The relative path is computed against the same full directory name as in the
                // filter.
                yield return (fileInfo.FullName, "/d/web/" + Path.GetRelativePath(webPanelDirectory.FullName, fileInfo.FullName).Replace('\\', '/'));
            }
        }

        #endregion

        #region Wait for Controller state command

        /// <summary>
        /// Adds wait. With no criterion it just waits for the login timeout; otherwise it waits
        /// until any one of the given criteria holds.
        /// </summary>
        static void RegisterWaitCommand(RootCommand rootCommand)
        {
            Command command = new Command(CMD_NAME_WAIT, "Wait for Controller state.");

            // The default is null, so requiredState.HasValue is true only when the option is
            // given. That choice also decides whether Wait needs a real login.
            Option<EvaluatorState?> requiredStateOption = new Option<EvaluatorState?>(new string[] { "--required-state", "-rs" }, () => default, "Required Controller Evaluator State");
            Option<string?> requiredIpAddressOption = new Option<string?>(new string[] { "--required-ip-address", "-ra" }, () => null, "Wait for 'new' ip address (i.e.: 192.168.1.2, *.2) on Controller");
            Option<bool> licenseOkOption = new Option<bool>(new string[] { "--license-ok", "-lok" }, () => false, "Wait for License OK on Controller");
            Option<string?> rtVersionOption = new Option<string?>(new string[] { "--rt-version", "-rtv" }, () => null, "Wait for RT Version on Controller");
            Option<string?> nameOption = new Option<string?>(new string[] { "--name", "-n" }, () => null, "Wait for Name on Controller");

            LoginParametersBinder loginParametersBinder = LoginOptions.AddLoginOptions(command);
            command.AddOption(requiredStateOption);
            command.AddOption(requiredIpAddressOption);
            command.AddOption(licenseOkOption);
            command.AddOption(rtVersionOption);
            command.AddOption(nameOption);
            OutputParametersBinder outputParametersBinder = OutputOptions.AddOutputOptions(command);

            command.SetHandler<LoginParameters, EvaluatorState?, string?, bool, string?, string?, OutputParameters>((loginParameters, requiredState, requiredIpAddress, licenseOk, rtVersion, name, outputParameters) => Wait(loginParameters, requiredState, requiredIpAddress, licenseOk, rtVersion, name, outputParameters), loginParametersBinder, requiredStateOption, requiredIpAddressOption, licenseOkOption, rtVersionOption, nameOption, outputParametersBinder);

            rootCommand.AddCommand(command);
        }

        /// <summary>
        /// Polls the controller about once a second, plus Login's own retry time, until any
        /// requested condition holds or loginParameters.Timeout runs out. Conditions are ORed: a
        /// matching name alone ends the wait, even when a required state was also asked for. With
        /// no condition it only sleeps until the timeout and reports progress.
        /// </summary>
        static async Task<int> Wait(LoginParameters loginParameters, EvaluatorState? requiredState, string? requiredIpAddress, bool licenseOk, string? rtVersion, string? name, OutputParameters outputParameters)
        {
            OutputWriter outputWriter = OutputWriter.Create(CMD_NAME_PLC_TOOL, CMD_NAME_WAIT, outputParameters);

            outputWriter.WriteTitle(true);

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            int returnValue = -1;

            _ = Task.Run(() =>
            {
                try
                {
                    DateTime timeoutStart = DateTime.UtcNow;
                    // One deadline covers the whole wait, while each Login call inside also uses
                    // the full Timeout. A single pass can therefore run well past this deadline.
                    DateTime timeoutStop = timeoutStart + TimeSpan.FromSeconds(loginParameters.Timeout);

                    if (requiredState.HasValue || !string.IsNullOrWhiteSpace(requiredIpAddress) || licenseOk || !string.IsNullOrWhiteSpace(rtVersion) || !string.IsNullOrWhiteSpace(name))
                    {
                        bool waitForStateResult = false;
                        bool waitForIpAddressResult = false;
                        bool licenseOkState = false;
                        bool rtVersionState = false;
                        bool nameState = false;

                        bool opResult = false;
                        bool keepWaiting = false;

                        do
                        {
                            // Login gets a fresh token source in each pass, so Ctrl+X does not cut
                            // a running Login short. Cancellation is seen when the loop condition
                            // is next evaluated.
                            CancellationTokenSource loginCancellationTokenSource = new CancellationTokenSource();

                            Thread.Sleep(1000);

                            // Login is required only when a controller state is awaited, because
                            // that check needs an authenticated session. The other checks use data
                            // from discovery, so a found controller is enough for them.
                            ConnectionInfo? connectionInfo = Login(loginParameters, outputWriter, loginCancellationTokenSource, !requiredState.HasValue);

                            if (connectionInfo is not null)
                            {
                                if (requiredState.HasValue)
                                {
                                    using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage("Waiting for Controller State"))
                                    {
                                        // Each state check waits up to 5 seconds on the
                                        // controller, within the outer deadline.
                                        waitForStateResult = ConnectionService.Client_WaitForState(connectionInfo, requiredState, TimeSpan.FromSeconds(5), cancellationTokenSource.Token, ConsoleHelpers.PrintNothing);
                                        activityMessageContext.SetResult(waitForStateResult, "OK", "FAILED");
                                    }
                                }

                                if (!string.IsNullOrWhiteSpace(requiredIpAddress))
                                {
                                    // Wildcards are allowed, so "*.2" matches a controller that
                                    // now answers at 192.168.1.2. The check is against the host
                                    // Login resolved, which only moves when discovery is used.
                                    waitForIpAddressResult = FileSystemName.MatchesSimpleExpression(requiredIpAddress, connectionInfo.Host, true);
                                    outputWriter.WriteActivityResultMessage(SH.Format("Waiting for Ip Address '{0}' on Controller", requiredIpAddress), waitForIpAddressResult, "OK", "FAILED");
                                }

                                if (licenseOk)
                                {
                                    // Reads the license status Login brought back. It is
                                    // null-safe, so a controller without basic info never counts
                                    // as licensed.
                                    licenseOkState = connectionInfo.PlcBasicInfo?.LicenseStatus == LicenseStatus.LicenseOk;
                                    outputWriter.WriteActivityResultMessage("Waiting for 'License OK' on Controller", licenseOkState, "OK", "FAILED");
                                }

                                if (!string.IsNullOrWhiteSpace(rtVersion))
                                {
                                    // The runtime version is compared as text, ignoring case, with
                                    // no version ordering: "1.2" does not match "1.2.0".
                                    rtVersionState = string.Equals(connectionInfo.PlcBasicInfo?.RuntimeVersion.VersionString, rtVersion, StringComparison.InvariantCultureIgnoreCase);
                                    outputWriter.WriteActivityResultMessage(SH.Format("Waiting for RT Version '{0}' on Controller", rtVersion), rtVersionState, "OK", "FAILED");
                                }

                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    nameState = string.Equals(connectionInfo.PlcBasicInfo?.Name, name, StringComparison.InvariantCultureIgnoreCase);
                                    outputWriter.WriteActivityResultMessage(SH.Format("Waiting for Name '{0}' on Controller", name), nameState, "OK", "FAILED");
                                }
                            }

                            // The flags keep their values across passes and are never reset. Once
                            // a check has succeeded, the wait ends.
                            opResult = waitForStateResult || waitForIpAddressResult || licenseOkState || rtVersionState || nameState;

                            // Evaluated after the checks, so a condition met in the last pass
                            // still counts even when the deadline has passed.
                            keepWaiting = (DateTime.UtcNow < timeoutStop) && !opResult && !cancellationTokenSource.IsCancellationRequested;
                        }
                        while (keepWaiting);

                        if (opResult)
                        {
                            returnValue = 0;
                        }
                    }
                    else
                    {
                        // Without criteria the command is a plain delay of Timeout seconds that
                        // succeeds unless an exception occurs. Ctrl+X ends it early, with exit
                        // code -1 (-1 + 0).
                        using (ActivityMessageContext activityMessageContext = outputWriter.WriteActivityMessage(SH.Format("Waiting for Timeout {0}s", loginParameters.Timeout)))
                        {
                            bool keepWaiting = false;

                            do
                            {
                                Thread.Sleep(1000);

                                // Prepare progress value
                                int progress = Math.Min(100, (int) ((100 * (DateTime.UtcNow.Ticks - timeoutStart.Ticks)) / Math.Max(1, timeoutStop.Ticks - timeoutStart.Ticks)));
                                // For example, with a 10 s timeout and 3 s elapsed the progress is
                                // 100 * 3 / 10 = 30, capped at 100. Math.Max(1, ...) keeps a
                                // timeout of 0 from dividing by zero.
                                activityMessageContext.SetProgress(progress);

                                keepWaiting = (DateTime.UtcNow < timeoutStop) && !cancellationTokenSource.IsCancellationRequested;
                            }
                            while (keepWaiting);

                            // Marked OK whether the time ran out or the wait was cancelled; only
                            // Ctrl+X makes the exit code show the difference.
                            activityMessageContext.SetResult(true, "OK", "FAILED");
                        }

                        returnValue = 0;
                    }
                }
                catch (Exception ex)
                {
                    outputWriter.WriteException(ex);
                }

                outputWriter.WriteCommandResultMessage("Wait command result", returnValue == 0, "OK", "FAILED");

                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            });

            int appLoopValue = await AppLoop(cancellationTokenSource).ConfigureAwait(false);
            return appLoopValue + returnValue;
        }

        #endregion
    }
}
