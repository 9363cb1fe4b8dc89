using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SelleZa.Bridge.Client;
using SelleZa.Bridge.Client.Authentication;
using SelleZa.Bridge.Domain;
using SelleZa.Bridge.Domain.Authentication;
using SelleZa.Bridge.Domain.Models;
using Xunit;

namespace IpCameraViewer.Tests
{
    // Temporary: HubClient against the bridge hub stand-in, until 007 CloudConnector compiles.
    public class HubClientProbeTests
    {
        private class Registry : ICallbackRegistry
        {
            public string AssemblyVersion { get; set; } = "1.2.3";
            public byte[] GetSnapshot(string cameraId) => Encoding.UTF8.GetBytes("jpeg " + cameraId);
            public byte[] GetSnapshotByMotionDetected(string cameraId, string token = "") => Encoding.UTF8.GetBytes("zip " + cameraId + " " + token);

            public LiveStream GetLiveStream(string cameraId)
            {
                var stream = new LiveStream { CameraId = cameraId, Name = "Yard", Input = "rtmp://in/" + cameraId };
                stream.Outputs.Add(new LiveStreamLink { Key = "hls", Value = "http://out/" + cameraId });
                return stream;
            }
        }

        [Fact]
        public async Task TheHubsRequestsAreAnsweredAndMotionImagesArrive()
        {
            using var hub = new BridgeHubFixture();
            using var client = new HubClient("instance-1", new Registry()) { HubUrl = hub.Url, ReconnectEnabled = false };
            client.SetAuthenticationProvider(new DefaultBotAuthentication("secret", "token-1", "instance-1"));
            client.AddCamera(new Camera { Id = "7", Name = "Yard", OrderNumber = 2, IsEnabled = true });
            client.AddCamera(new Camera { Id = "3", Name = "Door", OrderNumber = 1, IsEnabled = true });
            await client.Connect();
            Assert.Equal(ClientState.Connected, client.State);

            JToken configuration = await hub.Call("GetConfiguration", new { Token = "token-1" });
            Assert.Equal(new[] { "3", "7" }, configuration["Cameras"].Select(c => (string)c["Id"]));
            Assert.Equal("1.2.3", (string)configuration["AssemblyVersion"]);
            Assert.Equal((int)SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses.RequestResult.IncorrectToken, (int)(await hub.Call("GetConfiguration", new { Token = "token-2" }))["Result"]);

            var passwords = new PasswordManager();
            Assert.Equal("token-1", (string)(await hub.Call("GetToken", passwords.HashPassword("secret", "instance-1")))["Token"]);
            Assert.Equal((int)SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses.RequestResult.IncorrectPassword, (int)(await hub.Call("GetToken", passwords.HashPassword("secret", "instance-2")))["Result"]);

            Assert.Equal(1000, (int)(await hub.Call("GetCurrentDateTime", "token-1"))["Result"]);
            Assert.Equal("jpeg 7", Encoding.UTF8.GetString((byte[])(await hub.Call("GetSnapshot", new { Token = "token-1", CameraId = "7" }))["File"]));
            Assert.Equal("http://out/3", (string)(await hub.Call("GetLiveStream", new { Token = "token-1", CameraId = "3" }))["Uri"]["Outputs"][0]["Value"]);

            client.SendImage("7", "token-1");
            JToken notification = JToken.Parse(await hub.Http.GetStringAsync("hub/notifications")).Single();
            Assert.Equal("zip 7 token-1", Encoding.UTF8.GetString((byte[])notification["File"]));
        }
    }
}
