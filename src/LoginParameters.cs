/*
 * Holds the parsed login settings and fills them from a System.CommandLine parse result.
 * LoginParametersBinder keeps references to the Option objects created in
 * LoginOptions.AddLoginOptions and, when the framework asks for a bound value, reads each option
 * from the parse result and copies it into a new LoginParameters. The data class has no checks of
 * its own, so defaults and required options come only from the option definitions.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Net;

namespace RALROVO.ValvaFen.CmdTool
{
    /// <summary>
    /// Plain settable container in which each property mirrors one option; for Port and the
    /// reference-typed properties, null means the option was omitted.
    /// </summary>
    public class LoginParameters
    {
        public string Host { get; set; }
        /// <summary>
        /// Null when --port was not given.
        /// </summary>
        public ushort? Port { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// 1 when --sscp-address was not given, taken from the option's default.
        /// </summary>
        public byte SscpAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ProxyId { get; set; }
        public bool SecureConnection { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// Null when no --interface-ip-address was given.
        /// </summary>
        public System.Collections.Generic.IEnumerable<IPAddress> InterfaceIpAddresses { get; set; }
    }

    /// <summary>
    /// Bridges option values to a LoginParameters for handlers that take the binder as a parameter
    /// source.
    /// </summary>
    public class LoginParametersBinder : BinderBase<LoginParameters>
    {
        private readonly Option<string> m_HostOption;
        private readonly Option<ushort?> m_PortOption;
        private readonly Option<string> m_SerialNumberOption;
        private readonly Option<byte> m_SscpAddressOption;
        private readonly Option<string> m_UsernameOption;
        private readonly Option<string> m_PasswordOption;
        private readonly Option<string> m_ProxyIdOption;
        private readonly Option<bool> m_SecureConnectionOption;
        private readonly Option<int> m_TimeoutOption;
        private readonly Option<System.Collections.Generic.IEnumerable<IPAddress>> m_InterfaceIpAddressesOption;

        /// <summary>
        /// Arguments are positional, and several share the type Option&lt;string&gt;, so swapping
        /// two of them compiles but mixes up host, serial number, username, password or proxy ID.
        /// </summary>
        public LoginParametersBinder(
            Option<string> hostOption,
            Option<ushort?> portOption,
            Option<string> serialNumberOption,
            Option<byte> sscpAddressOption,
            Option<string> usernameOption,
            Option<string> passwordOption,
            Option<string> proxyIdOption,
            Option<bool> secureConnectionOption,
            Option<int> timeoutOption,
            Option<System.Collections.Generic.IEnumerable<IPAddress>> interfaceIpAddressesOption
            )
        {
            m_HostOption = hostOption;
            m_PortOption = portOption;
            m_SerialNumberOption = serialNumberOption;
            m_SscpAddressOption = sscpAddressOption;
            m_UsernameOption = usernameOption;
            m_PasswordOption = passwordOption;
            m_ProxyIdOption = proxyIdOption;
            m_SecureConnectionOption = secureConnectionOption;
            m_TimeoutOption = timeoutOption;
            m_InterfaceIpAddressesOption = interfaceIpAddressesOption;
        }

        /// <summary>
        /// Builds a fresh object on every call; GetValueForOption yields the option's default, or
        /// the type's default when there is none, if the option was not supplied.
        /// </summary>
        protected override LoginParameters GetBoundValue(BindingContext bindingContext) =>
            new LoginParameters
            {
                Host = bindingContext.ParseResult.GetValueForOption(m_HostOption),
                Port = bindingContext.ParseResult.GetValueForOption(m_PortOption),
                SerialNumber = bindingContext.ParseResult.GetValueForOption(m_SerialNumberOption),
                SscpAddress = bindingContext.ParseResult.GetValueForOption(m_SscpAddressOption),
                Username = bindingContext.ParseResult.GetValueForOption(m_UsernameOption),
                Password = bindingContext.ParseResult.GetValueForOption(m_PasswordOption),
                ProxyId = bindingContext.ParseResult.GetValueForOption(m_ProxyIdOption),
                SecureConnection = bindingContext.ParseResult.GetValueForOption(m_SecureConnectionOption),
                Timeout = bindingContext.ParseResult.GetValueForOption(m_TimeoutOption),
                InterfaceIpAddresses = bindingContext.ParseResult.GetValueForOption(m_InterfaceIpAddressesOption)
            };
    }
}
