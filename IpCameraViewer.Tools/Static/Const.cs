/*
 * Application-wide values in one static class: program and helper names, file locations under the
 * current user's application data, pictures and videos folders, web and streaming addresses,
 * delays and timeouts, network scan ports, recording limits and file formats, screen defaults,
 * settings file key names, and the enums the rest of the program switches on. The static readonly
 * paths are computed once, when the class is first touched, from the running user's special
 * folders, so they differ per account. Const values and enum members are compiled into callers;
 * readonly fields and properties are read at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IpCameraViewer.Tools.Static
{
    /// <summary>
    /// Application-wide constants, paths and enums. The enum names are written to the XML
    /// configuration files, so each member has one spelling.
    /// </summary>
    public static class Const
    {
        public const string APPLICATION_NAME = "IpCameraViewer";
        public const string APPLICATION_TITLE = "IP Camera Viewer";
        public const string TITLE_ON_CLOSE = "closing...";
        public const string APPLICATION_CHECKER_NAME = "IpCameraViewerChecker";
        /// <summary>
        /// Resolved against the AppDomain base directory, so it points into the program's own
        /// folder whatever the current directory is, not under ApplicationPath.
        /// </summary>
        public static readonly string APPLICATION_CHECKER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, APPLICATION_CHECKER_NAME + ".exe");

        // Files of the application: settings, cameras, thumbnails, under the user's application data.
        public static readonly string ApplicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPLICATION_NAME);
        public static readonly string ConfigFilePath = Path.Combine(ApplicationPath, "config.xml");
        public static readonly string ConfigBackupFilePath = Path.Combine(ApplicationPath, "config.bak");
        public static readonly string SettingsFilePath = Path.Combine(ApplicationPath, "settings.xml");
        public static readonly string TimestampFilePath = Path.Combine(ApplicationPath, ".timestamp");
        /// <summary>
        /// The {0} placeholder takes the file name, so string.Format with 7 gives the path ending
        /// in Thumbs\7.jpg; nothing here creates the Thumbs folder.
        /// </summary>
        public static readonly string ThumbNailFileMask = Path.Combine(ApplicationPath, "Thumbs", "{0}.jpg");
        /// <summary>
        /// Two placeholders joined by a space: values A and B give "A B.jpg" in the IpCameraViewer
        /// subfolder of the user's Pictures.
        /// </summary>
        public static readonly string ScreenShotFileMask = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), APPLICATION_NAME, "{0} {1}.jpg");
        public static readonly string COMMON_VIDEO_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), APPLICATION_NAME);
        public static readonly string SampleVideoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), APPLICATION_NAME, "Sample");
        /// <summary>
        /// WPF pack URIs naming resources compiled into the application assembly; they are opened
        /// as resources through a Uri, not as files on disk.
        /// </summary>
        public const string VendorsFilePath = "pack://application:,,,/Resources/vendors.xml";
        public const string DemoConfig_LocalPath = "pack://application:,,,/Resources/democonfig.xml";
        public const string DemoConfig_ServerPath = "https://updates.example/democonfig.xml";
        public const string URL_UPDATER = "https://updates.example/update.xml";

        // Remote access and streaming services.
        public const bool IS_BOT_ENABLED = true;
        public const int UUID_LENGTH = 32;
        public const string TELEGRAM_BOT_WEB_URL = "https://t.me/";
        public const string TELEGRAM_BOT_DESKTOP_URL = "tg://resolve?domain=bot&start={0}";
        public const string GOOGLE_PLAY_RENTEFEN = "https://play.google.com/store/apps/details?id=viewer";
        public const string YOUTUBE_DASHBOARD_PAGE = "https://studio.youtube.com/";
        public const string YOUTUBE_STREAM_URL = "rtmp://a.rtmp.youtube.com/live2";
        public const string FACEBOOK_DASHBOARD_PAGE = "https://www.facebook.com/live/producer";
        public const string FACEBOOK_LIVE_EVENTS_PAGE = "https://www.facebook.com/live/producer/dashboard";
        /// <summary>
        /// The YouTube ingest address has no trailing slash and this one has one, so joining either
        /// with a stream key has to handle each form.
        /// </summary>
        public const string FACEBOOK_STREAM_URL = "rtmps://live-api-s.facebook.com:443/rtmp/";
        public const int SIZE_BOT_IMAGE = 640;

        // Delays and timeouts: seconds unless named in ms.
        public const int ARP_DELAY = 300;
        public const int PING_DELAY = 30;
        public const int IDLE_CHECK_DELAY = 10;
        public const int IDLE_REDIRECT_DELAY = 600;
        public const int VIDEO_RECORDS_CLEANER_DELAY = 60;
        public const int CLOUD_CONNECTOR_CHECK_DELAY = 10;
        public const int CONNECTION_TRYOUT_DELAY = 10;
        public const int TOOLBAR_DELAY = 3;
        public const int IMPORT_DELAY = 2;
        public const int NETWORK_CHECK_TIMEOUT = 10000;
        public const int RDP_EVENT_TIMEOUT = 5000;
        public const int PIPE_WAITING_TIMEOUT = 10000;
        /// <summary>
        /// RemoteConnector reads PATIENT_HTTP_DELAY as milliseconds for its HttpClient timeout, so
        /// 5000 is five seconds.
        /// </summary>
        public const int PATIENT_HTTP_DELAY = 5000;
        public const int COMMON_HTTP_DELAY = 3000;
        public const int NETWORK_TASK_TIMEOUT = 5000;
        public const int SEARCH_TCP_DELAY = 500;
        public const int BUTTON_ANIMATION_DELAY = 500;
        public const int TIMEOUT_MOTION_DETECTED_IMAGE_SAVE = 1000;
        public const int TIMEOUT_MOTION_DETECTED_NOTIFICATION = 60000;
        public const int TIMEOUT_FFMPEG_GET_FRAME = 10000;
        public const int VIDEO_RECORD_FINALIZATION_TIMEOUT = 1000;
        /// <summary>
        /// Five values from 100 to 500 in steps of 100, so any index into it runs from 0 to 4.
        /// </summary>
        public static readonly int[] MOTION_DETECTION_CHECK_DELAY = { 100, 200, 300, 400, 500 };

        // Network search.
        public const int PORT_DEFAULT_HTTP = 80;
        public const int PORT_DEFAULT_RTSP = 554;
        public const int PORT_DEFAULT_RTMP = 1935;
        /// <summary>
        /// Holds int.MinValue, outside the 0 to 65535 port range, so it cannot equal any real port,
        /// 0 included.
        /// </summary>
        public const int ZERO_PORT = int.MinValue;
        public const int CONNECTIONS_ONE_TIME_SEARCH = 10;
        public const int PORTS_ONE_TIME_SEARCH = 10;
        /// <summary>
        /// Fourteen ports, opening with the HTTP and RTSP defaults 80 and 554 of PORT_DEFAULT_HTTP
        /// and PORT_DEFAULT_RTSP; 1935 is PORT_DEFAULT_RTMP.
        /// </summary>
        public static readonly int[] PORTS_TRY_SCAN_ORDERED = { 80, 554, 8080, 8000, 8081, 81, 88, 8554, 5544, 1935, 443, 8888, 9000, 10554 };
        public const string WEBCAMERA_PATH_PREFIX = "webcam://";
        public const string UrlWithAuthRegex = @"^(?<begin>[a-zA-Z][a-zA-Z0-9+.-]*://)(?:(?<login>[^:@/]*)(?::(?<password>[^@/]*))?@)?(?<end>.*)$";

        // Recording and archive.
        public const int ARCHIVE_SIZE_UNLIMITED = -1;
        public const int ARCHIVE_FREE_SIZE = 24;
        public const int FREE_CAMERAS_NUMBER = 4;
        public const int HDD_PERCENT_FREE_VOLUME_ERROR = 2;
        public const int HDD_PERCENT_FREE_VOLUME_WARNING = 10;
        public const int VIDEO_RECORD_MIN_DURATION = 1;
        public const int VIDEO_RECORD_MAX_DURATION = 60;
        public const float MOTION_DETECTION_DEFAULT_SENSITIVITY_RATIO = 0.5f;
        public const int MOTION_DETECTION_DEFAULT_RECORD_DURATION = 30;
        public const int SOUND_DEFAULT_VOLUME = 40;
        public const string MJPEG_TEMP_FILE_EXTENSION = ".mjpeg";
        public const string RTSP_TEMP_FILE_EXTENSION = ".ts";
        public const string IMAGE_TEMP_FILE_EXTENSION = ".jpg";
        public const string VIDEO_ARCHIVE_FILE_EXTENSION = ".mp4";
        /// <summary>
        /// This also ends in ".mp4", and Path.GetExtension returns only ".mp4" for it, so a test by
        /// extension alone cannot tell these files from VIDEO_ARCHIVE_FILE_EXTENSION files.
        /// </summary>
        public const string RTSP_CALM_DOWN_FILE_EXTENSION = ".calm.mp4";
        /// <summary>
        /// Hyphens replace colons in the time because Windows file names cannot contain ':'; the
        /// value equals MEDIA_DATETIME_FORMAT.
        /// </summary>
        public const string MEDIA_FILE_FORMAT = "yyyy-MM-dd HH-mm-ss";
        public const string MEDIA_DATETIME_FORMAT = "yyyy-MM-dd HH-mm-ss";
        public const string FOLDER_DATE_FORMAT = "yyyy-MM-dd";
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so ".MP4" matches too; entries keep the leading dot
        /// that Path.GetExtension returns.
        /// </summary>
        public static readonly HashSet<string> ALLOWED_VIDEO_EXTENSIONS = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".ts", ".mjpeg", ".avi", ".mkv" };
        public static readonly HashSet<string> ALLOWED_IMAGE_EXTENSIONS = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png" };

        // Screen: sizes in pixels.
        public const int WINDOW_SMALL_WIDTH = 800;
        public const int TILE_SMALL_WIDTH = 200;
        public const int DEFAULT_TILE_WIDTH = 320;
        public const int DEFAULT_TILE_HEIGHT = 240;
        public const int DEFAULT_TILE_MARGIN = 2;
        public const int DEFAULT_TILE_FONT_SIZE = 14;
        public const int DEFAULT_LIVE_VIEW_FONT_SIZE = 18;
        public const int SLIDE_SHOW_DEFAULT_DELAY = 5;
        public const int HOURS_OF_NEW_MARK = 24;
        public const string DEFAULT_UI_LANGUAGE = "en-US";
        // WPF types stay properties, so that touching Const never loads WPF.
        public static System.Windows.Media.FontFamily DEFAULT_TILE_FONT_FAMILY => new System.Windows.Media.FontFamily("Segoe UI");
        public static System.Windows.Media.FontFamily DEFAULT_LIVE_VIEW_FONT_FAMILY => new System.Windows.Media.FontFamily("Segoe UI");
        public static System.Windows.Media.Color DEFAULT_TILE_FONT_COLOR => System.Windows.Media.Colors.White;
        public static System.Windows.Media.Color DEFAULT_LIVE_VIEW_FONT_COLOR => System.Windows.Media.Colors.White;
        public static System.Windows.Media.Color COLOR_MOTION_DETECTED_POLYGON => System.Windows.Media.Colors.LimeGreen;
        public static System.Windows.Media.Color COLOR_MOTION_DETECTED_POLYGON_ATTENTION_BORDER => System.Windows.Media.Colors.Red;
        public static System.Windows.Media.Color COLOR_MOTION_DETECTED_POLYGON_ATTENTION_FILL => System.Windows.Media.Colors.OrangeRed;

        // Settings file (ApplicationProperties).
        public const string XML_KEY_1_0 = "1.0";
        public const string XML_KEY_UTF_8 = "utf-8";
        public const string XML_VALUE_YES = "yes";
        public const string XML_VALUE_TRUE = "true";
        public const string XML_VALUE_FALSE = "false";
        /// <summary>
        /// Concatenating two constants is itself constant: the text is "Generated by IP Camera
        /// Viewer".
        /// </summary>
        public const string XML_COMMENT_GENERATED_BY_VELVEREN = "Generated by " + APPLICATION_TITLE;
        public const string XML_KEY_ROOT = "Settings";
        public const string XML_KEY_APPLICATION_SETTINGS = "Application";
        public const string XML_KEY_APPLICATION_SETTINGS_AUTORUN = "AutoRun";
        public const string XML_KEY_APPLICATION_SETTINGS_MULTIPLE_INSTANCES = "MultipleInstances";
        public const string XML_KEY_APPLICATION_SETTINGS_START_IN_TRAY = "StartInTray";
        public const string XML_KEY_WINDOW_SETTINGS = "Window";
        public const string XML_KEY_WINDOW_SETTINGS_FULL_SCREEN = "FullScreen";
        public const string XML_KEY_WINDOW_SETTINGS_TOPMOST = "Topmost";
        public const string XML_KEY_THUMBS_SETTINGS = "Thumbs";
        public const string XML_KEY_THUMBS_SETTINGS_FONT_NAME = "FontName";
        public const string XML_KEY_THUMBS_SETTINGS_FONT_SIZE = "FontSize";
        public const string XML_KEY_THUMBS_SETTINGS_FONT_BOLD = "Bold";
        public const string XML_KEY_THUMBS_SETTINGS_FONT_ITALIC = "Italic";
        public const string XML_KEY_THUMBS_SETTINGS_FONT_COLOR = "Color";
        public const string XML_KEY_THUMBS_SETTINGS_VIEW_MODE = "ViewMode";
        public const string XML_KEY_LIVE_VIEW_SETTINGS = "LiveView";
        public const string XML_KEY_SELECTED_CAMERA_SETTINGS = "SelectedCamera";
        public const string XML_KEY_SELECTED_CAMERA_SETTINGS_ID = "Id";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS = "MainScreen";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_SLIDE_SHOW_DELAY_SECONDS = "SlideShowDelay";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH = "TileWidth";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_TILE_HEIGHT = "TileHeight";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH_AUTO_CALC = "TileWidthAutoCalc";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_DENY_STRETCH = "DenyStretch";
        public const string XML_KEY_MAIN_SCREEN_SETTINGS_MAINTAIN_IMAGE_PROPORTIONS = "MaintainImageProportions";
        public const string XML_KEY_ADVANCED_SETTINGS = "Advanced";
        public const string XML_KEY_ADVANCED_SETTINGS_VIDEO_CONVERSION = "VideoConversion";
        public const string XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_LIVEVIEW = "MagnifierLiveView";
        public const string XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ARCHIVE = "MagnifierArchive";
        public const string XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ONE_TO_MANY = "MagnifierOneToMany";
        public const string XML_KEY_ADVANCED_SETTINGS_UI_LANGUAGE_TEXT = "UILanguage";
        public const string XML_KEY_ADVANCED_SETTINGS_SYSTEM_TRAY_ON_CLOSE = "SystemTrayOnClose";
        public const string XML_KEY_ADVANCED_SETTINGS_VIDEO_DURATION_MINUTES = "VideoDurationMinutes";
        public const string XML_KEY_ADVANCED_SETTINGS_FORCED_RESTART_INTERVAL_MINUTES = "ForcedRestartIntervalMinutes";
        public const string XML_KEY_REMOTE_ACCESS_SETTINGS = "RemoteAccess";
        public const string XML_KEY_REMOTE_ACCESS_SETTINGS_ALLOW = "Allow";
        public const string XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_REQUIRED = "AuthRequired";
        public const string XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_TOKEN = "AuthToken";

        // The licence secret stays a placeholder: no key is made for it.
        public const string LICENSE_PWD = "LICENSE_SECRET_PLACEHOLDER";

        /// <summary>Pages of the main window's frame; Settings.Page stores the byte value.</summary>
        public enum Frames : byte { Tiles = 0, AddCamera = 1, LiveView = 2, ImportTestCameras = 3, Archive = 4, EditArchive = 5 }

        /// <summary>
        /// Members take values 0 upward in declared order, Edit 0 up to MainScreenViewMode10x7 at
        /// 15; a member added anywhere but the end renumbers the ones after it.
        /// </summary>
        public enum UIMode { Edit, Default, ExactCamera, VideoWall, OneToMany, SlideShow, LiveView, Thumbs, Tiles, Viewer, Full,
            MainScreenViewModeDefault, MainScreenViewMode40x30, MainScreenViewMode80x60, MainScreenViewMode20x15, MainScreenViewMode10x7 }

        /// <summary>
        /// NONE is 0, so a field never set and a failed Enum.TryParse, which leaves
        /// default(RecordingMode), both read as NONE.
        /// </summary>
        public enum RecordingMode { NONE, MOTION_DETECTION, CONTINUE }

        public enum LicenseEdition { Free, Arrow }

        /// <summary>
        /// default(StreamMode) is MJPEG (0), not UNDEFINED (9), so an unset value does not read as
        /// undefined.
        /// </summary>
        public enum StreamMode { MJPEG, RTSP, CUSTOM, WEBCAM, ONVIF, Hls, VIDEO, SMART_VIDEO, UdpMulticast, UNDEFINED }

        public enum TransportProtocol { AUTO, TCP, UDP }

        public enum CloudType { NONE, OLYMPUS, GARMIN, SECOCAM }

        public enum AuthorizationScheme { HtBasic, HtFulsec }

        public enum QualityMode { BestQuality, Speed, Performance }

        public enum PathStatus { UNDEFINED, PATH_DETERMINATE, SUCCESS, FOUND, AUTH_ERROR, FAIL, NOT_FOUND, BadIpPortCombination }
    }
}
