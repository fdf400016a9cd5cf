/*
 * Gives the tests their two building blocks. StartController creates a controller on a fresh
 * loopback address and temp folder, applies the test's settings and starts it. Run launches
 * PlcTool.dll through dotnet with the argument groups flattened in order and returns the exit code
 * and joined output. Login turns a started controller into the -h, -u and -p arguments, which a
 * test passes as a second group after the job's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;

namespace PlcTool.Tests
{
    /// <summary>
    /// Starts controller stand-ins in-process, each on its own 127.0.0.x address and data folder,
    /// and runs the built PlcTool as a process with standard input redirected.
    /// </summary>
    internal static class Harness
    {
        /// <summary>
        /// Shared by every test. Interlocked.Increment hands out last octets 11, 12 and so on, and
        /// keeps them distinct when tests start controllers at the same time.
        /// </summary>
        private static int s_LastAddress = 10;

        public static ControllerStandIn StartController(Action<ControllerStandIn> configure = null)
        {
            ControllerStandIn controller = new ControllerStandIn
            {
                Address = $"127.0.0.{Interlocked.Increment(ref s_LastAddress)}",
                DataFolder = Directory.CreateTempSubdirectory("plctool-test-").FullName
            };
            // Runs before Start, so the controller begins serving with the test's serial number,
            // platform or proxy id.
            configure?.Invoke(controller);
            controller.Start();
            return controller;
        }

        public static string[] Login(ControllerStandIn controller)
        {
            return new[] { "-h", controller.Address, "-u", controller.Username, "-p", controller.Password };
        }

        public static int GetFreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, so the
            // port is only handed on to a server that the test starts itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static (int ExitCode, string Output) Run(params string[][] argumentGroups)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each entry as its own argument, so a path with spaces stays
            // whole.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PlcTool.dll"));

            foreach (string argument in argumentGroups.SelectMany(group => group))
            {
                startInfo.ArgumentList.Add(argument);
            }

            using (Process process = Process.Start(startInfo))
            {
                // Closing standard input at once makes any read from it end at end-of-file instead
                // of waiting.
                process.StandardInput.Close();
                // Both pipes are drained asynchronously before the wait, so a full pipe cannot
                // stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();

                // Waits two minutes, then kills the whole process tree and names the arguments of
                // the run that did not end.
                if (!process.WaitForExit(120000))
                {
                    process.Kill(true);
                    throw new TimeoutException("PlcTool did not end: " + string.Join(" ", startInfo.ArgumentList));
                }

                return (process.ExitCode, output.Result + error.Result);
            }
        }
    }
}
