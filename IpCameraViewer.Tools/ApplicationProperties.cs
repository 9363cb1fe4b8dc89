/*
 * Holds the application's settings in static nested classes and moves them to and from an XML
 * settings file. Load runs once, while ApplicationProperties itself is being type-initialized. It
 * walks the named sections under the root element and copies attribute text into the nested
 * properties; anything absent or unparsable stays null, apart from a few forced defaults. Its
 * result becomes SectionExists, and Save branches on that flag. Without a readable root, Save
 * builds a complete new tree. Otherwise it edits the loaded file in place through Add, so elements
 * and attributes it does not know are kept. Colour and view-mode settings keep raw text and become
 * typed values only when their getters run.
 */
using Monitoring;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using static IpCameraViewer.Tools.ApplicationProperties.ThumbsSettings;
using static IpCameraViewer.Tools.MediaUtils;
using System.Windows.Media;
using IpCameraViewer.Tools.Static;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Static holder for all settings; the nested classes carry the values and this class carries
    /// the file I/O. The nested classes are separate types, so reading one of them does not by
    /// itself cause Load to run. A caller that needs file values must touch ApplicationProperties
    /// first, for example through SectionExists, which is guaranteed to be initialized before its
    /// first read.
    /// </summary>
    public static class ApplicationProperties
    {
        #region Application Settings

        /// <summary>
        /// True only when the settings file exists, parses, has the expected root element and every
        /// section is read without an exception. A missing file, a missing root or any thrown
        /// exception gives false. Save reads this flag to choose between rebuilding the whole tree
        /// and updating attributes in place. Nothing in this class sets it again after
        /// initialization, so every Save in one run takes the same path.
        /// </summary>
        public static bool SectionExists = Load();

        /// <summary>
        /// The cameras of the configuration file.
        /// </summary>
        public static System.Collections.Generic.IList<CameraProperties> Cameras => CameraProperties.GetCamerasFromConfig();

        /// <summary>
        /// Startup behaviour flags. Each is null until Load finds a non-empty attribute for it, and
        /// Save writes the value back whether or not it is null.
        /// </summary>
        public static class ApplicationSettings
        {
            static private bool? autoRun;
            static private bool? multipleInstances; 
            static private bool? startInTray;

            public static bool? AutoRun { get => autoRun; set => autoRun = value; }
            public static bool? MultipleInstances { get => multipleInstances; set => multipleInstances = value; }
            public static bool? StartInTray { get => startInTray; set => startInTray = value; }
        }

        /// <summary>
        /// Window state flags, filled by Load from the window section and null when the attribute
        /// is missing.
        /// </summary>
        public static class WindowSettings
        {
            static private bool? fullScreen;
            static private bool? topMost;

            public static bool? FullScreen { get => fullScreen; set => fullScreen = value; }
            public static bool? Topmost { get => topMost; set => topMost = value; }
        }

        /// <summary>
        /// Text and layout settings for the thumbnail tiles. The colour and view mode are kept as
        /// the raw text from the file, and their typed properties convert that text each time they
        /// are read.
        /// </summary>
        public static class ThumbsSettings
        {
            static private string fontName;
            static private int? fontSize;
            static private string foregroundThumb;

            static private string viewMode;
            static private bool? bold;
            static private bool? italic;

            public static string FontName { get => fontName; set => fontName = value; }
            public static int? FontSize { get => fontSize; set => fontSize = value; }
            public static string ForegroundThumb_asString { get => foregroundThumb; set => foregroundThumb = value; }
            /// <summary>
            /// Empty or null text gives Const.DEFAULT_TILE_FONT_COLOR. Otherwise the stored text
            /// goes through the WPF ColorConverter on every read, so forms such as "#FF0000" or a
            /// named colour like "Red" are accepted. Text the converter cannot read makes this
            /// getter throw, because Load stores the text without checking it.
            /// </summary>
            public static System.Windows.Media.Color ForegroundThumb { get => string.IsNullOrEmpty(ForegroundThumb_asString) ? Const.DEFAULT_TILE_FONT_COLOR : (System.Windows.Media.Color)ColorConverter.ConvertFromString(ForegroundThumb_asString); }

            public static string ViewMode_asString { get => viewMode; set => viewMode = value; }
            /// <summary>
            /// Example: a stored "mainscreenviewmode80x60" matches the enum name through the
            /// case-insensitive TryParse. A stored "MainScreenViewMode80x60_old" fails TryParse and
            /// then reaches the substring check for 80x60. Enum.TryParse also accepts numeric text,
            /// so "2" yields (UIMode)2 even when no member has that value.
            /// </summary>
            public static Const.UIMode ViewMode
            {
                get
                {
                    // A stored mode name gives that mode. Otherwise each check lower-cases the
                    // stored text and looks for a mode name inside it, in the order shown, and the
                    // first match wins. Empty text, or text matching none of the names, gives the
                    // default mode.
                    if (string.IsNullOrEmpty(ViewMode_asString)) return Const.UIMode.MainScreenViewModeDefault;
                    else if (Enum.TryParse(ViewMode_asString, true, out Const.UIMode mode)) return mode;
                    else if (ViewMode_asString.ToLower().Contains(Const.UIMode.MainScreenViewMode40x30.ToString().ToLower())) return Const.UIMode.MainScreenViewMode40x30;
                    else if (ViewMode_asString.ToLower().Contains(Const.UIMode.MainScreenViewMode80x60.ToString().ToLower())) return Const.UIMode.MainScreenViewMode80x60;
                    else if (ViewMode_asString.ToLower().Contains(Const.UIMode.MainScreenViewMode20x15.ToString().ToLower())) return Const.UIMode.MainScreenViewMode20x15;
                    else if (ViewMode_asString.ToLower().Contains(Const.UIMode.MainScreenViewMode10x7.ToString().ToLower())) return Const.UIMode.MainScreenViewMode10x7;
                    else return Const.UIMode.MainScreenViewModeDefault;
                }
            }
            public static bool? Bold { get => bold; set => bold = value; }
            public static bool? Italic { get => italic; set => italic = value; }
        }

        /// <summary>
        /// Live-view overlay text settings. They are read from and written to their own section,
        /// but under the same attribute names as the thumbnail section.
        /// </summary>
        public static class LiveViewSettings
        {
            static private string fontName;
            static private int? fontSize;
            static private bool? bold;
            static private bool? italic;
            static private string foregroundLiveView;

            public static string FontName { get => fontName; set => fontName = value; }
            public static int? FontSize { get => fontSize; set => fontSize = value; }
            public static bool? Bold { get => bold; set => bold = value; }
            public static bool? Italic { get => italic; set => italic = value; }

            public static string ForegroundLiveView_asString { get => foregroundLiveView; set => foregroundLiveView = value; }
            /// <summary>
            /// Same conversion as ForegroundThumb, falling back to
            /// Const.DEFAULT_LIVE_VIEW_FONT_COLOR when the text is null or empty; colour text that
            /// cannot be parsed throws here on read.
            /// </summary>
            public static System.Windows.Media.Color ForegroundLiveView { get => string.IsNullOrEmpty(ForegroundLiveView_asString) ? Const.DEFAULT_LIVE_VIEW_FONT_COLOR : (System.Windows.Media.Color)ColorConverter.ConvertFromString(ForegroundLiveView_asString); }
        }

        /// <summary>
        /// Id of the selected camera. Load parses it as a long and leaves it null when the text is
        /// not a whole number.
        /// </summary>
        public static class SelectedCameraSettings
        {
            static private long? id;

            public static long? Id { get => id; set => id = value; }
        }

        /// <summary>
        /// Main-screen tile and slideshow settings. Three of the flags here are read with the
        /// inverted rule in Load: only the false constant gives false, and any other non-empty text
        /// gives true.
        /// </summary>
        public static class MainScreenSettings
        {
            static private int? slideShowDelay;
            static private int? tileWidth;
            static private int? tileHeight;
            static private bool? tileWidthAutoCalc;
            static private bool? denyStretch;
            static private bool? maintainImageProportions;

            public static int? SlideShowDelay { get => slideShowDelay; set => slideShowDelay = value; }
            public static int? TileWidth { get => tileWidth; set => tileWidth = value; }
            public static int? TileHeight { get => tileHeight; set => tileHeight = value; }
            public static bool? TileWidthAutoCalc { get => tileWidthAutoCalc; set => tileWidthAutoCalc = value; }
            public static bool? DenyStretch { get => denyStretch; set => denyStretch = value; }
            public static bool? MaintainImageProportions { get => maintainImageProportions; set => maintainImageProportions = value; }
        }

        /// <summary>
        /// Feature toggles and limits. When the whole advanced section is missing, Load forces
        /// three of these flags to fixed values and leaves the rest null.
        /// </summary>
        public static class AdvancedSettings
        {
            static private bool? videoConversion;
            static private bool? magnifierLiveView;
            static private bool? magnifierArchive;
            static private bool? magnifierOneToMany;
            /// <summary>
            /// Declared as double, but Load fills it only through int.TryParse. A stored "1.5" is
            /// rejected and leaves the value null, while "90" becomes 90.0.
            /// </summary>
            static private double? videoDurationMinutes;
            static private double? forcedRestartIntervalMinutes;
            static private string uiLanguage;
            static private bool? systemTrayOnClose;

            public static bool? VideoConversion { get => videoConversion; set => videoConversion = value; }
            public static bool? MagnifierLiveView { get => magnifierLiveView; set => magnifierLiveView = value; }
            public static bool? MagnifierArchive { get => magnifierArchive; set => magnifierArchive = value; }
            public static bool? MagnifierOneToMany { get => magnifierOneToMany; set => magnifierOneToMany = value; }
            public static double? VideoDurationMinutes { get => videoDurationMinutes; set => videoDurationMinutes = value; }
            /// <summary>
            /// Non-nullable view over a nullable field. Unset, it reads as 240, so Save writes 240
            /// even when the file never had the attribute. A file value such as "2.5" fails the int
            /// parse in Load and also falls back to 240.
            /// </summary>
            public static double ForcedRestartIntervalMinutes { get => forcedRestartIntervalMinutes ?? 240; set => forcedRestartIntervalMinutes = value; }
            public static string UILanguage { get => uiLanguage; set => uiLanguage = value; }
            public static bool? SystemTrayOnClose { get => systemTrayOnClose; set => systemTrayOnClose = value; }
        }

        /// <summary>
        /// Remote access switches and the access token. Load forces all three to false or empty
        /// whenever their attribute or the whole section is missing, so unlike the other groups
        /// they are not left null after a successful load.
        /// </summary>
        public static class RemoteAccessSettings
        {
            static private bool? isRemoteAccessAllowed;
            static private bool? isAuthRequired;
            static private string authToken;

            public static bool? IsRemoteAccessAllowed { get => isRemoteAccessAllowed; set => isRemoteAccessAllowed = value; }
            public static bool? IsAuthRequired { get => isAuthRequired; set => isAuthRequired = value; }
            /// <summary>
            /// Holds the token in the form Decrypt returned during Load; Save hands it to an
            /// extension call with DataProtectionScope.CurrentUser before writing it.
            /// </summary>
            public static string AuthToken { get => authToken; set => authToken = value; }
        }

        /// <summary>
        /// Reads the settings file into the nested classes and returns the value that becomes
        /// SectionExists. The read happens in a fixed pattern: find a section element, then for
        /// each attribute check that it is present and non-empty before converting. Any exception,
        /// from I/O, XML parsing or Decrypt, is logged and turns the result into false. Settings
        /// assigned before the failure keep their values.
        /// </summary>
        static private bool Load()
        {
            try
            { 
                // With no file there is nothing to read, and the method falls through to return
                // false, which later makes Save create the file from scratch.
                if (new FileInfo(Const.SettingsFilePath).Exists)
                {
                    XDocument document = null;

                    // The document is parsed completely inside the using block, so the file handle
                    // is released before any section is processed.
                    using (StreamReader reader = new StreamReader(Const.SettingsFilePath))
                    {
                        document = XDocument.Load(reader);
                    }

                    // Only a root with the expected name counts. A file whose root has another
                    // name gives false, and Save then replaces that root with a fresh tree.
                    XElement AppSettings = document.Element(Const.XML_KEY_ROOT);

                    if (AppSettings != null)
                    {
                        XElement appBehaviour = null;

                        if ((appBehaviour = AppSettings.Element(Const.XML_KEY_APPLICATION_SETTINGS)) != null)
                        {
                            XAttribute autorun = appBehaviour.Attribute(Const.XML_KEY_APPLICATION_SETTINGS_AUTORUN);
                            // Rule for most flags: the lower-cased text must equal XML_VALUE_TRUE
                            // to give true, and any other non-empty text gives false. An empty
                            // attribute is skipped and leaves the flag null.
                            if (autorun != null && !string.IsNullOrEmpty(autorun.Value)) ApplicationSettings.AutoRun = autorun.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute multipleInstancesAllowed = appBehaviour.Attribute(Const.XML_KEY_APPLICATION_SETTINGS_MULTIPLE_INSTANCES);
                            if (multipleInstancesAllowed != null && !string.IsNullOrEmpty(multipleInstancesAllowed.Value)) ApplicationSettings.MultipleInstances = multipleInstancesAllowed.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            
                            XAttribute startInTray = appBehaviour.Attribute(Const.XML_KEY_APPLICATION_SETTINGS_START_IN_TRAY);
                            if (startInTray != null && !string.IsNullOrEmpty(startInTray.Value)) ApplicationSettings.StartInTray = startInTray.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                        }

                        XElement windowSettings = null;

                        if ((windowSettings = AppSettings.Element(Const.XML_KEY_WINDOW_SETTINGS)) != null)
                        {
                            XAttribute fullScreen = windowSettings.Attribute(Const.XML_KEY_WINDOW_SETTINGS_FULL_SCREEN);
                            if (fullScreen != null && !string.IsNullOrEmpty(fullScreen.Value)) WindowSettings.FullScreen = fullScreen.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute topMost = windowSettings.Attribute(Const.XML_KEY_WINDOW_SETTINGS_TOPMOST);
                            if (topMost != null && !string.IsNullOrEmpty(topMost.Value)) WindowSettings.Topmost = topMost.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                        }

                        XElement thumbsSettings = null;

                        if ((thumbsSettings = AppSettings.Element(Const.XML_KEY_THUMBS_SETTINGS)) != null)
                        {
                            XAttribute fontName = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME);
                            if (fontName != null && !string.IsNullOrEmpty(fontName.Value)) ThumbsSettings.FontName = fontName.Value;

                            XAttribute fontSize = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE);
                            // A font size that is not a whole number, such as "12.5", fails
                            // TryParse and leaves FontSize null, not zero.
                            if (fontSize != null && !string.IsNullOrEmpty(fontSize.Value) && int.TryParse(fontSize.Value, out int size)) ThumbsSettings.FontSize = size;

                            XAttribute viewMode = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_VIEW_MODE);
                            // The raw text is stored unvalidated; ThumbsSettings.ViewMode
                            // interprets it at read time and falls back to the default mode for
                            // unknown text.
                            if (viewMode != null && !string.IsNullOrEmpty(viewMode.Value)) ThumbsSettings.ViewMode_asString = viewMode.Value;

                            XAttribute bold = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD);
                            if (bold != null && !string.IsNullOrEmpty(bold.Value)) ThumbsSettings.Bold = bold.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            
                            XAttribute italic = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC);
                            if (italic != null && !string.IsNullOrEmpty(italic.Value)) ThumbsSettings.Italic = italic.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute fontColor = thumbsSettings.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR);
                            // The colour text is not checked here. An unreadable value is stored
                            // as is and only fails later, when ForegroundThumb is read.
                            if (fontColor != null && !string.IsNullOrEmpty(fontColor.Value)) ThumbsSettings.ForegroundThumb_asString = fontColor.Value;
                        }

                        XElement liveViewSetting = null;

                        if ((liveViewSetting = AppSettings.Element(Const.XML_KEY_LIVE_VIEW_SETTINGS)) != null)
                        {
                            // The live-view section is read with the thumbnail attribute key
                            // constants. Save writes it with the same constants, so renaming one
                            // key affects both sections in Load and Save together.
                            XAttribute fontName = liveViewSetting.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME);
                            if (fontName != null && !string.IsNullOrEmpty(fontName.Value)) LiveViewSettings.FontName = fontName.Value;

                            XAttribute fontSize = liveViewSetting.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE);
                            if (fontSize != null && !string.IsNullOrEmpty(fontSize.Value) && int.TryParse(fontSize.Value, out int size)) LiveViewSettings.FontSize = size;

                            XAttribute bold = liveViewSetting.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD);
                            if (bold != null && !string.IsNullOrEmpty(bold.Value)) LiveViewSettings.Bold = bold.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            
                            XAttribute italic = liveViewSetting.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC);
                            if (italic != null && !string.IsNullOrEmpty(italic.Value)) LiveViewSettings.Italic = italic.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            
                            XAttribute fontColor = liveViewSetting.Attribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR);
                            if (fontColor != null && !string.IsNullOrEmpty(fontColor.Value)) LiveViewSettings.ForegroundLiveView_asString = fontColor.Value;
                        }

                        XElement selectedCameraSettings = null;

                        if ((selectedCameraSettings = AppSettings.Element(Const.XML_KEY_SELECTED_CAMERA_SETTINGS)) != null)
                        {
                            XAttribute id = selectedCameraSettings.Attribute(Const.XML_KEY_SELECTED_CAMERA_SETTINGS_ID);
                            // Whole-number text is required; an id outside the long range also
                            // fails TryParse and leaves Id unchanged.
                            if (id != null && !string.IsNullOrEmpty(id.Value) && long.TryParse(id.Value, out long value)) SelectedCameraSettings.Id = value;
                        }

                        XElement mainScreenSettings = null;

                        if ((mainScreenSettings = AppSettings.Element(Const.XML_KEY_MAIN_SCREEN_SETTINGS)) != null)
                        {
                            XAttribute slideShowDelay = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_SLIDE_SHOW_DELAY_SECONDS);
                            if (slideShowDelay != null && !string.IsNullOrEmpty(slideShowDelay.Value) && int.TryParse(slideShowDelay.Value, out int delay)) MainScreenSettings.SlideShowDelay = delay;

                            XAttribute tileWidth = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH);
                            if (tileWidth != null && !string.IsNullOrEmpty(tileWidth.Value) && int.TryParse(tileWidth.Value, out int width)) MainScreenSettings.TileWidth = width;

                            XAttribute tileHeight = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_HEIGHT);
                            if (tileHeight != null && !string.IsNullOrEmpty(tileHeight.Value) && int.TryParse(tileHeight.Value, out int height)) MainScreenSettings.TileHeight = height;

                            XAttribute tileWidthAutoCalc = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH_AUTO_CALC);
                            // Inverted rule: only text equal to XML_VALUE_FALSE gives false. Any
                            // other non-empty text, including a misspelled value, gives true. The
                            // same rule applies to DenyStretch, MaintainImageProportions and
                            // MagnifierArchive.
                            if (tileWidthAutoCalc != null && !string.IsNullOrEmpty(tileWidthAutoCalc.Value)) MainScreenSettings.TileWidthAutoCalc = tileWidthAutoCalc.Value.ToLower().Equals(Const.XML_VALUE_FALSE) ? false : true;

                            XAttribute denyStretch = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_DENY_STRETCH);
                            if (denyStretch != null && !string.IsNullOrEmpty(denyStretch.Value)) MainScreenSettings.DenyStretch = denyStretch.Value.ToLower().Equals(Const.XML_VALUE_FALSE) ? false : true;

                            XAttribute maintainImageProportions = mainScreenSettings.Attribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_MAINTAIN_IMAGE_PROPORTIONS);
                            if (maintainImageProportions != null && !string.IsNullOrEmpty(maintainImageProportions.Value)) MainScreenSettings.MaintainImageProportions = maintainImageProportions.Value.ToLower().Equals(Const.XML_VALUE_FALSE) ? false : true;
                        }

                        XElement advancedSettings = null;

                        if ((advancedSettings = AppSettings.Element(Const.XML_KEY_ADVANCED_SETTINGS)) != null)
                        {
                            XAttribute videoConversion = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_CONVERSION);
                            if (videoConversion != null && !string.IsNullOrEmpty(videoConversion.Value)) AdvancedSettings.VideoConversion = videoConversion.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute magnifierLiveView = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_LIVEVIEW);
                            if (magnifierLiveView != null && !string.IsNullOrEmpty(magnifierLiveView.Value)) AdvancedSettings.MagnifierLiveView = magnifierLiveView.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute magnifierArchive = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ARCHIVE);
                            // MagnifierArchive defaults to true: a missing or empty attribute sets
                            // true instead of leaving null. This matches the forced default used
                            // when the advanced section is absent.
                            if (magnifierArchive != null && !string.IsNullOrEmpty(magnifierArchive.Value)) AdvancedSettings.MagnifierArchive = magnifierArchive.Value.ToLower().Equals(Const.XML_VALUE_FALSE) ? false : true;
                            else AdvancedSettings.MagnifierArchive = true;

                            XAttribute magnifierOneToMany = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ONE_TO_MANY);
                            if (magnifierOneToMany != null && !string.IsNullOrEmpty(magnifierOneToMany.Value)) AdvancedSettings.MagnifierOneToMany = magnifierOneToMany.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute uiLanguage = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_UI_LANGUAGE_TEXT);
                            if (uiLanguage != null && !string.IsNullOrEmpty(uiLanguage.Value)) AdvancedSettings.UILanguage = uiLanguage.Value;

                            XAttribute systemTrayOnClose = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_SYSTEM_TRAY_ON_CLOSE);
                            if (systemTrayOnClose != null && !string.IsNullOrEmpty(systemTrayOnClose.Value)) AdvancedSettings.SystemTrayOnClose = systemTrayOnClose.Value.ToLower().Equals(Const.XML_VALUE_TRUE);

                            XAttribute videoDuration = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_DURATION_MINUTES);
                            // Parsed as int and widened into the double property, so only whole
                            // minutes survive a round trip through the file.
                            if (videoDuration != null && !string.IsNullOrEmpty(videoDuration.Value) && int.TryParse(videoDuration.Value, out int duration)) AdvancedSettings.VideoDurationMinutes = duration;

                            XAttribute forcedRestartInterval = advancedSettings.Attribute(Const.XML_KEY_ADVANCED_SETTINGS_FORCED_RESTART_INTERVAL_MINUTES);
                            // Assigning through the setter stores the parsed value; when parsing
                            // fails the field stays null and the getter keeps returning 240.
                            if (forcedRestartInterval != null && !string.IsNullOrEmpty(forcedRestartInterval.Value) && int.TryParse(forcedRestartInterval.Value, out int interval)) AdvancedSettings.ForcedRestartIntervalMinutes = interval;
                        }
                        else
                        {
                            // Missing advanced section: three toggles get fixed values, while
                            // MagnifierOneToMany, UILanguage, SystemTrayOnClose and
                            // VideoDurationMinutes stay null.
                            ApplicationProperties.AdvancedSettings.VideoConversion = false;
                            ApplicationProperties.AdvancedSettings.MagnifierLiveView = false;
                            ApplicationProperties.AdvancedSettings.MagnifierArchive = true;
                        }

                        XElement remoteAccessSettings = null;

                        if ((remoteAccessSettings = AppSettings.Element(Const.XML_KEY_REMOTE_ACCESS_SETTINGS)) != null)
                        {
                            XAttribute isRemoteAccessAllowed = remoteAccessSettings.Attribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_ALLOW);
                            // Missing or empty text forces false. Remote access therefore ends up
                            // disabled unless the file enables it explicitly.
                            if (isRemoteAccessAllowed != null && !string.IsNullOrEmpty(isRemoteAccessAllowed.Value)) RemoteAccessSettings.IsRemoteAccessAllowed = isRemoteAccessAllowed.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            else RemoteAccessSettings.IsRemoteAccessAllowed = false;

                            XAttribute isAuthRequired = remoteAccessSettings.Attribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_REQUIRED);
                            if (isAuthRequired != null && !string.IsNullOrEmpty(isAuthRequired.Value)) RemoteAccessSettings.IsAuthRequired = isAuthRequired.Value.ToLower().Equals(Const.XML_VALUE_TRUE);
                            else RemoteAccessSettings.IsAuthRequired = false;

                            XAttribute authToken = remoteAccessSettings.Attribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_TOKEN);
                            // Stored token text goes through Decrypt with the current-user scope.
                            // That is the same scope Save passes when writing, so a file written
                            // under another Windows account is unlikely to decode. If Decrypt
                            // throws, the catch below logs the error and Load returns false.
                            if (authToken != null && !string.IsNullOrEmpty(authToken.Value)) RemoteAccessSettings.AuthToken = Decrypt(authToken.Value, DataProtectionScope.CurrentUser);
                            else RemoteAccessSettings.AuthToken = string.Empty;
                        }
                        else
                        {
                            // No remote section at all: access and authentication are turned off
                            // and the token is cleared, the same as when each attribute is
                            // missing.
                            ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed = false;
                            ApplicationProperties.RemoteAccessSettings.IsAuthRequired = false;
                            ApplicationProperties.RemoteAccessSettings.AuthToken = string.Empty;
                        }

                        // Reached only after the root element was found and every section was
                        // handled without an exception.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so type initialization does not fail on a
                // bad settings file; SectionExists simply becomes false.
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Writes the current settings to Const.SettingsFilePath. Exceptions from loading or saving
        /// the file are not caught here and reach the caller. Null settings are still written as
        /// attributes, in whatever text NullToString produces for them.
        /// </summary>
        static public void Save()
        {
            XDocument xmlConfigurationFile = null;

            // False means no usable root was read at startup, so a complete settings tree is built
            // instead of patching individual attributes.
            if (!SectionExists)
            {
                // Full tree holding every section, with all attributes present. The remote access
                // section comes before the advanced section here. Load looks sections up by name,
                // so this order does not affect reading. The auth-required attribute is written as
                // true only when IsAuthRequired is true and a token exists. For example,
                // IsAuthRequired true with an empty token writes false, so the next Load reports
                // no authentication.
                XElement people = new XElement(Const.XML_KEY_ROOT,
                             new XElement(Const.XML_KEY_APPLICATION_SETTINGS,
                                    new XAttribute(Const.XML_KEY_APPLICATION_SETTINGS_AUTORUN, ApplicationSettings.AutoRun.NullToString()),
                                    new XAttribute(Const.XML_KEY_APPLICATION_SETTINGS_MULTIPLE_INSTANCES, ApplicationSettings.MultipleInstances.NullToString()),
                                    new XAttribute(Const.XML_KEY_APPLICATION_SETTINGS_START_IN_TRAY, ApplicationSettings.StartInTray.NullToString())),
                             new XElement(Const.XML_KEY_WINDOW_SETTINGS,
                                    new XAttribute(Const.XML_KEY_WINDOW_SETTINGS_FULL_SCREEN, WindowSettings.FullScreen.NullToString()),
                                    new XAttribute(Const.XML_KEY_WINDOW_SETTINGS_TOPMOST, WindowSettings.Topmost.NullToString())),
                             new XElement(Const.XML_KEY_THUMBS_SETTINGS,
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME, ThumbsSettings.FontName.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE, ThumbsSettings.FontSize.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_VIEW_MODE, ThumbsSettings.ViewMode_asString.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD, ThumbsSettings.Bold.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC, ThumbsSettings.Italic.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR, ThumbsSettings.ForegroundThumb_asString.NullToString())),
                            new XElement(Const.XML_KEY_LIVE_VIEW_SETTINGS,
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME, LiveViewSettings.FontName.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE, LiveViewSettings.FontSize.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD, LiveViewSettings.Bold.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC, LiveViewSettings.Italic.NullToString()),
                                    new XAttribute(Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR, LiveViewSettings.ForegroundLiveView_asString.NullToString())),
                            new XElement(Const.XML_KEY_SELECTED_CAMERA_SETTINGS, new XAttribute(Const.XML_KEY_SELECTED_CAMERA_SETTINGS_ID, SelectedCameraSettings.Id.NullToString())),
                             new XElement(Const.XML_KEY_MAIN_SCREEN_SETTINGS,
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_SLIDE_SHOW_DELAY_SECONDS, MainScreenSettings.SlideShowDelay.NullToString()),
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH, MainScreenSettings.TileWidth.NullToString()),
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_HEIGHT, MainScreenSettings.TileHeight.NullToString()),
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH_AUTO_CALC, MainScreenSettings.TileWidthAutoCalc.NullToString()),
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_DENY_STRETCH, MainScreenSettings.DenyStretch.NullToString()),
                                    new XAttribute(Const.XML_KEY_MAIN_SCREEN_SETTINGS_MAINTAIN_IMAGE_PROPORTIONS, MainScreenSettings.MaintainImageProportions.NullToString())),
                            new XElement(Const.XML_KEY_REMOTE_ACCESS_SETTINGS,
                                    new XAttribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_ALLOW, RemoteAccessSettings.IsRemoteAccessAllowed.NullToString()),
                                    new XAttribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_REQUIRED, (RemoteAccessSettings.IsAuthRequired == true && !string.IsNullOrEmpty(RemoteAccessSettings.AuthToken)).NullToString()),
                                    new XAttribute(Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_TOKEN, RemoteAccessSettings.AuthToken.Obfuscate(DataProtectionScope.CurrentUser).NullToString())),
                             new XElement(Const.XML_KEY_ADVANCED_SETTINGS,
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_CONVERSION, AdvancedSettings.VideoConversion.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_LIVEVIEW, AdvancedSettings.MagnifierLiveView.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ARCHIVE, AdvancedSettings.MagnifierArchive.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ONE_TO_MANY, AdvancedSettings.MagnifierOneToMany.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_UI_LANGUAGE_TEXT, AdvancedSettings.UILanguage.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_SYSTEM_TRAY_ON_CLOSE, AdvancedSettings.SystemTrayOnClose.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_DURATION_MINUTES, AdvancedSettings.VideoDurationMinutes.NullToString()),
                                    new XAttribute(Const.XML_KEY_ADVANCED_SETTINGS_FORCED_RESTART_INTERVAL_MINUTES, AdvancedSettings.ForcedRestartIntervalMinutes.NullToString())));

                // The directory is checked only on the branch that creates a new file, since an
                // existing file implies its folder already exists.
                DirectoryInfo di = new DirectoryInfo(Const.ApplicationPath);
                if (!new FileInfo(Const.SettingsFilePath).Exists)
                {
                    // Creates the folder so that the final Save call can create the file inside
                    // it.
                    if(!di.Exists) di.Create();
 
                    // A new document gets the declaration and generated-by comment, both built
                    // from constants, followed by the settings root.
                    xmlConfigurationFile = new XDocument(new XDeclaration(Const.XML_KEY_1_0, Const.XML_KEY_UTF_8, Const.XML_VALUE_YES), new XComment(Const.XML_COMMENT_GENERATED_BY_VELVEREN), people);
                }
                else
                {
                    // The file exists but Load returned false, so the parsed document is kept and
                    // the new settings tree takes the place of its root.
                    xmlConfigurationFile = XDocument.Load(Const.SettingsFilePath);
                    // An XDocument may hold only one root element, so the old root must be removed
                    // before the new tree is added. Adding a second root would throw.
                    xmlConfigurationFile.Root?.Remove();
                    // Only the root is replaced; a declaration, comments or processing
                    // instructions already in the document are kept.
                    xmlConfigurationFile.Add(people);
                }
            }
            else
            {
                // Update path: the file is parsed again from disk instead of reusing the document
                // read by Load. Any edits made to the file since startup are therefore the base
                // that these changes go onto.
                xmlConfigurationFile = XDocument.Load(Const.SettingsFilePath);

                // Root looked up by the same name Load required; every Add call below starts from
                // it.
                XElement root = xmlConfigurationFile.Element(Const.XML_KEY_ROOT);

                // Each call writes one attribute into its section, creating the section or
                // attribute when missing. Attributes and sections not listed here are left
                // untouched in the file.
                Add(root, Const.XML_KEY_APPLICATION_SETTINGS, Const.XML_KEY_APPLICATION_SETTINGS_AUTORUN, ApplicationSettings.AutoRun);
                Add(root, Const.XML_KEY_APPLICATION_SETTINGS, Const.XML_KEY_APPLICATION_SETTINGS_MULTIPLE_INSTANCES, ApplicationSettings.MultipleInstances);
                Add(root, Const.XML_KEY_APPLICATION_SETTINGS, Const.XML_KEY_APPLICATION_SETTINGS_START_IN_TRAY, ApplicationSettings.StartInTray);
                Add(root, Const.XML_KEY_WINDOW_SETTINGS, Const.XML_KEY_WINDOW_SETTINGS_FULL_SCREEN, WindowSettings.FullScreen);
                Add(root, Const.XML_KEY_WINDOW_SETTINGS, Const.XML_KEY_WINDOW_SETTINGS_TOPMOST, WindowSettings.Topmost);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME, ThumbsSettings.FontName);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE, ThumbsSettings.FontSize);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_VIEW_MODE, ThumbsSettings.ViewMode_asString);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD, ThumbsSettings.Bold);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC, ThumbsSettings.Italic);
                Add(root, Const.XML_KEY_THUMBS_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR, ThumbsSettings.ForegroundThumb_asString);
                Add(root, Const.XML_KEY_LIVE_VIEW_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_NAME, LiveViewSettings.FontName);
                Add(root, Const.XML_KEY_LIVE_VIEW_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_SIZE, LiveViewSettings.FontSize);
                Add(root, Const.XML_KEY_LIVE_VIEW_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_BOLD, LiveViewSettings.Bold);
                Add(root, Const.XML_KEY_LIVE_VIEW_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_ITALIC, LiveViewSettings.Italic);
                Add(root, Const.XML_KEY_LIVE_VIEW_SETTINGS, Const.XML_KEY_THUMBS_SETTINGS_FONT_COLOR, LiveViewSettings.ForegroundLiveView_asString);
                Add(root, Const.XML_KEY_SELECTED_CAMERA_SETTINGS, Const.XML_KEY_SELECTED_CAMERA_SETTINGS_ID, SelectedCameraSettings.Id);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_SLIDE_SHOW_DELAY_SECONDS, MainScreenSettings.SlideShowDelay);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH, MainScreenSettings.TileWidth);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_HEIGHT, MainScreenSettings.TileHeight);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_TILE_WIDTH_AUTO_CALC, MainScreenSettings.TileWidthAutoCalc);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_DENY_STRETCH, MainScreenSettings.DenyStretch);
                Add(root, Const.XML_KEY_MAIN_SCREEN_SETTINGS, Const.XML_KEY_MAIN_SCREEN_SETTINGS_MAINTAIN_IMAGE_PROPORTIONS, MainScreenSettings.MaintainImageProportions);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_CONVERSION, AdvancedSettings.VideoConversion);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_LIVEVIEW, AdvancedSettings.MagnifierLiveView);
                // MagnifierArchive is normally non-null after Load, because Load forces it to true
                // when it is missing.
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ARCHIVE, AdvancedSettings.MagnifierArchive);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_MAGNIFIER_ONE_TO_MANY, AdvancedSettings.MagnifierOneToMany);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_UI_LANGUAGE_TEXT, AdvancedSettings.UILanguage);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_SYSTEM_TRAY_ON_CLOSE, AdvancedSettings.SystemTrayOnClose);
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_VIDEO_DURATION_MINUTES, AdvancedSettings.VideoDurationMinutes);
                // Passes the 240-minute fallback when the interval was never set, so after the
                // first save the file always carries an explicit value.
                Add(root, Const.XML_KEY_ADVANCED_SETTINGS, Const.XML_KEY_ADVANCED_SETTINGS_FORCED_RESTART_INTERVAL_MINUTES, AdvancedSettings.ForcedRestartIntervalMinutes);
                Add(root, Const.XML_KEY_REMOTE_ACCESS_SETTINGS, Const.XML_KEY_REMOTE_ACCESS_SETTINGS_ALLOW, RemoteAccessSettings.IsRemoteAccessAllowed);
                // Same rule as in the full tree: authentication is recorded as required only when
                // the flag is true and a token is present.
                Add(root, Const.XML_KEY_REMOTE_ACCESS_SETTINGS, Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_REQUIRED, (RemoteAccessSettings.IsAuthRequired == true && !string.IsNullOrEmpty(RemoteAccessSettings.AuthToken)));
                // The token is passed through the same current-user-scoped extension call as in
                // the full tree before being stored; Load reverses it with Decrypt.
                Add(root, Const.XML_KEY_REMOTE_ACCESS_SETTINGS, Const.XML_KEY_REMOTE_ACCESS_SETTINGS_AUTH_TOKEN, RemoteAccessSettings.AuthToken.Obfuscate(DataProtectionScope.CurrentUser));
            }

            // Both branches end here, so the file is written in one step after the in-memory
            // document is complete.
            xmlConfigurationFile.Save(Const.SettingsFilePath);
        }

        /// <summary>
        /// Sets one attribute inside a named child section of the given element and creates
        /// whatever is missing. If several children share the section name, only the first is used.
        /// The value is boxed as object and converted to text with NullToString.
        /// </summary>
        private static void Add(XElement signal, string sectionKey, string attributeKey, object value)
        {
            // Existing section: update the attribute when present, otherwise append it, so other
            // attributes already in that section stay as they are.
            if (signal.Element(sectionKey) != null)
            {
                // Overwrites the attribute text in place, keeping its position among the section's
                // attributes.
                if (signal.Element(sectionKey).Attribute(attributeKey) != null) signal.Element(sectionKey).Attribute(attributeKey).Value = value.NullToString();
                else signal.Element(sectionKey).Add(new XAttribute(attributeKey, value.NullToString()));
            }
            else
            {
                // Missing section: a new element holding just this attribute is appended to the
                // root. Later calls for the same section find it and add to it.
                signal.Add(new XElement(sectionKey, new XAttribute(attributeKey, value.NullToString())));
            }
        }
        #endregion
    }
}
