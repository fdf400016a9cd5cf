// ReSharper disable once CheckNamespace
namespace RALROVO.ValvaFen.CmdTool
{
    /// <summary>
    /// WriteActivityResultMessage is the only member that takes no tool or command name; it
    /// receives just a message and its result.
    /// </summary>
    public interface IOutputWriterFormat
    {
        void WriteTitle(string tool, string command, bool ctrlXMessage);

        /// <summary>
        /// Unlike the void writers, this method and the detect-devices variant return a context
        /// object to the caller.
        /// </summary>
        ActivityMessageContext WriteActivityMessage(string tool, string command, string message);

        DetectDevicesActivityMessageContext WriteDetectDevicesActivityMessage(string tool, string command, string message);

        void WriteActivityResultMessage(string message, string result);

        void WriteCommandResultMessage(string tool, string command, string message, string result);

        void WriteException(string tool, string command, System.Exception exception);
    }
}
