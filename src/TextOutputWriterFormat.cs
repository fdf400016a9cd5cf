/*
 * Writes human-readable console output as it happens. Activities print their message at once, and
 * each progress or result update clears the line the message started on and reprints the message
 * with the new status. When output is redirected, no colors or cursor handling are used and only
 * the final result line is written. Detect-device results are followed by a table sorted by serial
 * number, and titles and exception headers change colors temporarily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using RALROVO.Drivers.SscpParser;
using RALROVO.Core.Gettext;

namespace RALROVO.ValvaFen.CmdTool
{
    public class TextOutputWriterFormat : IOutputWriterFormat
    {

        public void WriteTitle(string tool, string command, bool ctrlXMessage)
        {
            // Placeholders only; the real colors are read, and later restored, only when the
            // console is not redirected.
            var originalBackgroundColor = ConsoleColor.Black;
            var originalForegroundColor = ConsoleColor.White;
            if (!Console.IsOutputRedirected)
            {
                originalBackgroundColor = Console.BackgroundColor;
                originalForegroundColor = Console.ForegroundColor;

                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.White;
            }
            if (!string.IsNullOrWhiteSpace(tool))
            {
                Console.Write("{0}", tool);
                // A separator follows the tool only when something comes after it; e.g. a tool
                // with an empty command and no CTRL+X message prints just the tool name.
                if (!string.IsNullOrWhiteSpace(command) | ctrlXMessage)
                {
                    Console.Write(" | ");
                }
            }

            if (!string.IsNullOrWhiteSpace(command))
            {
                Console.Write("{0}", command);
                if (ctrlXMessage)
                {
                    Console.Write(" | ");
                }
            }
            if (ctrlXMessage)
            {
                Console.Write("Press CTRL+X to exit");
            }
            Console.WriteLine();
            if (!Console.IsOutputRedirected)
            {
                Console.BackgroundColor = originalBackgroundColor;
                Console.ForegroundColor = originalForegroundColor;
            }
        }

        public void WriteActivityResultMessage(string message, string result)
        {
            Console.WriteLine("{0} {1}", message, result);
        }

        public void WriteCommandResultMessage(string tool, string command, string message, string result)
        {
            Console.WriteLine("{0} {1}", message, result);
        }

        public ActivityMessageContext WriteActivityMessage(string tool, string command, string message)
        {
            // Row where the message starts; it stays 0 when output is redirected, where it is
            // never used.
            var cursorTop = 0;
            if (!Console.IsOutputRedirected)
            {
                cursorTop = Console.CursorTop;
                // Written without a newline; the update callbacks call ConsoleHelpers.ClearLine
                // with this row before reprinting the message with its status.
                Console.Write("{0}", message);
            }
            // Progress is shown only on an interactive console; redirected output gets no
            // intermediate lines.
            Action<ActivityMessageContext> onProgressUpdated = activityMessageContext =>
            {
                if (!Console.IsOutputRedirected)
                {
                    ConsoleHelpers.ClearLine(cursorTop);
                    WriteActivityResultMessage(message, activityMessageContext.Status);
                }
            };
            // The final line is written in both modes; clearing happens only on an interactive
            // console.
            Action<ActivityMessageContext> onResult = activityMessageContext =>
            {
                if (!Console.IsOutputRedirected)
                {
                    ConsoleHelpers.ClearLine(cursorTop);
                }
                WriteActivityResultMessage(message, activityMessageContext.Status);
            };

            return new ActivityMessageContext(tool, command, onProgressUpdated, onResult);
        }

        /// <summary>
        /// Same display flow as WriteActivityMessage, with the device table added after the result
        /// line.
        /// </summary>
        public DetectDevicesActivityMessageContext WriteDetectDevicesActivityMessage(string tool, string command, string message)
        {
            var cursorTop = 0;
            if (!Console.IsOutputRedirected)
            {
                cursorTop = Console.CursorTop;
                Console.Write("{0}", message);
            }
            Action<ActivityMessageContext> onProgressUpdated = activityMessageContext =>
            {
                if (!Console.IsOutputRedirected)
                {
                    ConsoleHelpers.ClearLine(cursorTop);
                    WriteActivityResultMessage(message, activityMessageContext.Status);
                }
            };
            Action<ActivityMessageContext> onResult = activityMessageContext =>
            {
                if (!Console.IsOutputRedirected)
                {
                    ConsoleHelpers.ClearLine(cursorTop);
                }
                WriteActivityResultMessage(message, activityMessageContext.Status);
                // The callback receives the base type, so the pattern match prints the table only
                // for a detect-devices context.
                if (activityMessageContext is DetectDevicesActivityMessageContext detectDevicesActivityMessageContext)
                {
                    PrintDetectedDevices(detectDevicesActivityMessageContext.DetectedDevices);
                }
            };
            return new DetectDevicesActivityMessageContext(tool, command, onProgressUpdated, onResult);
        }

        public void WriteException(string tool, string command, Exception exception)
        {
            var originalBackgroundColor = ConsoleColor.Black;
            var originalForegroundColor = ConsoleColor.White;
            if (!Console.IsOutputRedirected)
            {
                originalBackgroundColor = Console.BackgroundColor;
                originalForegroundColor = Console.ForegroundColor;

                // Only the header lines turn red; colors are restored before the exception message
                // itself is written.
                Console.ForegroundColor = ConsoleColor.Red;
            }
            Console.WriteLine();
            Console.WriteLine("Exception:");
            if (!Console.IsOutputRedirected)
            {
                Console.BackgroundColor = originalBackgroundColor;
                Console.ForegroundColor = originalForegroundColor;
            }
            Console.WriteLine(exception.Message);
        }


        /// <summary>
        /// Prints the header and then one row per device; null input prints just the header.
        /// </summary>
        private static void PrintDetectedDevices(System.Collections.Generic.IEnumerable<DetectedDevice> detectedDevices)
        {
            Console.Write("Id Address".PadRight(17));
            Console.Write("Slave Addr.".PadRight(12));
            Console.Write("Serial Number".PadRight(16));
            Console.Write("License".PadRight(13));
            Console.Write("RT Version".PadRight(17));
            Console.Write("Platform".PadRight(18));
            Console.Write("Name");
            Console.WriteLine();
            // Sorting on padded hex text keeps numeric order, e.g. 000000000000000F before
            // 00000000000000A0, whereas unpadded "F" would sort after "A0"; devices without basic
            // info get a null key.
            var sortedDetectedDevices = detectedDevices != null ? (from detectedDevice in detectedDevices
                                                                   orderby detectedDevice.PlcBasicInfo?.SerialNumber.ToString("X16")
                                                                   select detectedDevice).ToArray() : null;
            // An empty array stands in for null input, so the loop prints no rows.
            foreach (var detectedDevice in sortedDetectedDevices ?? new DetectedDevice[0])
            {
                // Address and port come from the endpoint only when it is an IP endpoint;
                // otherwise both parts are null.
                Console.Write(SH.Format("{0}:{1}",
                    ((detectedDevice.PlcBasicInfo?.EndPoint as PlcIPEndpoint)?.IPEndPoint as System.Net.IPEndPoint)?.Address,
                    ((detectedDevice.PlcBasicInfo?.EndPoint as PlcIPEndpoint)?.IPEndPoint as System.Net.IPEndPoint)?.Port).PadRight(22));
                // When PlcBasicInfo is null, the whole chain is null and Console.Write writes
                // nothing, so the column is skipped.
                Console.Write(detectedDevice.PlcBasicInfo?.SlaveAddress.ToString().PadRight(5));
                // The padding of 18 fits the 16 hex digits plus two spaces.
                Console.Write(SH.Format("{0:X16}", detectedDevice.PlcBasicInfo?.SerialNumber).PadRight(18));
                Console.Write(detectedDevice.PlcBasicInfo?.LicenseStatus.ToString().PadRight(13));
                Console.Write(detectedDevice.PlcBasicInfo?.RuntimeVersion.VersionString.ToString().PadRight(17));
                Console.Write(detectedDevice.PlcBasicInfo?.PlatformString.ToString().PadRight(18));
                Console.Write(detectedDevice.PlcBasicInfo?.Name.ToString());
                Console.WriteLine();
            }

        }
    }
}
