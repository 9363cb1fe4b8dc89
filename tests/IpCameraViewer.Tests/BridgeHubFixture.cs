using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IpCameraViewer.Tests
{
    // Runs the bridge hub stand-in (stubs/BridgeHub) on a free loopback port; Call sends it one hub request for the app.
    public sealed class BridgeHubFixture : IDisposable
    {
        private readonly Process _process;

        public BridgeHubFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            string dll = typeof(BridgeHubFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BridgeHubDll").Value;
            _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll, "--urls", Url },
                RedirectStandardOutput = true
            });
            _process.BeginOutputReadLine();

            Http = new HttpClient { BaseAddress = new Uri(Url) };
            for (int i = 0; ; i++)
            {
                try
                {
                    Http.GetAsync("hub/notifications").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                    break;
                }
                catch (HttpRequestException) when (i < 200 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url { get; }
        public HttpClient Http { get; }

        public async Task<JToken> Call(string method, object argument)
        {
            HttpResponseMessage response = await Http.PostAsync("hub/" + method, new StringContent(JsonConvert.SerializeObject(argument)));
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return JToken.Parse(body);
        }

        public void Dispose()
        {
            Http.Dispose();
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
