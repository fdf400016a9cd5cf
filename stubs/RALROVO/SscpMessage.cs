// Wire format of the driver replacement and the controller stand-in: one JSON object a line over
// TCP, one a datagram over UDP. A request names its Command; the answer carries Error and the
// requested data.
using System.Text;
using System.Text.Json;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.Drivers.SscpClient
{
    public class SscpMessage
    {
        public string Command { get; set; }
        public byte SscpAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ProxyId { get; set; }
        public long SerialNumber { get; set; }
        /// <summary>
        /// Data identification of a transfer, such as /sys/sexm.
        /// </summary>
        public string Path { get; set; }
        public byte[] Data { get; set; }
        public long Offset { get; set; }
        /// <summary>
        /// Whole length of a transfer.
        /// </summary>
        public long Length { get; set; }
        public bool[] Flags { get; set; }
        public RunMode RunMode { get; set; }
        public int Index { get; set; }
        public KnownDirectoryId Directory { get; set; }
        public int Port { get; set; }
        public ErrorCodes Error { get; set; }
        public PlcBasicInfo Info { get; set; }
        public PlcStatistics Statistics { get; set; }

        public byte[] ToBytes()
        {
            return JsonSerializer.SerializeToUtf8Bytes(this);
        }

        public string ToLine()
        {
            return JsonSerializer.Serialize(this);
        }

        public static SscpMessage Parse(string text)
        {
            return JsonSerializer.Deserialize<SscpMessage>(text);
        }

        public static SscpMessage Parse(byte[] data)
        {
            return Parse(Encoding.UTF8.GetString(data));
        }
    }
}
