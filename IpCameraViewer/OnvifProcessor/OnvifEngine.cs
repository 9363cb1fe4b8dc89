using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Control;
using onvif.services;

namespace OnvifProcessor
{
    /// <summary>
    /// One ONVIF camera: its media profiles, the chosen profile's stream URI, the profile's PTZ
    /// presets, and the session PtzControl moves the camera through.
    /// </summary>
    public class OnvifEngine : IDisposable
    {
        private readonly string _profileName;
        private Profile _profile;

        /// <param name="path">The device service URL; credentials in it (user:password@) are not sent
        /// in the URL, the login goes in the SOAP header.</param>
        /// <param name="profileName">The profile to use; null or unknown: the camera's first.</param>
        public OnvifEngine(string path, string login, string password, string profileName)
        {
            var uri = new Uri(path.Contains("://") ? path : "http://" + path);
            Session = new NvtSession(new Uri(uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped)), login, password);
            _profileName = profileName;
        }

        public NvtSession Session { get; private set; }

        /// <summary>Null until the profiles are loaded (LoadProfiles, GetMediaUri).</summary>
        public Profile[] Profiles { get; private set; }

        /// <summary>Null until LoadPresets.</summary>
        public IEnumerable<OnvifPreset> Presets { get; private set; }

        /// <summary>Raised when the user picks another profile.</summary>
        public event EventHandler ProfileChanged;

        public Profile Profile
        {
            get { return _profile; }
            set
            {
                if (_profile == value) return;
                _profile = value;
                ProfileChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Loads the profiles and chooses the one named in the constructor.</summary>
        public async Task LoadProfiles()
        {
            Profiles = await Run(Session.GetProfiles());
            _profile = Profiles.FirstOrDefault(p => p.name == _profileName) ?? Profiles.FirstOrDefault();
        }

        /// <summary>The loaded profiles (loading them first if needed), so the list holds the
        /// same objects as Profile.</summary>
        public async Task<Profile[]> GetProfilesAsync()
        {
            if (Profiles == null)
                await LoadProfiles();
            return Profiles;
        }

        /// <summary>Loads the presets of the chosen profile.</summary>
        public async Task LoadPresets()
        {
            Presets = (await Run(Session.GetPresets(_profile.token))).Select(p => new OnvifPreset(p)).ToArray();
        }

        /// <summary>The RTSP URI of the chosen profile's stream; null when the camera has no profile.</summary>
        public async Task<string> GetMediaUri()
        {
            await GetProfilesAsync();
            return _profile == null ? null : await Run(Session.GetStreamUri(_profile.token));
        }

        /// <summary>"name" (manufacturer and model), "stream_uri" (GetMediaUri) and "audio_sources"
        /// (count), as the camera search stores them.</summary>
        public async Task<Dictionary<string, string>> GetDeviceProperties()
        {
            var info = await Run(Session.GetDeviceInformation());
            var audioSources = await Run(Session.GetAudioSources());
            return new Dictionary<string, string>
            {
                { "name", (info.manufacturer + " " + info.model).Trim() },
                { "stream_uri", await GetMediaUri() },
                { "audio_sources", audioSources.Length.ToString() }
            };
        }

        public void Dispose()
        {
            Session.Dispose();
        }

        private static Task<T> Run<T>(FSharpAsync<T> computation)
        {
            return FSharpAsync.StartAsTask(computation, null, null);
        }
    }

    /// <summary>A PTZ preset as the preset list shows it (the list has no DisplayMemberPath).</summary>
    public class OnvifPreset
    {
        public OnvifPreset(PTZPreset preset)
        {
            PTZPreset = preset;
        }

        public PTZPreset PTZPreset { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(PTZPreset.name) ? PTZPreset.token : PTZPreset.name;
        }
    }
}
