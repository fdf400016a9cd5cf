/*
 * Collects activity results as JSON objects in memory and prints one serialized document only when
 * the command result is written. Activity contexts created here ignore progress and, on result,
 * append a ResultMessage; exceptions are appended the same way. WriteCommandResultMessage then
 * wraps everything gathered with tool, command, message and result and writes it to the console,
 * so nothing reaches output before that call.
 */
using System;
using System.Linq;
using RALROVO.Core.Gettext;
using RALROVO.ValvaFen.CmdTool.Json;

namespace RALROVO.ValvaFen.CmdTool
{
    public class JsonOutputWriterFormat : IOutputWriterFormat
    {
        public bool WriteIndented { get; set; }

        /// <summary>
        /// Left empty: any title text would break the single JSON document on standard output.
        /// </summary>
        public void WriteTitle(string tool, string command, bool ctrlXMessage) { }

        public void WriteCommandResultMessage(string tool, string command, string message, string result)
        {
            // Snapshots the collected messages into an array; the list is not cleared afterwards.
            var resultJson = new CommandResultMessage()
            {
                Tool = tool,
                Command = command,
                Message = message,
                Result = result,
                ResultMessages = m_ResultMessages.ToArray(),
            };
            // IgnoreNullValues drops null properties, e.g. DetectedDevices on plain activity
            // results.
            var options = new System.Text.Json.JsonSerializerOptions()
            {
                WriteIndented = WriteIndented,
                IgnoreNullValues = true
            };
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(resultJson, options));
        }

        public void WriteActivityResultMessage(string message, string result)
        {
            var resultJson = new ResultMessage()
            {
                Message = message,
                Result = result
            };
            m_ResultMessages.Add(resultJson);
        }

        public ActivityMessageContext WriteActivityMessage(string tool, string command, string message)
        {
            // Progress is dropped because JSON output is written only once, at the end.
            Action<ActivityMessageContext> onProgressUpdated = activityMessageContext => { };
            Action<ActivityMessageContext> onResult = activityMessageContext =>
            {
                WriteActivityResultMessage(message, activityMessageContext.Status);
            };

            return new ActivityMessageContext(tool, command, onProgressUpdated, onResult);
        }

        public DetectDevicesActivityMessageContext WriteDetectDevicesActivityMessage(string tool, string command, string message)
        {
            Action<ActivityMessageContext> onProgressUpdated = activityMessageContext => { };
            Action<ActivityMessageContext> onResult = activityMessageContext =>
            {
                // The cast relies on this callback being attached only to the
                // DetectDevicesActivityMessageContext created below.
                var detectDevicesActivityMessageContext = activityMessageContext as DetectDevicesActivityMessageContext;
                // DetectedDevices stays null when no devices were set, and the serializer then
                // omits it.
                var resultJson = new ResultMessage()
                {
                    Message = message,
                    Result = detectDevicesActivityMessageContext.Status,
                    DetectedDevices = detectDevicesActivityMessageContext.DetectedDevices?.Select(dd => DetectedDeviceToJson(dd)).ToArray()
                };
                m_ResultMessages.Add(resultJson);
            };
            return new DetectDevicesActivityMessageContext(tool, command, onProgressUpdated, onResult);
        }

        /// <summary>
        /// Recorded as a FAILED entry instead of being printed, so it appears only if
        /// WriteCommandResultMessage runs later.
        /// </summary>
        public void WriteException(string tool, string command, Exception exception)
        {
            var resultJson = new ResultMessage()
            {
                Message = SH.Format("Exception: {0}", exception.Message),
                Result = "FAILED"
            };
            m_ResultMessages.Add(resultJson);
        }

        /// <summary>
        /// The null-conditional chains mean a device without basic info, or with an endpoint that
        /// is not an IP endpoint, yields null parts instead of throwing.
        /// </summary>
        private static Json.DetectedDevice DetectedDeviceToJson(DetectedDevice detectedDevice)
        {
            Json.DetectedDevice jsonResult = new Json.DetectedDevice();
            jsonResult.IpAddress = SH.Format("{0}:{1}",
                            ((detectedDevice.PlcBasicInfo?.EndPoint as Drivers.SscpParser.PlcIPEndpoint)?.IPEndPoint as System.Net.IPEndPoint)?.Address,
                            ((detectedDevice.PlcBasicInfo?.EndPoint as Drivers.SscpParser.PlcIPEndpoint)?.IPEndPoint as System.Net.IPEndPoint)?.Port);
            jsonResult.SlaveAddress = detectedDevice.PlcBasicInfo?.SlaveAddress.ToString();
            // The {0:X16} format string asks for 16 uppercase hex digits.
            jsonResult.SerialNumber = SH.Format("{0:X16}", detectedDevice.PlcBasicInfo?.SerialNumber);
            jsonResult.LicenseStatus = detectedDevice.PlcBasicInfo?.LicenseStatus.ToString();
            jsonResult.RuntimeVersion = detectedDevice.PlcBasicInfo?.RuntimeVersion.VersionString.ToString();
            jsonResult.Platform = detectedDevice.PlcBasicInfo?.PlatformString.ToString();
            jsonResult.Name = detectedDevice.PlcBasicInfo?.Name;

            return jsonResult;
        }

        /// <summary>
        /// Shared by every callback and method here; it accumulates until WriteCommandResultMessage
        /// serializes it.
        /// </summary>
        private System.Collections.Generic.List<ResultMessage> m_ResultMessages = new System.Collections.Generic.List<ResultMessage>();
    }
}
