using System;
using System.Collections.Generic;
using System.Net.Http;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;

namespace IPCameraViewer.Tools
{
    /// <summary>
    /// Finds a camera's web page on the camera's host: HTTP on ports 80 and 8080, HTTPS on 443.
    /// </summary>
    public static class WebUiLocator
    {
        private static readonly (string Scheme, int Port)[] _addresses = { (Uri.UriSchemeHttp, 80), (Uri.UriSchemeHttp, 8080), (Uri.UriSchemeHttps, 443) };
        // Cameras serve their pages with certificates of their own: any certificate will do to
        // see that a page answers.
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator })
        {
            Timeout = TimeSpan.FromMilliseconds(Const.COMMON_HTTP_DELAY)
        };

        /// <summary>
        /// The host of a camera address; null for a local camera or an address with none.
        /// </summary>
        public static string TryGetHost(string path)
        {
            return !string.IsNullOrEmpty(path) && !path.StartsWith(Const.WEBCAMERA_PATH_PREFIX, StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(path.Trim(), UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : null;
        }

        /// <summary>
        /// The first address on the camera's host that answers HTTP or HTTPS (any status, a login
        /// page too); null when none does.
        /// </summary>
        public static string TryDetectWebUi(string path)
        {
            string host = TryGetHost(path);
            if (host == null)
            {
                return null;
            }

            foreach (var address in _addresses)
            {
                string url = new UriBuilder(address.Scheme, host, address.Port).Uri.ToString();
                try
                {
                    using (_httpClient.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead))
                    {
                        return url;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Probes every camera never probed and without a web page, and saves what it finds.
        /// </summary>
        public static void DiscoverMissing(IList<CameraProperties> cameras)
        {
            foreach (var camera in cameras)
            {
                if (string.IsNullOrEmpty(camera.WebUi) && !camera.WebUiProbeDate.HasValue)
                {
                    camera.WebUiProbeDate = DateTime.Now;
                    camera.WebUi = TryDetectWebUi(camera.Path);
                    camera.SaveWebUi();
                }
            }
        }
    }
}
