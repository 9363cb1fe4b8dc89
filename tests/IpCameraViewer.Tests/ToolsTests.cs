using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ApplicationSettingsAreSavedAndLoadedBack()
        {
            ApplicationProperties.MainScreenSettings.TileWidth = 480;
            ApplicationProperties.ThumbsSettings.ViewMode_asString = "VideoWall";
            ApplicationProperties.AdvancedSettings.SystemTrayOnClose = true;
            ApplicationProperties.Save();
            // A second save over the existing file keeps one root element.
            ApplicationProperties.Save();

            ApplicationProperties.MainScreenSettings.TileWidth = null;
            ApplicationProperties.ThumbsSettings.ViewMode_asString = null;
            ApplicationProperties.AdvancedSettings.SystemTrayOnClose = null;
            bool loaded = (bool)typeof(ApplicationProperties).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.True(loaded);
            Assert.Single(XDocument.Load(Const.SettingsFilePath).Elements());
            Assert.Equal(480, ApplicationProperties.MainScreenSettings.TileWidth);
            Assert.Equal(Const.UIMode.VideoWall, ApplicationProperties.ThumbsSettings.ViewMode);
            Assert.True(ApplicationProperties.AdvancedSettings.SystemTrayOnClose);
        }

        [Fact]
        public void LicenceKeysAreRefusedAndTheFreeEditionLimitsCameras()
        {
            const string key = "ABCDE-FGHIJ-KLMNO-PQRST";

            Assert.False(MediaUtils.IsTestValid(key));
            Assert.True(MediaUtils.IsTestExpired(key));
            Assert.Equal(Const.LicenseEdition.Free, MediaUtils.GetLicenseEdition(key));
            Assert.Equal(Const.LicenseEdition.Free, MediaUtils.GetLicenseEdition(null));
            Assert.True(MediaUtils.GetAllowedNumberOfCameras(Const.LicenseEdition.Free) < MediaUtils.GetAllowedNumberOfCameras(Const.LicenseEdition.Arrow));
            Assert.Equal(Const.ARCHIVE_FREE_SIZE, MediaUtils.GetDefaultArchiveSize(Const.LicenseEdition.Free));
            Assert.Equal(Const.ARCHIVE_SIZE_UNLIMITED, MediaUtils.GetDefaultArchiveSize(Const.LicenseEdition.Arrow));
        }

        [Fact]
        public void RecordingWindowSurvivesItsSavedFormAndBoundsTheAllowedTimes()
        {
            var schedule = new List<TimeRangeInWeekDay>
            {
                new TimeRangeInWeekDay(DayOfWeek.Monday, TimeSpan.FromHours(9), TimeSpan.FromHours(17)),
                new TimeRangeInWeekDay(DayOfWeek.Saturday, TimeSpan.FromHours(10), new TimeSpan(23, 59, 0)),
            };

            // CameraProperties stores each range as its text and reads it back from that.
            var reloaded = schedule.ConvertAll(range => new TimeRangeInWeekDay(range.ToString()));

            var monday = new DateTime(2026, 12, 14);
            Assert.True(MediaUtils.IsDateTimeAllowed(reloaded, monday.AddHours(9)));
            Assert.True(MediaUtils.IsDateTimeAllowed(reloaded, monday.AddHours(17)));
            Assert.False(MediaUtils.IsDateTimeAllowed(reloaded, monday.AddHours(17).AddMinutes(1)));
            Assert.False(MediaUtils.IsDateTimeAllowed(reloaded, monday.AddDays(1).AddHours(12)));
            Assert.True(MediaUtils.IsDateTimeAllowed(reloaded, monday.AddDays(5).AddHours(23).AddMinutes(30)));
            Assert.Throws<ArgumentException>(() => new TimeRangeInWeekDay(DayOfWeek.Monday, TimeSpan.FromHours(18), TimeSpan.FromHours(9)));
        }

        [Fact]
        public void RecordingFileNamesCarryTheCameraAndTimeToTheArchive()
        {
            var recorded = new DateTime(2026, 12, 13, 14, 5, 0);
            string tempFile = MediaUtils.GetTempMediaFilePath_FFmpeg(12, recorded);

            // The temp-video cleaner reads the camera and time back from the name ...
            object[] parts = MediaUtils.GetTempMediaFilePathParts(Path.GetFileName(tempFile));
            Assert.Equal(12L, parts[0]);
            Assert.Equal(recorded, parts[2]);
            Assert.Null(MediaUtils.GetTempMediaFilePathParts("camera.ts"));

            // ... and the archive file it names is read by the Archive page as starting then.
            var record = new IpCameraViewer.Pages.Record(new FileInfo(Path.Combine(Path.GetTempPath(), (string)parts[3] + Const.VIDEO_ARCHIVE_FILE_EXTENSION)));
            Assert.Equal(recorded, record.GetCreated());
        }

        [Fact]
        public void CameraCredentialsGoIntoTheStreamUrlAndBareAddressesReadAsHttp()
        {
            Assert.Equal("rtsp://admin:p%40ss@camera.local:554/live", MediaUtils.ApplyUrlPassword("rtsp://camera.local:554/live", "admin", "p@ss"));
            Assert.Equal("http://viewer:@camera.local/mjpg", MediaUtils.ApplyUrlPassword("http://old:secret@camera.local/mjpg", "viewer", null));
            Assert.Equal("rtsp://camera.local/live", MediaUtils.ApplyUrlPassword("rtsp://camera.local/live", "", "x"));
            Assert.Equal(new object[] { "http", null, null, "192.168.1.10", 80, "/" }, MediaUtils.GetPathParts("192.168.1.10"));
            Assert.Equal(new object[] { "http", "admin", "pw", "cam.local", 8080, "/video" }, MediaUtils.GetPathParts(" admin:pw@cam.local:8080/video"));
        }
    }
}
