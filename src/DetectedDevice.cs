/*
 * Pairs a device's basic info with the UDP parameters of the scan that found it.
 */
using RALROVO.Drivers.SscpClient;
using RALROVO.Drivers.SscpParser;
namespace RALROVO.ValvaFen.CmdTool
{
    public class DetectedDevice
    {
        public UdpConnectionParameters ConnectionParameters;
        public PlcBasicInfo PlcBasicInfo;
    }
}
