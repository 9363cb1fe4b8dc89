// Stand-in for the ONVIF client library's camera session (namespace onvif.services), which no
// registry here serves: only the calls this app makes. Each call sends a real SOAP 1.2 request over
// HTTP to the camera's device, media or PTZ service (found with GetCapabilities), signed with a
// WS-Security UsernameToken digest when a login is given, and parses the reply.
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace onvif.services
{
    public class NvtSession : IDisposable
    {
        private static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
        private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
        private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
        private static readonly XNamespace Tptz = "http://www.onvif.org/ver20/ptz/wsdl";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";

        private readonly HttpClient _http = new HttpClient();
        private readonly Uri _device;
        private readonly string _login;
        private readonly string _password;
        private Task<XElement> _capabilities;

        public NvtSession(Uri deviceUri, string login, string password)
        {
            _device = deviceUri;
            _login = login;
            _password = password ?? string.Empty;
        }

        public FSharpAsync<DeviceInfo> GetDeviceInformation()
        {
            return Async(async () =>
            {
                var reply = await Call(_device, new XElement(Tds + "GetDeviceInformation"));
                return new DeviceInfo { manufacturer = (string)reply.Element(Tds + "Manufacturer"), model = (string)reply.Element(Tds + "Model") };
            });
        }

        public FSharpAsync<Profile[]> GetProfiles()
        {
            return Async(async () => (await Call(await Service("Media"), new XElement(Trt + "GetProfiles")))
                .Elements(Trt + "Profiles")
                .Select(p => new Profile { token = (string)p.Attribute("token"), name = (string)p.Element(Tt + "Name") })
                .ToArray());
        }

        public FSharpAsync<string> GetStreamUri(string profileToken)
        {
            return Async(async () => (string)(await Call(await Service("Media"), new XElement(Trt + "GetStreamUri",
                new XElement(Trt + "StreamSetup",
                    new XElement(Tt + "Stream", "RTP-Unicast"),
                    new XElement(Tt + "Transport", new XElement(Tt + "Protocol", "RTSP"))),
                new XElement(Trt + "ProfileToken", profileToken))))
                .Element(Trt + "MediaUri")?.Element(Tt + "Uri"));
        }

        public FSharpAsync<string[]> GetAudioSources()
        {
            return Async(async () => (await Call(await Service("Media"), new XElement(Trt + "GetAudioSources")))
                .Elements(Trt + "AudioSources")
                .Select(a => (string)a.Attribute("token"))
                .ToArray());
        }

        public FSharpAsync<PTZPreset[]> GetPresets(string profileToken)
        {
            return Async(async () => (await Call(await Service("PTZ"), new XElement(Tptz + "GetPresets", new XElement(Tptz + "ProfileToken", profileToken))))
                .Elements(Tptz + "Preset")
                .Select(p => new PTZPreset { token = (string)p.Attribute("token"), name = (string)p.Element(Tt + "Name") })
                .ToArray());
        }

        /// <param name="timeout">xs:duration after which the camera stops by itself; null: until Stop.</param>
        public FSharpAsync<Unit> ContinuousMove(string profileToken, PTZSpeed velocity, string timeout)
        {
            return Ptz(new XElement(Tptz + "ContinuousMove",
                new XElement(Tptz + "ProfileToken", profileToken),
                new XElement(Tptz + "Velocity", Vectors(velocity)),
                timeout == null ? null : new XElement(Tptz + "Timeout", timeout)));
        }

        public FSharpAsync<Unit> Stop(string profileToken, bool panTilt, bool zoom)
        {
            return Ptz(new XElement(Tptz + "Stop",
                new XElement(Tptz + "ProfileToken", profileToken),
                new XElement(Tptz + "PanTilt", panTilt),
                new XElement(Tptz + "Zoom", zoom)));
        }

        public FSharpAsync<Unit> GotoHomePosition(string profileToken, PTZSpeed speed)
        {
            return Ptz(new XElement(Tptz + "GotoHomePosition",
                new XElement(Tptz + "ProfileToken", profileToken),
                speed == null ? null : new XElement(Tptz + "Speed", Vectors(speed))));
        }

        public FSharpAsync<Unit> GotoPreset(string profileToken, string presetToken, PTZSpeed speed)
        {
            return Ptz(new XElement(Tptz + "GotoPreset",
                new XElement(Tptz + "ProfileToken", profileToken),
                new XElement(Tptz + "PresetToken", presetToken),
                speed == null ? null : new XElement(Tptz + "Speed", Vectors(speed))));
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private FSharpAsync<Unit> Ptz(XElement request)
        {
            return Async<Unit>(async () =>
            {
                await Call(await Service("PTZ"), request);
                return null;
            });
        }

        private static object[] Vectors(PTZSpeed speed)
        {
            return new object[]
            {
                speed?.panTilt == null ? null : new XElement(Tt + "PanTilt", new XAttribute("x", speed.panTilt.x), new XAttribute("y", speed.panTilt.y)),
                speed?.zoom == null ? null : new XElement(Tt + "Zoom", new XAttribute("x", speed.zoom.x))
            };
        }

        // A cold F# async: the request is sent each time the computation is run, on the thread
        // pool, so running it synchronously on the UI thread can't deadlock. A failure comes out
        // as itself, not wrapped in an AggregateException.
        private static FSharpAsync<T> Async<T>(Func<Task<T>> start)
        {
            return FSharpAsync.FromContinuations(FuncConvert.FromAction<Tuple<FSharpFunc<T, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>>(
                k => Task.Run(start).ContinueWith(t =>
                {
                    if (t.IsCanceled) k.Item3.Invoke(new OperationCanceledException());
                    else if (t.IsFaulted) k.Item2.Invoke(t.Exception.InnerException);
                    else k.Item1.Invoke(t.Result);
                })));
        }

        /// <summary>
        /// The address of a service (Media, PTZ) from the device's capabilities. Only its path is
        /// taken: the camera may name an address of its own network that this side can't reach.
        /// </summary>
        private async Task<Uri> Service(string name)
        {
            if (_capabilities == null || _capabilities.IsFaulted)
                _capabilities = Call(_device, new XElement(Tds + "GetCapabilities", new XElement(Tds + "Category", "All")));
            var address = (string)(await _capabilities).Element(Tds + "Capabilities")?.Element(Tt + name)?.Element(Tt + "XAddr");
            return address == null ? _device : new Uri(_device, new Uri(address).PathAndQuery);
        }

        private async Task<XElement> Call(Uri service, XElement request)
        {
            var envelope = new XElement(Env + "Envelope", Security(), new XElement(Env + "Body", request));
            using (var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml"))
            using (var response = await _http.PostAsync(service, content).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                XElement reply = null;
                try { reply = XElement.Parse(text).Element(Env + "Body")?.Elements().FirstOrDefault(); }
                catch (System.Xml.XmlException) { }
                if (response.IsSuccessStatusCode && reply != null && reply.Name != Env + "Fault")
                    return reply;
                var reason = reply?.Element(Env + "Reason")?.Element(Env + "Text")?.Value ?? response.ReasonPhrase;
                var code = reply?.Descendants(Env + "Subcode").Select(s => (string)s.Element(Env + "Value")).LastOrDefault();
                throw new HttpRequestException(request.Name.LocalName + ": " + (int)response.StatusCode + " " + reason + (code == null ? "" : " (" + code + ")"), null, response.StatusCode);
            }
        }

        // WS-Security UsernameToken: Base64(SHA1(nonce + created + password)).
        private XElement Security()
        {
            if (string.IsNullOrEmpty(_login))
                return null;
            var nonce = RandomNumberGenerator.GetBytes(16);
            var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var digest = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + _password)).ToArray());
            return new XElement(Env + "Header",
                new XElement(Wsse + "Security", new XAttribute(Env + "mustUnderstand", "1"),
                    new XElement(Wsse + "UsernameToken",
                        new XElement(Wsse + "Username", _login),
                        new XElement(Wsse + "Password", new XAttribute("Type", TokenProfile + "#PasswordDigest"), Convert.ToBase64String(digest)),
                        new XElement(Wsse + "Nonce", new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"), Convert.ToBase64String(nonce)),
                        new XElement(Wsu + "Created", created))));
        }
    }
}
