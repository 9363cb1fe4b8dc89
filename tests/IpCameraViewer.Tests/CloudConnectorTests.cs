using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using CloudGate;
using IPCameraViewer.Tools;
using Newtonsoft.Json.Linq;
using SelleZa.Bridge.Domain;
using SelleZa.Bridge.Domain.Authentication;
using SelleZa.Bridge.Domain.DataTransfer.Messages.AppToBridge.Responses;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// CloudConnector connected as MainWindow connects it, against the bridge hub stand-in.
    /// </summary>
    public class CloudConnectorTests
    {
        [Fact]
        public async Task TheHubGetsTheCameraListAndATokenOnlyForTheRightPassword()
        {
            using var hub = new BridgeHubFixture();
            var connector = new CloudConnector();
            var cameras = new List<Camera>
            {
                new Camera { Id = "7", Name = "Yard", OrderNumber = 2, IsEnabled = true },
                new Camera { Id = "3", Name = "Door", OrderNumber = 1, IsEnabled = false },
            };

            Assert.True(await connector.Connect("instance-1", hub.Url, true, "secret", "token-1", "1.2.3", cameras));

            JToken configuration = await hub.Call("GetConfiguration", new { Token = "token-1" });
            Assert.Equal(new[] { "3", "7" }, configuration["Cameras"].Select(c => (string)c["Id"]));
            Assert.Equal("1.2.3", (string)configuration["AssemblyVersion"]);
            Assert.Equal((int)RequestResult.IncorrectToken, (int)(await hub.Call("GetConfiguration", new { Token = "other" }))["Result"]);

            var passwords = new PasswordManager();
            JToken granted = await hub.Call("GetToken", passwords.HashPassword("secret", "instance-1"));
            Assert.Equal((int)RequestResult.Success, (int)granted["Result"]);
            Assert.Equal("token-1", (string)granted["Token"]);
            JToken refused = await hub.Call("GetToken", passwords.HashPassword("wrong", "instance-1"));
            Assert.Equal((int)RequestResult.IncorrectPassword, (int)refused["Result"]);
            Assert.True(string.IsNullOrEmpty((string)refused["Token"]));

            connector.Close();
            Assert.False(connector.IsConnected);
        }

        [Fact]
        public void RemoteConnectorGetsEachCamerasLinksFromTheBridgeApi()
        {
            using var hub = new BridgeHubFixture();
            // MainWindow's RemoteConnector finds the bridge through the RemoteAccessApi appSetting.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove("RemoteAccessApi");
            configuration.AppSettings.Settings.Add("RemoteAccessApi", hub.Url);
            configuration.Save();
            ConfigurationManager.RefreshSection("appSettings");

            var links = RemoteConnector.GetInstance("instance-1", string.Empty, new[] { 7L, 3L }).RetrieveLinks();

            Assert.Equal(new[] { 7L, 3L }, links.Select(l => l.cameraId));
            Assert.EndsWith("/live/instance-1_7", links[0].input);
            Assert.Equal(new[] { "web", "mp4", "json" }, links[0].output.Select(o => o.key));
            Assert.EndsWith("/view/instance-1/3", links[1].output[0].value);
        }
    }
}
