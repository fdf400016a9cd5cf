/*
 * Extends the activity context with the devices found during detection so that the detect-devices
 * result callback can read them; SetDetectedDevices must be called before SetResult or Dispose for
 * them to appear.
 */
using System;
using System.Net.NetworkInformation;
using RALROVO.Core.Gettext;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.ValvaFen.CmdTool
{
    public class DetectDevicesActivityMessageContext : ActivityMessageContext
    {
        /// <summary>
        /// Stays null until set; both formats accept null.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DetectedDevice> DetectedDevices { get; private set; }

        public DetectDevicesActivityMessageContext(string tool, string command, Action<ActivityMessageContext> onProgressUpdated, Action<ActivityMessageContext> onResult)
            : base(tool, command, onProgressUpdated, onResult) { }

        public void SetDetectedDevices(System.Collections.Generic.IEnumerable<DetectedDevice> detectedDevices)
        {
            DetectedDevices = detectedDevices;
        }
    }
}
