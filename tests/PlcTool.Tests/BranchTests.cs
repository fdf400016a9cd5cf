/*
 * Tests the login, host selection, transport and platform rules, and the HMI check before a web
 * upload, by running PlcTool against controllers that each test starts and disposes through using.
 * A configure callback sets serial number, platform or proxy id before the controller starts, so
 * it serves with those values from the first request. Assertions read the exit code and search the
 * joined stdout and stderr for the tool's status lines. The last test needs no controller: it
 * encodes and decodes a hardware configuration with WBXmlDocument in-process.
 */
using System.IO;
using System.Linq;
using System.Xml;
using RALROVO;
using RALROVO.Drivers.SscpParser;
using RALROVO.ValvaFen.CmdTool;
using StandIn;
using Xunit;
using static PlcTool.Tests.Harness;

namespace PlcTool.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    public class BranchTests
    {
        [Fact]
        public void Login_FailsOnAWrongPassword_AndTheCommandLineRejectsAMissingOne()
        {
            using ControllerStandIn controller = StartController();

            var result = Run(new[] { "reboot", "-h", controller.Address, "-u", "admin", "-p", "wrong" });
            Assert.NotEqual(0, result.ExitCode);
            // The status line names port 12346 for a plain login, the same port the scan lists for
            // the controller.
            Assert.Contains($"Login to {controller.Address}:12346 (admin) FAILED", result.Output);
            // The wrong password must appear nowhere in stdout or stderr, not even in the failure
            // line.
            Assert.DoesNotContain("wrong", result.Output);

            // Without -p the command line itself is refused, and the message names the --password
            // option.
            result = Run(new[] { "reboot", "-h", controller.Address, "-u", "admin" });
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("--password", result.Output);
        }

        [Fact]
        public void Login_RefusesAnUnsupportedPlatform()
        {
            using ControllerStandIn controller = StartController(standIn => standIn.Platform = PlatformId.Unknown);

            var result = Run(new[] { "reboot" }, Login(controller));

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Unsupported platform Unknown", result.Output);
        }

        [Fact]
        public void Login_FallsToTheSerialNumber_WhenTheWildcardHostMatchesTwoControllers()
        {
            using ControllerStandIn first = StartController(standIn => standIn.SerialNumber = 0x11);
            using ControllerStandIn second = StartController(standIn => standIn.SerialNumber = 0x22);

            // The wildcard host matches both addresses given with -ia, so only the serial pattern
            // decides. In the 16-digit hex form the scan prints, 0x22 is 0000000000000022 and ends
            // in 22, while 0x11 is 0000000000000011 and does not, so the second controller is
            // expected.
            var result = Run(new[] { "reboot", "-h", "127.0.0.*", "-s", "*22", "-ia", first.Address, second.Address, "-u", "admin", "-p", "admin" });

            Assert.Equal(0, result.ExitCode);
            Assert.Contains($"Login to {second.Address}:12346", result.Output);
        }

        [Fact]
        public void Login_OverTls_AndOnTheProxyPortOnlyWithTheRightProxyId()
        {
            using ControllerStandIn controller = StartController(standIn => standIn.ProxyId = "proxy-1");

            // Each transport has its own port in the status line: 12347 with -ssl, 12348 with a
            // proxy id, and 12349 with both.
            var result = Run(new[] { "reboot", "-ssl" }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains($"Login to {controller.Address}:12347 (admin) OK", result.Output);

            result = Run(new[] { "reboot", "-pid", "proxy-1" }, Login(controller));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains($"Login to {controller.Address}:12348 (admin) OK", result.Output);

            // The controller was configured with proxy-1, so proxy-2 must fail the login on the
            // TLS proxy port.
            result = Run(new[] { "reboot", "-pid", "proxy-2", "-ssl" }, Login(controller));
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains($"Login to {controller.Address}:12349 (admin) FAILED", result.Output);
        }

        [Fact]
        public void UploadWeb_StopsWhenTheCapabilitiesLackHmiWeb()
        {
            using ControllerStandIn controller = StartController();
            WBXmlDocument capabilities = new WBXmlDocument();
            // The capabilities are WBXML-encoded and stored as sys/caps in the controller's data
            // folder, with the HMI web entry marked unavailable.
            capabilities.LoadXml("<capabilities><terminal><hmi><web available=\"0\" /></hmi></terminal></capabilities>");
            Directory.CreateDirectory(Path.Combine(controller.DataFolder, "sys"));
            File.WriteAllBytes(Path.Combine(controller.DataFolder, "sys", "caps"), capabilities.GetBytes());

            var result = Run(new[] { "upload-web", "-w", controller.DataFolder }, Login(controller));

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Check HMI Web Capabilities FAILED", result.Output);
            // The d folder holds d/web in the upload-web job test, so its absence shows that the
            // job stopped before it cleared or wrote anything.
            Assert.False(Directory.Exists(Path.Combine(controller.DataFolder, "d")));
        }

        [Fact]
        public void HardwareConfiguration_RoundTripsThroughWbXml_OnlyWithThePlatformTokens()
        {
            WBXmlDocument document = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
            // With the platform tokens registered, some element names are written as page and code
            // tokens rather than as literals, and only a decoder that knows the same tokens can
            // map them back.
            document.AddPlatformSpecificTokens();
            document.LoadXml("<hwconfig><network><ethernet address=\"127.0.0.1\" /></network><cloudAccess enabled=\"1\">on</cloudAccess><sscp /></hwconfig>");
            byte[] bytes = document.GetBytes();

            WBXmlDocument decoded = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
            decoded.AddPlatformSpecificTokens();
            // Three extra bytes after the root element's END must not change the decoded document.
            decoded.Load(bytes.Concat(new byte[] { 0, 0, 7 }).ToArray());
            Assert.Equal(document.OuterXml, decoded.OuterXml);

            WBXmlDocument withoutPlatformTokens = SerializationHelpers.CreateAndInitializeWbXmlParserForHwConfiguration();
            // The bytes hold platform tokens that this decoder has not registered, so Load must
            // throw instead of guessing a name.
            Assert.Throws<XmlException>(() => withoutPlatformTokens.Load(bytes));
        }
    }
}
