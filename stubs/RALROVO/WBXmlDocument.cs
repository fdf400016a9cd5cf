// Replacement of the maker's WBXML document class: an XmlDocument that reads and writes WBXML 1.3
// (header, string table, SWITCH_PAGE, END, STR_I and LITERAL). Elements with a registered token
// are written as that token, other names and every attribute name as LITERAL.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace RALROVO
{
    public class WBXmlDocument : XmlDocument
    {
        public enum TokenKind
        {
            /// <summary>
            /// An element-name token.
            /// </summary>
            Cmd
        }

        private const byte WBXML_VERSION_1_3 = 0x03;
        private const int UNKNOWN_PUBLIC_ID = 0x01;
        private const int CHARSET_UTF8 = 106;
        private const byte SWITCH_PAGE = 0x00;
        private const byte END = 0x01;
        private const byte STR_I = 0x03;
        private const byte LITERAL = 0x04;
        private const byte FIRST_TAG_CODE = 0x05;
        private const byte HAS_ATTRIBUTES = 0x80;
        private const byte HAS_CONTENT = 0x40;
        private const byte CODE_MASK = 0x3F;

        private readonly Dictionary<string, (byte Page, byte Code)> m_TokensByName = new Dictionary<string, (byte Page, byte Code)>();
        private readonly Dictionary<(byte Page, byte Code), string> m_NamesByToken = new Dictionary<(byte Page, byte Code), string>();

        public void AddNewToken(TokenKind kind, byte page, byte code, string name)
        {
            m_TokensByName[name] = (page, code);
            m_NamesByToken[(page, code)] = name;
        }

        #region Writing

        public byte[] GetBytes()
        {
            MemoryStream body = new MemoryStream();
            MemoryStream stringTable = new MemoryStream();
            Dictionary<string, int> stringOffsets = new Dictionary<string, int>();
            byte page = 0;

            WriteElement(DocumentElement, body, stringTable, stringOffsets, ref page);

            MemoryStream result = new MemoryStream();
            result.WriteByte(WBXML_VERSION_1_3);
            WriteInt(result, UNKNOWN_PUBLIC_ID);
            WriteInt(result, CHARSET_UTF8);
            WriteInt(result, (int)stringTable.Length);
            stringTable.WriteTo(result);
            body.WriteTo(result);
            return result.ToArray();
        }

        private void WriteElement(XmlElement element, MemoryStream body, MemoryStream stringTable, Dictionary<string, int> stringOffsets, ref byte page)
        {
            XmlNode[] content = element.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement || node is XmlText || node is XmlCDataSection).ToArray();
            byte flags = (byte)((element.Attributes.Count > 0 ? HAS_ATTRIBUTES : 0) | (content.Length > 0 ? HAS_CONTENT : 0));

            if (m_TokensByName.TryGetValue(element.Name, out var token))
            {
                if (token.Page != page)
                {
                    body.WriteByte(SWITCH_PAGE);
                    body.WriteByte(token.Page);
                    page = token.Page;
                }

                body.WriteByte((byte)(token.Code | flags));
            }
            else
            {
                body.WriteByte((byte)(LITERAL | flags));
                WriteInt(body, GetStringOffset(element.Name, stringTable, stringOffsets));
            }

            if (element.Attributes.Count > 0)
            {
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    body.WriteByte(LITERAL);
                    WriteInt(body, GetStringOffset(attribute.Name, stringTable, stringOffsets));
                    WriteInlineString(body, attribute.Value);
                }

                body.WriteByte(END);
            }

            if (content.Length > 0)
            {
                foreach (XmlNode node in content)
                {
                    if (node is XmlElement childElement)
                    {
                        WriteElement(childElement, body, stringTable, stringOffsets, ref page);
                    }
                    else
                    {
                        WriteInlineString(body, node.Value);
                    }
                }

                body.WriteByte(END);
            }
        }

        private static int GetStringOffset(string text, MemoryStream stringTable, Dictionary<string, int> stringOffsets)
        {
            if (!stringOffsets.TryGetValue(text, out int offset))
            {
                offset = (int)stringTable.Length;
                stringOffsets[text] = offset;
                stringTable.Write(Encoding.UTF8.GetBytes(text));
                stringTable.WriteByte(0);
            }

            return offset;
        }

        private static void WriteInlineString(MemoryStream body, string text)
        {
            body.WriteByte(STR_I);
            body.Write(Encoding.UTF8.GetBytes(text));
            body.WriteByte(0);
        }

        /// <summary>
        /// Writes a multi-byte unsigned integer: 7 bits a byte, most significant first.
        /// </summary>
        private static void WriteInt(MemoryStream stream, int value)
        {
            Stack<byte> bytes = new Stack<byte>();
            bytes.Push((byte)(value & 0x7F));

            while ((value >>= 7) > 0)
            {
                bytes.Push((byte)(0x80 | (value & 0x7F)));
            }

            stream.Write(bytes.ToArray());
        }

        #endregion

        #region Reading

        /// <summary>
        /// Replaces the content with the decoded document; bytes after the root element's END are
        /// ignored. Throws XmlException on bytes that are not WBXML or on an unknown token.
        /// </summary>
        public void Load(byte[] data)
        {
            int position = 0;

            if (ReadByte(data, ref position) != WBXML_VERSION_1_3)
                throw new XmlException("Not a WBXML 1.3 document");

            if (ReadInt(data, ref position) == 0)
                ReadInt(data, ref position);

            if (ReadInt(data, ref position) != CHARSET_UTF8)
                throw new XmlException("Not a UTF-8 WBXML document");

            int stringTableLength = ReadInt(data, ref position);

            if (position + stringTableLength > data.Length)
                throw new XmlException("String table past the end of the document");

            byte[] stringTable = data[position..(position + stringTableLength)];
            position += stringTableLength;
            byte page = 0;

            XmlElement root = ReadElement(data, ref position, stringTable, ref page);
            RemoveAll();
            AppendChild(root);
        }

        private XmlElement ReadElement(byte[] data, ref int position, byte[] stringTable, ref byte page)
        {
            byte token = ReadByte(data, ref position);

            while (token == SWITCH_PAGE)
            {
                page = ReadByte(data, ref position);
                token = ReadByte(data, ref position);
            }

            byte code = (byte)(token & CODE_MASK);
            string name;

            if (code == LITERAL)
            {
                name = ReadTableString(stringTable, ReadInt(data, ref position));
            }
            else if ((code < FIRST_TAG_CODE) || !m_NamesByToken.TryGetValue((page, code), out name))
            {
                throw new XmlException($"Unknown token {token:X2} on page {page}");
            }

            XmlElement element = CreateElement(name);

            if ((token & HAS_ATTRIBUTES) != 0)
            {
                for (byte attributeToken = ReadByte(data, ref position); attributeToken != END; attributeToken = ReadByte(data, ref position))
                {
                    if (attributeToken != LITERAL)
                        throw new XmlException($"Unknown attribute token {attributeToken:X2}");

                    string attributeName = ReadTableString(stringTable, ReadInt(data, ref position));

                    if (ReadByte(data, ref position) != STR_I)
                        throw new XmlException($"Attribute '{attributeName}' has no inline string value");

                    element.SetAttribute(attributeName, ReadString(data, ref position));
                }
            }

            if ((token & HAS_CONTENT) != 0)
            {
                while (true)
                {
                    if (position >= data.Length)
                        throw new XmlException("Unexpected end of the document");

                    if (data[position] == END)
                    {
                        position++;
                        break;
                    }

                    if (data[position] == STR_I)
                    {
                        position++;
                        element.AppendChild(CreateTextNode(ReadString(data, ref position)));
                    }
                    else
                    {
                        element.AppendChild(ReadElement(data, ref position, stringTable, ref page));
                    }
                }
            }

            return element;
        }

        private static byte ReadByte(byte[] data, ref int position)
        {
            if (position >= data.Length)
                throw new XmlException("Unexpected end of the document");

            return data[position++];
        }

        private static int ReadInt(byte[] data, ref int position)
        {
            int value = 0;

            for (int count = 0; count < 5; count++)
            {
                byte current = ReadByte(data, ref position);
                value = (value << 7) | (current & 0x7F);

                if ((current & 0x80) == 0)
                    return value;
            }

            throw new XmlException("Integer too long");
        }

        private static string ReadString(byte[] data, ref int position)
        {
            int end = System.Array.IndexOf(data, (byte)0, position);

            if (end < 0)
                throw new XmlException("Unterminated string");

            string text = Encoding.UTF8.GetString(data, position, end - position);
            position = end + 1;
            return text;
        }

        private static string ReadTableString(byte[] stringTable, int offset)
        {
            if ((offset < 0) || (offset >= stringTable.Length))
                throw new XmlException("String table offset out of range");

            return ReadString(stringTable, ref offset);
        }

        #endregion
    }
}
