/*
 * Runs every job of the tool end to end, the way a user runs it. Each test starts a controller
 * through Harness, then runs PlcTool with the job's arguments and Login's host and credentials. It
 * checks the exit code, the status lines and the files under the controller's data folder. Tests
 * seed inputs there too: sys/config, sys/caps, oem and d/web before a run, and sys/sexm, sys/rt
 * and sys/license after one. The last test also calls ConnectionService in-process, so the
 * controller can be disposed between a successful login and a state wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using RALROVO.Drivers.SscpParser;
using RALROVO.ValvaFen.CmdTool;
using StandIn;
using Xunit;
using static PlcTool.Tests.Harness;

namespace PlcTool.Tests
{
    /// <summary>
    /// One test a job, run through the tool as a user runs it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Scan_ListsTheController_AsTextAndAsJson()
        {
            using ControllerStandIn controller = StartController();

            // -ia limits the scan to this controller's address. The controller was not configured,
            // so it reports 000000001A2B3C4D, printed as 16 hex digits.
            var text = Run(new[] { "scan", "-ia", controller.Address });
            Assert.Equal(0, text.ExitCode);
            Assert.Contains($"{controller.Address}:12346", text.Output);
            Assert.Contains("000000001A2B3C4D", text.Output);

            var json = Run(new[] { "scan", "-ia", controller.Address, "-o", "json" });
            Assert.Equal(0, json.ExitCode);
            // JSON output lists the found devices under ResultMessages[0].DetectedDevices. Single
            // also checks that exactly one device was found.
            JsonElement device = JsonDocument.Parse(json.Output).RootElement.GetProperty("ResultMessages")[0].GetProperty("DetectedDevices").EnumerateArray().Single();
            Assert.Equal("000000001A2B3C4D", device.GetProperty("SerialNumber").GetString());
            Assert.Equal("ScadaController", device.GetProperty("Platform").GetString());
        }

        [Fact]
        public void ContinuousScan_IsRefusedWithJsonOutput()
        {
            // No controller is started, because the options alone are refused, and the failure
            // itself still comes out as JSON with Result FAILED.
            var result = Run(new[] { "scan", "-c", "-o", "json" });

            Assert.NotEqual(0, result.ExitCode);
            Assert.Equal("FAILED", JsonDocument.Parse(result.Output).RootElement.GetProperty("Result").GetString());
        }

        [Fact]
        public void Reboot_RebootsTheController()
        {
            using ControllerStandIn controller = StartController();

            var result = Run(new[] { "reboot", "-cr" }, Login(controller));

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Rebooting Controller OK", result.Output);
        }

        [Fact]
        public void DownloadConfiguration_SavesXml_AndFailsOnAConfigurationThatDoesNotDecode()
        {
            using ControllerStandIn controller = StartController();
            string file = Path.Combine(controller.DataFolder, "out.xml");

            var result = Run(new[] { "download-config", "-f", file }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            // The saved file is plain XML decoded from the controller's configuration, with the
            // default cloudAccess entry.
            Assert.Contains("<cloudAccess enabled=\"0\" />", File.ReadAllText(file));

            File.Delete(file);
            Directory.CreateDirectory(Path.Combine(controller.DataFolder, "sys"));
            // A sys/config that is not WBXML must fail the download. The earlier out.xml was
            // deleted, so the last check shows that no file is left behind on failure.
            File.WriteAllText(Path.Combine(controller.DataFolder, "sys", "config"), "not WBXML");
            result = Run(new[] { "download-config", "-f", file }, Login(controller));
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Downloading Configuration from Controller FAILED", result.Output);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void UploadConfiguration_OverTcp_ThenOverUdpWhenOnlyTheScanFoundTheController()
        {
            using ControllerStandIn controller = StartController();
            string file = Path.Combine(controller.DataFolder, "config.xml");
            Run(new[] { "download-config", "-f", file }, Login(controller));

            // The first upload edits dhcp from 0 to 1 and goes over TCP, with -r false as given.
            File.WriteAllText(file, File.ReadAllText(file).Replace("dhcp=\"0\"", "dhcp=\"1\""));
            var result = Run(new[] { "upload-config", "-f", file, "-r", "false" }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Uploading Configuration to Controller over TCP OK", result.Output);

            File.WriteAllText(file, File.ReadAllText(file).Replace("dhcp=\"1\"", "dhcp=\"2\""));
            // A wildcard host together with the -ia scan address and -po 1 must send the upload
            // over UDP instead.
            result = Run(new[] { "upload-config", "-f", file, "-h", "127.0.0.*", "-ia", controller.Address, "-po", "1", "-u", "admin", "-p", "admin" });
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Uploading Configuration to Controller over UDP OK", result.Output);

            // Reading the configuration back shows dhcp 2, so the UDP upload really changed the
            // controller's configuration.
            Run(new[] { "download-config", "-f", file }, Login(controller));
            Assert.Contains("dhcp=\"2\"", File.ReadAllText(file));
        }

        [Fact]
        public void License_IsRefusedByTheServer_AndTheRefusalIsStored()
        {
            using ControllerStandIn controller = StartController();
            // The license server listens on a free port. The second run asks for another free
            // port, where nothing listens, so activation must fail there.
            int port = GetFreePort();
            using LicenseServerStandIn licenseServer = new LicenseServerStandIn(port);
            licenseServer.Start();

            var result = Run(new[] { "license", "-l", "1234", "-e", "a@b.c", "-ls", $"http://127.0.0.1:{port}/" }, Login(controller));
            // The server refuses the license, yet the activation step still reports OK. The
            // refusal appears as INVALID validity and is stored with Success false in sys/license.
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Activating License OK", result.Output);
            Assert.Contains("Check License Validity INVALID", result.Output);
            Assert.Contains("\"Success\":false", File.ReadAllText(Path.Combine(controller.DataFolder, "sys", "license")));

            result = Run(new[] { "license", "-l", "1234", "-ls", $"http://127.0.0.1:{GetFreePort()}/" }, Login(controller));
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Activate command result FAILED", result.Output);
        }

        [Fact]
        public void UploadImage_UploadsAcceptsAndRestarts_ClearingOemParameters()
        {
            using ControllerStandIn controller = StartController();
            string image = Path.Combine(controller.DataFolder, "program.exs");
            // The bytes count 0 to 255 and then repeat, so any shifted, lost or repeated byte
            // changes the comparison with sys/sexm.
            File.WriteAllBytes(image, Enumerable.Range(0, 5000).Select(index => (byte)index).ToArray());
            string oemParameter = Path.Combine(controller.DataFolder, "oem", "parameter");
            Directory.CreateDirectory(Path.GetDirectoryName(oemParameter));
            File.WriteAllText(oemParameter, "1");

            // -co must clear the OEM parameters, which shows as the seeded oem/parameter file
            // being gone after the upload.
            var result = Run(new[] { "upload-image", "-f", image, "-co" }, Login(controller));

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Uploading Image to Controller OK", result.Output);
            Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(controller.DataFolder, "sys", "sexm")));
            Assert.False(File.Exists(oemParameter));
        }

        [Fact]
        public void UploadRuntime_UploadsTheFile()
        {
            using ControllerStandIn controller = StartController();
            string runtime = Path.Combine(controller.DataFolder, "plc.sh");
            File.WriteAllText(runtime, "#!/bin/sh\necho runtime\n");

            var result = Run(new[] { "upload-rt", "-f", runtime }, Login(controller));

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(File.ReadAllText(runtime), File.ReadAllText(Path.Combine(controller.DataFolder, "sys", "rt")));
        }

        [Fact]
        public void UploadWeb_ClearsTheWebFolder_AndUploadsEveryFileButHiddenOnes()
        {
            using ControllerStandIn controller = StartController();
            string web = Directory.CreateTempSubdirectory("plctool-web-").FullName;
            Directory.CreateDirectory(Path.Combine(web, "css"));
            // Hidden entries at both levels, the .hidden file and the whole .git folder, must stay
            // out of the upload.
            Directory.CreateDirectory(Path.Combine(web, ".git"));
            File.WriteAllText(Path.Combine(web, "index.html"), "<html/>");
            File.WriteAllText(Path.Combine(web, "css", "a.css"), "a {}");
            File.WriteAllText(Path.Combine(web, ".hidden"), "h");
            File.WriteAllText(Path.Combine(web, ".git", "config"), "c");
            string webFolder = Path.Combine(controller.DataFolder, "d", "web");
            Directory.CreateDirectory(webFolder);
            // old.html stands for earlier content of the controller's d/web, which the job must
            // remove before uploading.
            File.WriteAllText(Path.Combine(webFolder, "old.html"), "old");

            var result = Run(new[] { "upload-web", "-w", web }, Login(controller));

            Assert.Equal(0, result.ExitCode);
            // Relative paths are sorted, so the comparison does not depend on enumeration order.
            // Path.Combine keeps the expected separator right on each system.
            string[] uploaded = Directory.GetFiles(webFolder, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(webFolder, path)).OrderBy(path => path).ToArray();
            Assert.Equal(new[] { Path.Combine("css", "a.css"), "index.html" }, uploaded);
        }

        [Fact]
        public void Wait_EndsWhenAConditionHolds_AndWithoutOneWaitsTheTimeout()
        {
            using ControllerStandIn controller = StartController();

            // With -rs the wait ends as soon as the controller reports RunningNormalTasks.
            var result = Run(new[] { "wait", "-rs", "RunningNormalTasks" }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Waiting for Controller State OK", result.Output);

            Stopwatch stopwatch = Stopwatch.StartNew();
            // With only -t 2 there is no condition, so the run must last at least 2 seconds and
            // still succeed. With no options at all it succeeds too.
            result = Run(new[] { "wait", "-t", "2" }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(2));
            Assert.Equal(0, Run(new[] { "wait" }, Login(controller)).ExitCode);

            // A statistics read that fails before any succeeded, as while the controller reboots,
            // is a state not reached.
            ConnectionInfo connectionInfo = new ConnectionInfo { Host = controller.Address, Port = ControllerStandIn.TcpPort, Username = controller.Username, Password = controller.Password, SscpAddress = controller.SscpAddress };
            // Logging in in-process lets the test dispose the controller afterwards, so every
            // later statistics read fails.
            Assert.True(ConnectionService.Login(connectionInfo, CancellationToken.None, progress => { }));
            controller.Dispose();
            // With no statistics read ever succeeding, the wait must return false rather than true
            // or an exception.
            Assert.False(ConnectionService.Client_WaitForState(connectionInfo, EvaluatorState.RunningNormalTasks, TimeSpan.FromSeconds(1), CancellationToken.None, progress => { }));
        }
    }
}
