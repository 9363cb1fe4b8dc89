using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using onvif.services;
using OnvifProcessor;
using utils;
using Xunit;
using static IpCameraViewer.Tests.OnvifCameraFixture;

namespace IpCameraViewer.Tests
{
    /// <summary>OnvifEngine against the camera stand-in, as LiveView, PathFinder and PtzControl use it.</summary>
    public class OnvifEngineTests : IClassFixture<OnvifCameraFixture>
    {
        private readonly OnvifCameraFixture _camera;

        public OnvifEngineTests(OnvifCameraFixture camera)
        {
            _camera = camera;
        }

        [Fact]
        public async Task LiveViewGetsTheStreamUriOfTheChosenProfileAndTheProfiles()
        {
            // LiveView passes the saved camera path, which carries the credentials, and no profile yet.
            using var engine = new OnvifEngine(_camera.DeviceUrl.Replace("://", "://admin:secret@"), Login, Password, null);

            Assert.Equal("rtsp://127.0.0.1:554/profile_1", await engine.GetMediaUri());
            Assert.Equal(new[] { "MainStream" }, engine.Profiles.Select(p => p.name));
        }

        [Fact]
        public async Task PathFinderReadsTheDeviceProperties()
        {
            using var engine = new OnvifEngine(_camera.DeviceUrl, Login, Password, null);

            var properties = await engine.GetDeviceProperties();

            Assert.Equal("StandIn PTZ Camera", properties["name"]);
            Assert.Equal("rtsp://127.0.0.1:554/profile_1", properties["stream_uri"]);
            Assert.Equal("1", properties["audio_sources"]);
        }

        [Fact]
        public async Task PtzControlListsProfilesAndPresetsAndGoesToAPreset()
        {
            using var engine = new OnvifEngine(_camera.DeviceUrl, Login, Password, "MainStream");
            await engine.LoadProfiles();
            var profiles = await engine.GetProfilesAsync();
            await engine.LoadPresets();

            Assert.Same(engine.Profile, profiles.Single());
            Assert.Equal(new[] { "Door", "Window" }, engine.Presets.Select(p => p.ToString()));

            var speed = new PTZSpeed { panTilt = new Vector2D { x = 0.5f, y = 0.5f }, zoom = new Vector1D { x = 0.5f } };
            Apm.RunSynchronously(engine.Session.GotoPreset(engine.Profile.token, engine.Presets.Last().PTZPreset.token, speed));

            Assert.Equal("GotoPreset ProfileToken=profile_1 PresetToken=2 Speed(PanTilt(x=0.5 y=0.5) Zoom(x=0.5))", _camera.Moves().Last());
        }

        [Fact]
        public async Task PtzControlMovesStopsAndGoesHome()
        {
            using var engine = new OnvifEngine(_camera.DeviceUrl, Login, Password, null);
            await engine.LoadProfiles();
            var token = engine.Profile.token;

            // Left at 25 %, zoom in at 50 %, release, home.
            Apm.RunSynchronously(engine.Session.ContinuousMove(token, new PTZSpeed { panTilt = new Vector2D { x = -0.25f, y = 0 } }, null));
            Apm.RunSynchronously(engine.Session.ContinuousMove(token, new PTZSpeed { zoom = new Vector1D { x = 0.5f } }, null));
            Apm.RunSynchronously(engine.Session.Stop(token, true, true));
            Apm.RunSynchronously(engine.Session.GotoHomePosition(token, new PTZSpeed { panTilt = new Vector2D { x = 0.5f, y = 0 } }));

            Assert.Equal(new[]
            {
                "ContinuousMove ProfileToken=profile_1 Velocity(PanTilt(x=-0.25 y=0))",
                "ContinuousMove ProfileToken=profile_1 Velocity(Zoom(x=0.5))",
                "Stop ProfileToken=profile_1 PanTilt=true Zoom=true",
                "GotoHomePosition ProfileToken=profile_1 Speed(PanTilt(x=0.5 y=0))"
            }, _camera.Moves().TakeLast(4));
        }

        [Fact]
        public async Task AWrongLoginIsRefused()
        {
            using var engine = new OnvifEngine(_camera.DeviceUrl, Login, "wrong", null);

            var error = await Assert.ThrowsAsync<HttpRequestException>(() => engine.GetMediaUri());

            Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
            Assert.Contains("NotAuthorized", error.Message);
        }
    }
}
