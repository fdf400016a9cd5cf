using RALROVO.Drivers.SscpClient;
using RALROVO.Drivers.SscpParser;
using System;

namespace RALROVO.ValvaFen.CmdTool
{
    /// <summary>
    /// Where and how to reach one controller, and what was read from it.
    /// </summary>
    public class ConnectionInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public ushort Port { get; set; }
        public string ProxyId { get; set; }
        public byte SscpAddress { get; set; }
        public bool SecureConnection { get; set; }
        public bool LoginResult { get; set; }
        public PlcBasicInfo PlcBasicInfo { get; set; }
        public UdpConnectionParameters UdpConnectionParameters { get; set; }
        public SharkTcpClient Client { get; set; }
        public PlcStatistics PlcStatistics { get; set; }
        public WBXmlDocument ControllerCapabilities { get; set; }

        /// <summary>
        /// Decodes the controller capabilities document.
        /// </summary>
        /// <returns>False when the data do not decode.</returns>
        public bool SetControllerCapabilities(byte[] data)
        {
            try
            {
                WBXmlDocument document = new WBXmlDocument();
                document.Load(data);
                ControllerCapabilities = document;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
