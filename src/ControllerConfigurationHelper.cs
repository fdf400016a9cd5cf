/*
 * Registers an extra cloudAccess command token on a hardware configuration document, done before
 * the document is loaded.
 */
namespace RALROVO.ValvaFen.CmdTool
{
    internal static class ControllerConfigurationHelper
    {
        internal static void AddPlatformSpecificTokens(this WBXmlDocument controllerConfiguration)
        {
            controllerConfiguration.AddNewToken(WBXmlDocument.TokenKind.Cmd, 10, 5, "cloudAccess");
        }
    }
}
