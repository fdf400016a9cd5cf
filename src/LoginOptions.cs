/*
 * Declares the controller login options on a System.CommandLine command and returns a binder built
 * from the very same Option objects, so the binder can later read their parsed values. The
 * binder's constructor takes them in a fixed order, so adding an option means registering it here
 * and passing it in the matching position. Username and password are required; the rest are
 * optional.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Net;

namespace RALROVO.ValvaFen.CmdTool
{
    public class LoginOptions
    {
        /// <summary>
        /// Returns the binder that a handler uses to build a LoginParameters from the parse result.
        /// </summary>
        public static LoginParametersBinder AddLoginOptions(Command command)
        {
            // A null default lets later code tell an omitted host apart from a given one.
            var hostOption = new Option<string>(
                aliases: new[] { "--host", "-h" },
                getDefaultValue: () => null,
                description: "Controller host (i.e.: 192.168.1.2, *.2, proxy.controller.example)");
            // Nullable so that an omitted port stays null instead of 0; values outside 0 to 65535
            // fail parsing.
            var portOption = new Option<ushort?>(
                aliases: new[] { "--port", "-po" },
                getDefaultValue: () => null,
                description: "Controller port (i.e.: 12346, 12347, 12348, 12349)");
            var serialNumberOption = new Option<string>(
                aliases: new[] { "--serial-number", "-s" },
                getDefaultValue: () => null,
                description: "Controller serial number (i.e.: 123456789DC, *DC)");
            // Defaults to 1 when omitted; as a byte it accepts only 0 to 255.
            var sscpAddressOption = new Option<byte>(
                aliases: new[] { "--sscp-address", "-sa" },
                getDefaultValue: () => 1,
                description: "Controller Sscp address");
            // IsRequired makes parsing fail when the option is absent, before any handler runs.
            var usernameOption = new Option<string>(
                aliases: new[] { "--username", "-u" },
                description: "Controller login Username"
                )
            { IsRequired = true };
            var passwordOption = new Option<string>(
                aliases: new[] { "--password", "-p" },
                description: "Controller login Password"
                )
            { IsRequired = true };
            var proxyIdOption = new Option<string>(
                aliases: new[] { "--proxy-id", "-pid" },
                description: "Proxy ID"
                )
            { IsRequired = false };
            var secureConnectionOption = new Option<bool>(
                aliases: new[] { "--secure-connection", "-ssl" },
                getDefaultValue: () => false,
                description: "Secure Connection (SSL)"
                )
            { IsRequired = false };
            var timeoutOption = new Option<int>(
                aliases: new[] { "--timeout", "-t" },
                getDefaultValue: () => 0,
                description: "Login Timeout (in seconds)");
            var interfaceIpAddressesOption = new Option<System.Collections.Generic.IEnumerable<IPAddress>>(
                aliases: new[] { "--interface-ip-address", "-ia" },
                getDefaultValue: () => null,
                description: "Interface ip address to scan")
            { AllowMultipleArgumentsPerToken = true };


            // These same instances must also go to the binder, which looks values up by Option
            // instance.
            command.AddOption(hostOption);
            command.AddOption(portOption);
            command.AddOption(serialNumberOption);
            command.AddOption(sscpAddressOption);
            command.AddOption(usernameOption);
            command.AddOption(passwordOption);
            command.AddOption(proxyIdOption);
            command.AddOption(secureConnectionOption);
            command.AddOption(timeoutOption);
            command.AddOption(interfaceIpAddressesOption);

            // Argument order must match the LoginParametersBinder constructor parameters.
            return new LoginParametersBinder(
                hostOption,
                portOption,
                serialNumberOption,
                sscpAddressOption,
                usernameOption,
                passwordOption,
                proxyIdOption,
                secureConnectionOption,
                timeoutOption,
                interfaceIpAddressesOption
            );
        }
    }
}
