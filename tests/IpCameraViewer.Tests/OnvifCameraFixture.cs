using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The camera stand-in (stubs/OnvifCamera) as a process on a free 127.0.0.1 port, with a login.
    /// </summary>
    public sealed class OnvifCameraFixture : IDisposable
    {
        public const string Login = "admin";
        public const string Password = "secret";

        private readonly Process _camera;
        private readonly HttpClient _http = new HttpClient();
        private readonly string _root;

        public OnvifCameraFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _root = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Built beside this project: tests/IpCameraViewer.Tests/bin/<Configuration>/<tfm>/.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/OnvifCamera/bin", configuration, "net10.0/OnvifCamera.dll"));
            _camera = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll, "--urls", _root, "--login", Login, "--password", Password, "--Logging:LogLevel:Default=Warning" },
                UseShellExecute = false
            });
            for (int i = 0; ; i++)
            {
                try { Moves(); break; }
                catch (Exception) when (i < 100 && !_camera.HasExited) { Thread.Sleep(100); }
            }
        }

        public string DeviceUrl => _root + "/onvif/device_service";

        /// <summary>The PTZ commands the camera got, one a line.</summary>
        public string[] Moves()
        {
            return _http.GetStringAsync(_root + "/moves").Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            _camera.Kill();
            _camera.WaitForExit();
            _http.Dispose();
        }
    }
}
