/*
 * Fronts one output format for a single tool and command: Create picks the JSON or text
 * implementation from the format string, and each write method forwards to it with the stored tool
 * and command names. Boolean results are turned into strings here before forwarding.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.ValvaFen.CmdTool
{
    public class OutputWriter
    {
        private IOutputWriterFormat m_Format;
        private string m_Tool;
        private string m_Command;

        /// <summary>
        /// Private, so instances come only from Create, which chooses the format.
        /// </summary>
        private OutputWriter(string tool, string command, IOutputWriterFormat format)
        {
            m_Tool = tool;
            m_Command = command;
            m_Format = format;
        }

        public static OutputWriter Create(string tool, string command, OutputParameters outputParameters)
        {
            // Ignores case and surrounding spaces, e.g. " JSON " selects compact JSON; any unknown
            // value falls back to text. Format must not be null.
            switch (outputParameters.Format.Trim().ToLowerInvariant())
            {
                case "json":
                    return new OutputWriter(tool, command, new JsonOutputWriterFormat() { WriteIndented = false });
                case "json-indented":
                    return new OutputWriter(tool, command, new JsonOutputWriterFormat() { WriteIndented = true });
                case "text":
                default:
                    return new OutputWriter(tool, command, new TextOutputWriterFormat());
            }
        }

        public void WriteTitle(bool ctrlXMessage = false)
        {
            m_Format.WriteTitle(m_Tool, m_Command, ctrlXMessage);
        }

        /// <summary>
        /// Example: result false with the default strings passes "FAILED" to the format.
        /// </summary>
        public void WriteActivityResultMessage(string message, bool result, string resultTrueString = "OK", string resultFalseString = "FAILED")
        {
            m_Format.WriteActivityResultMessage(message, result ? resultTrueString : resultFalseString);
        }

        public void WriteCommandResultMessage(string message, bool result, string resultTrueString = "OK", string resultFalseString = "FAILED")
        {
            m_Format.WriteCommandResultMessage(m_Tool, m_Command, message, result ? resultTrueString : resultFalseString);
        }

        /// <summary>
        /// The returned context must be disposed or given a result for the format's result callback
        /// to run.
        /// </summary>
        public ActivityMessageContext WriteActivityMessage(string message)
        {
            return m_Format.WriteActivityMessage(m_Tool, m_Command, message);
        }

        public DetectDevicesActivityMessageContext WriteDetectDevicesActivityMessage(string message)
        {
            return m_Format.WriteDetectDevicesActivityMessage(m_Tool, m_Command, message);
        }

        public void WriteException(Exception exception)
        {
            m_Format.WriteException(m_Tool, m_Command, exception);
        }
    }
}
