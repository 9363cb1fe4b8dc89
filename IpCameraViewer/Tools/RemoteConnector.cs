/*
 * Fetches the remote-access stream links of a set of cameras from a bridge web API. GetInstance
 * hands out one connector per instance id from a locked static dictionary and overwrites its token
 * and camera ids on every call, so RetrieveLinks uses whatever the latest caller passed.
 * RetrieveLinks posts one JSON request per camera through a shared HttpClient, blocking on each
 * reply in turn.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using IpCameraViewer.Tools.Static;
using Newtonsoft.Json;
using SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Requests;
using SelleZa.Bridge.Domain.DataTransfer.Messages.BridgeApi.Responses;

namespace IPCameraViewer.Tools
{
    /// <summary>
    /// Asks the remote-access bridge for the cameras' remote links; instances are cached per
    /// instance id.
    /// </summary>
    public class RemoteConnector
    {
        private static readonly Dictionary<string, RemoteConnector> _instances = new Dictionary<string, RemoteConnector>();
        /// <summary>
        /// PATIENT_HTTP_DELAY taken as milliseconds: a request still running after 5 seconds ends
        /// in TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Const.PATIENT_HTTP_DELAY) };

        private string _instanceId;
        private string _authToken;
        private long[] _ids;

        public static void ClearCache()
        {
            lock (_instances)
            {
                _instances.Clear();
            }
        }

        /// <summary>
        /// The instance's connector, set to ask for the given cameras with the token.
        /// </summary>
        public static RemoteConnector GetInstance(string instanceId, string authToken, long[] ids)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(instanceId, out RemoteConnector connector))
                {
                    _instances[instanceId] = connector = new RemoteConnector { _instanceId = instanceId };
                }
                // Overwritten for an existing connector too, so references handed out earlier see
                // the new token and ids.
                connector._authToken = authToken;
                connector._ids = ids;
                return connector;
            }
        }

        /// <summary>
        /// Each camera's live stream from the bridge's API (LiveStreamRequest, at the
        /// RemoteAccessApi address): its input and its output links. Cameras the bridge has no
        /// stream for are left out.
        /// </summary>
        public IList<RemoteLinks> RetrieveLinks()
        {
            string api = ConfigurationManager.AppSettings["RemoteAccessApi"];
            // Relative resolution: a setting ending ".../v1/" yields ".../v1/api/LiveStream",
            // while ".../v1" without the slash yields ".../api/LiveStream".
            var endpoint = new Uri(new Uri(string.IsNullOrEmpty(api) ? "https://bridge.example/" : api), "api/LiveStream");
            var links = new List<RemoteLinks>();
            foreach (long id in _ids)
            {
                string request = JsonConvert.SerializeObject(new LiveStreamRequest { InstanceId = _instanceId, Token = _authToken, CameraId = id.ToString() });
                using (var reply = _httpClient.Send(new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(request, Encoding.UTF8, "application/json") }))
                {
                    // A non-success status throws HttpRequestException, which ends the loop, and
                    // the links gathered so far are not returned.
                    reply.EnsureSuccessStatusCode();
                    var stream = JsonConvert.DeserializeObject<LiveStreamResponse>(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult())?.Stream;
                    if (stream != null)
                    {
                        links.Add(new RemoteLinks { cameraId = id, input = stream.Input, output = stream.Outputs.Select(o => new RemoteLink { key = o.Key, value = o.Value }).ToList() });
                    }
                }
            }
            return links;
        }

        public class RemoteLinks
        {
            public long cameraId;
            public string input;
            public List<RemoteLink> output;
        }

        public class RemoteLink
        {
            public string key;
            public string value;
        }
    }
}
