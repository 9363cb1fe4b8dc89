// Stand-in for an ONVIF IP camera (a device; none is reachable here): its device, media and PTZ
// services answer the SOAP 1.2 calls OnvifProcessor makes, for one profile ("profile_1") with two
// presets. With --login the WS-Security UsernameToken digest is checked (wrong: HTTP 400 with a
// ter:NotAuthorized fault). The PTZ commands it gets are recorded; GET /moves lists them, one a line.
//   dotnet OnvifCamera.dll --urls http://127.0.0.1:8080 [--login admin --password secret]
// Device service: http://127.0.0.1:8080/onvif/device_service
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

XNamespace s = "http://www.w3.org/2003/05/soap-envelope", tt = "http://www.onvif.org/ver10/schema",
    tds = "http://www.onvif.org/ver10/device/wsdl", trt = "http://www.onvif.org/ver10/media/wsdl",
    tptz = "http://www.onvif.org/ver20/ptz/wsdl", ter = "http://www.onvif.org/ver10/error",
    wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
    wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
var services = new Dictionary<XNamespace, string> { [tds] = "device_service", [trt] = "media_service", [tptz] = "ptz_service" };
var presets = new Dictionary<string, string> { ["1"] = "Door", ["2"] = "Window" };
const string ProfileToken = "profile_1";

var app = WebApplication.Create(args);
string login = app.Configuration["login"], password = app.Configuration["password"] ?? "";
var moves = new List<string>();

app.MapGet("/moves", () => { lock (moves) return string.Join("\n", moves); });

app.MapPost("/onvif/{service}", async (string service, HttpRequest request) =>
{
    var envelope = await XElement.LoadAsync(request.Body, LoadOptions.None, default);
    var call = envelope.Element(s + "Body")?.Elements().FirstOrDefault();
    if (call == null)
        return Reply(Fault("ter:InvalidArgVal", "No request in the body"), 400);
    if (login != null && !Authorized(envelope.Element(s + "Header")?.Element(wsse + "Security")?.Element(wsse + "UsernameToken")))
        return Reply(Fault("ter:NotAuthorized", "Sender not authorized"), 400);
    if (services.GetValueOrDefault(call.Name.Namespace) != service)
        return Reply(Fault("ter:ActionNotSupported", call.Name.LocalName + " is not a call of " + service), 400);
    var token = (string)call.Element(call.Name.Namespace + "ProfileToken");
    if (token != null && token != ProfileToken)
        return Reply(Fault("ter:NoProfile", "No profile " + token), 400);
    var preset = (string)call.Element(tptz + "PresetToken");
    if (preset != null && !presets.ContainsKey(preset))
        return Reply(Fault("ter:NoToken", "No preset " + preset), 400);

    var name = call.Name.LocalName;
    var baseUrl = request.Scheme + "://" + request.Host;
    var answer = new XElement(call.Name + "Response");
    switch (name)
    {
        case "GetDeviceInformation":
            answer.Add(new XElement(tds + "Manufacturer", "StandIn"), new XElement(tds + "Model", "PTZ Camera"),
                new XElement(tds + "FirmwareVersion", "1.0"), new XElement(tds + "SerialNumber", "0001"), new XElement(tds + "HardwareId", "1"));
            break;
        case "GetCapabilities":
            answer.Add(new XElement(tds + "Capabilities",
                new XElement(tt + "Device", new XElement(tt + "XAddr", baseUrl + "/onvif/device_service")),
                new XElement(tt + "Media", new XElement(tt + "XAddr", baseUrl + "/onvif/media_service")),
                new XElement(tt + "PTZ", new XElement(tt + "XAddr", baseUrl + "/onvif/ptz_service"))));
            break;
        case "GetProfiles":
            answer.Add(new XElement(trt + "Profiles", new XAttribute("token", ProfileToken), new XAttribute("fixed", true),
                new XElement(tt + "Name", "MainStream")));
            break;
        case "GetStreamUri":
            answer.Add(new XElement(trt + "MediaUri", new XElement(tt + "Uri", "rtsp://" + request.Host.Host + ":554/" + ProfileToken),
                new XElement(tt + "InvalidAfterConnect", false), new XElement(tt + "InvalidAfterReboot", false), new XElement(tt + "Timeout", "PT0S")));
            break;
        case "GetAudioSources":
            answer.Add(new XElement(trt + "AudioSources", new XAttribute("token", "audio_1"), new XElement(tt + "Channels", 1)));
            break;
        case "GetPresets":
            answer.Add(presets.Select(p => new XElement(tptz + "Preset", new XAttribute("token", p.Key), new XElement(tt + "Name", p.Value))));
            break;
        case "ContinuousMove":
        case "Stop":
        case "GotoHomePosition":
        case "GotoPreset":
            lock (moves) moves.Add(Describe(call));
            break;
        default:
            return Reply(Fault("ter:ActionNotSupported", name + " is not supported"), 400);
    }
    return Reply(answer, 200);
});

app.Run();

// Base64(SHA1(nonce + created + password)), as the client computed it.
bool Authorized(XElement usernameToken)
{
    if (usernameToken == null || (string)usernameToken.Element(wsse + "Username") != login)
        return false;
    var nonce = Convert.FromBase64String((string)usernameToken.Element(wsse + "Nonce") ?? "");
    var created = (string)usernameToken.Element(wsu + "Created") ?? "";
    var digest = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + password)).ToArray());
    return (string)usernameToken.Element(wsse + "Password") == Convert.ToBase64String(digest);
}

XElement Fault(string subcode, string reason) =>
    new XElement(s + "Fault",
        new XElement(s + "Code", new XElement(s + "Value", "s:Sender"), new XElement(s + "Subcode", new XElement(s + "Value", subcode))),
        new XElement(s + "Reason", new XElement(s + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)));

IResult Reply(XElement body, int status) =>
    Results.Text(new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute(XNamespace.Xmlns + "ter", ter),
        new XElement(s + "Body", body)).ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", Encoding.UTF8, status);

// e.g. "ContinuousMove ProfileToken=profile_1 Velocity(PanTilt(x=0.5 y=0))"
static string Describe(XElement call) =>
    call.Name.LocalName + " " + string.Join(" ", call.Elements().Select(Part));

static string Part(XElement e)
{
    var attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName + "=" + a.Value).ToList();
    return e.Name.LocalName + (e.HasElements ? "(" + string.Join(" ", e.Elements().Select(Part)) + ")"
        : attributes.Count > 0 ? "(" + string.Join(" ", attributes) + ")"
        : "=" + e.Value);
}
