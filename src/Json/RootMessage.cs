// ReSharper disable once CheckNamespace
namespace RALROVO.ValvaFen.CmdTool.Json
{
    /// <summary>
    /// A command result nests ResultMessage entries, each with its own message and result, and each
    /// of those may in turn list DetectedDevice records.
    /// </summary>
    public class CommandResultMessage
    {
        public string Tool { get; set; }

        public string Command { get; set; }

        public string Message { get; set; }

        public string Result { get; set; }

        /// <summary>
        /// No initializer is given, so this array is null until it is assigned.
        /// </summary>
        public ResultMessage[] ResultMessages { get; set; }
    }

    public class ResultMessage
    {
        public string Message { get; set; }

        public string Result { get; set; }

        public DetectedDevice[] DetectedDevices { get; set; }
    }

    public class DetectedDevice
    {
        /// <summary>
        /// Every device field, including addresses and versions, is held as a string rather than a
        /// parsed value.
        /// </summary>
        public string IpAddress { get; set; }

        public string SlaveAddress { get; set; }

        public string SerialNumber { get; set; }

        public string LicenseStatus { get; set; }

        public string RuntimeVersion { get; set; }

        public string Platform { get; set; }

        public string Name { get; set; }
    }
}
