// Replacement of the maker's licence client (RALROVO.ValvaFen.Licenses.RemoteAccess): posts an
// activation to the licence server as JSON and reads its answer.
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using RALROVO.Drivers.SscpParser;

namespace RALROVO.ValvaFen.Licenses.RemoteAccess
{
    public class ActivateLicenseInputMessage
    {
        public string LicenseNumber { get; set; }
        public string PlcSerialNumber { get; set; }
        public PlatformId PlcPlatformId { get; set; }
        public string PlcVersion { get; set; }
        public int NumberOfIoModuleSlots { get; set; }
        public string[] IoModules { get; set; }
        public string Email { get; set; }
        public bool WithRuntimeTransfer { get; set; }
    }

    public class ActivateLicenseOutputMessage
    {
        public bool? Success { get; set; }
        public byte[] LicensesWithRuntimeTransfer { get; set; }

        /// <summary>
        /// The answer as the controller stores it in its licence file.
        /// </summary>
        public byte[] ToRawData()
        {
            return JsonSerializer.SerializeToUtf8Bytes(this);
        }
    }

    public class BackendClient
    {
        private readonly Uri m_Server;

        public BackendClient(Uri server)
        {
            m_Server = server;
        }

        /// <summary>
        /// Posts the activation to the server's activate path; an unreachable server throws as
        /// HttpClient does.
        /// </summary>
        public async Task<ActivateLicenseOutputMessage> ActivateAsync(ActivateLicenseInputMessage input)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(new Uri(m_Server, "activate"), input).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<ActivateLicenseOutputMessage>().ConfigureAwait(false);
            }
        }
    }
}
