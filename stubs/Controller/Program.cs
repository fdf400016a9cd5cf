// Starts the controller stand-in and, with --license-server, the licence-server stand-in, until
// Ctrl+C.
using System;
using System.Globalization;
using System.Threading;
using RALROVO.Drivers.SscpParser;

namespace StandIn
{
    class Program
    {
        const string USAGE = "Options: [--address 127.0.0.1] [--serial HEX] [--name NAME] [--username USER] [--password PASSWORD] [--sscp-address 1] [--platform ScadaController] [--runtime-version VERSION] [--proxy-id ID] [--data FOLDER] [--license-server PORT]";

        static int Main(string[] args)
        {
            ControllerStandIn controller = new ControllerStandIn();
            int? licenseServerPort = null;

            // Options are read in pairs. A lone last argument is skipped here and rejected by the
            // odd-count check below, and an unknown option exits with 1 before anything starts.
            for (int index = 0; index + 1 < args.Length; index += 2)
            {
                string value = args[index + 1];

                switch (args[index])
                {
                    case "--address": controller.Address = value; break;
                    case "--serial": controller.SerialNumber = long.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture); break;
                    case "--name": controller.Name = value; break;
                    case "--username": controller.Username = value; break;
                    case "--password": controller.Password = value; break;
                    case "--sscp-address": controller.SscpAddress = byte.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--platform": controller.Platform = Enum.Parse<PlatformId>(value, true); break;
                    case "--runtime-version": controller.RuntimeVersion = value; break;
                    case "--proxy-id": controller.ProxyId = value; break;
                    case "--data": controller.DataFolder = value; break;
                    case "--license-server": licenseServerPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    default:
                        Console.WriteLine(USAGE);
                        return 1;
                }
            }

            if (args.Length % 2 != 0)
            {
                Console.WriteLine(USAGE);
                return 1;
            }

            controller.Start();

            if (licenseServerPort.HasValue)
            {
                new LicenseServerStandIn(licenseServerPort.Value).Start();
            }

            Console.WriteLine("Press Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
