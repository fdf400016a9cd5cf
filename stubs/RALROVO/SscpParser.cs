// Replacement of the maker's RALROVO.Drivers.SscpParser library: the controller's data types, with
// the members the tool and the controller stand-in use.
using System.Net;
using System.Text.Json.Serialization;

namespace RALROVO.Drivers.SscpParser
{
    public enum EvaluatorState
    {
        Stopped,
        RunningNormalTasks
    }

    public enum RunMode
    {
        Normal,
        RunTarget
    }

    public enum KnownDirectoryId
    {
        Web,
        OemParameters
    }

    public enum ErrorCodes
    {
        OK,
        NotLoggedIn,
        AccessDenied,
        NotFound,
        UnknownCommand
    }

    public enum LicenseStatus
    {
        LicenseOk,
        NoLicense
    }

    public enum PlatformId
    {
        Unknown,
        ScadaController,
        ScadaController2
    }

    public enum ApplicationError
    {
        UnknownStatusWord = 1
    }

    public static class ProtocolParser
    {
        public enum ChecksumType
        {
            None
        }
    }

    /// <summary>
    /// Raised while a transfer goes on; percent runs from 0 to 100.
    /// </summary>
    public delegate void OperationProgressDelegate(object sender, double percent, object userData);

    public class SoftwareVersion
    {
        public string VersionString { get; set; }
    }

    public abstract class PlcEndpoint
    {
    }

    public class PlcIPEndpoint : PlcEndpoint
    {
        public IPEndPoint IPEndPoint { get; set; }
    }

    public class PlcStatistics
    {
        public EvaluatorState EvalState { get; set; }
    }

    public class PlcBasicInfo
    {
        public long SerialNumber { get; set; }
        public string Name { get; set; }
        public PlatformId PlatformId { get; set; }
        public string PlatformString { get; set; }
        public SoftwareVersion RuntimeVersion { get; set; }
        public SoftwareVersion RunApplicationVersion { get; set; }
        public LicenseStatus LicenseStatus { get; set; }
        public byte SlaveAddress { get; set; }
        public int NumberOfIoModuleSlots { get; set; }
        public string[] IoModules { get; set; }
        /// <summary>
        /// The hardware configuration as WBXML; only GetBasicInfo fills it.
        /// </summary>
        public byte[] Configuration { get; set; }

        /// <summary>
        /// Set by the client from the address that answered; not sent on the wire.
        /// </summary>
        [JsonIgnore]
        public PlcEndpoint EndPoint { get; set; }
    }
}
