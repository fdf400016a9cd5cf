// Replacement of the maker's serialization helpers: the WBXML tokens of the hardware
// configuration's elements.
namespace RALROVO
{
    public static class SerializationHelpers
    {
        private static readonly string[] s_HwConfigurationElementNames = { "hwconfig", "network", "ethernet", "sscp" };

        /// <summary>
        /// A document holding the tokens of the hardware configuration's elements on page 0, from
        /// code 5 on.
        /// </summary>
        public static WBXmlDocument CreateAndInitializeWbXmlParserForHwConfiguration()
        {
            WBXmlDocument document = new WBXmlDocument();

            for (int index = 0; index < s_HwConfigurationElementNames.Length; index++)
            {
                document.AddNewToken(WBXmlDocument.TokenKind.Cmd, 0, (byte)(5 + index), s_HwConfigurationElementNames[index]);
            }

            return document;
        }
    }
}
