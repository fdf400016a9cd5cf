// Stand-in for the licence server: answers every request on 127.0.0.1 with a refusal (Success
// false, no licence) and nothing else.
using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using RALROVO.ValvaFen.Licenses.RemoteAccess;

namespace StandIn
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public LicenseServerStandIn(int port)
        {
            m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            m_Listener.Start();
            Console.WriteLine($"Licence server stand-in on {string.Join(", ", m_Listener.Prefixes)}, refusing every activation");

            _ = Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;

                    try
                    {
                        context = await m_Listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    Console.WriteLine($"[licence server] {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}: refused");
                    // The request body is never read. The status stays 200, so the client's status
                    // check passes and it reads Success false.
                    byte[] body = JsonSerializer.SerializeToUtf8Bytes(new ActivateLicenseOutputMessage { Success = false });
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
