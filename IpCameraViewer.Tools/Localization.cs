/*
 * String constants shared by the camera configuration code: the element and attribute names of the
 * cameras XML file, its XML declaration values, the separators and group names used to split
 * camera addresses, a date format, and message texts. Errors and StringEntries add the pieces of a
 * time range error message and a time range format. Every member is a compile-time constant, so
 * referencing assemblies copy the value in and need a rebuild when it changes.
 */
namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Names of the camera configuration file (XML elements and attributes), the regular
    /// expression groups and formats that CameraProperties uses, and its exception texts.
    /// </summary>
    public static class Localization
    {
        public const string CLOUD_STREMA_TO = "/";
        /// <summary>
        /// Custom .NET date format: four-digit year, month and day joined by hyphens, then 24-hour
        /// hours, minutes and seconds joined by colons. Text in this form sorts in time order, and
        /// parsing needs the same pattern.
        /// </summary>
        public const string DATETIME_ANSI_FORMAT = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Ends with a space so that the camera id can be appended straight after it.
        /// </summary>
        public const string ExceptionCameraNotFoundInConfig = "Camera is not found in the configuration file, id ";
        public const string ExceptionErrorOpeningConfigFile = "Error opening the configuration file.";
        public const string ExceptionInvalidConfigFile = "The configuration file is invalid.";
        /// <summary>
        /// Despite the prefix, this is a file-name wildcard rather than a regular expression; as a
        /// directory search pattern it matches every file.
        /// </summary>
        public const string REGEX_FilterAllFilesInDirectory = "*.*";
        /// <summary>
        /// The four group names equal the named groups begin, end, login and password in
        /// Const.UrlWithAuthRegex; both must change together, or a lookup by name finds only an
        /// unsuccessful group.
        /// </summary>
        public const string REGEX_GroupContainsTheBeginOfAddress = "begin";
        public const string REGEX_GroupContainsTheEndOfAddress = "end";
        public const string REGEX_GroupContainsTheLoginFromCredentials = "login";
        public const string REGEX_GroupContainsThePasswordFromCredentials = "password";
        public const string REGEX_UrlAnyAuthServer = "@";
        public const string REGEX_UrlBegin = "://";
        public const string REGION_OF_INTEREST_DELIMITER = "|";
        public const string TaskExceptionHeader = "Task exception: ";
        public const string XML_ATTRIBUTE_DECLARATION = "1.0";
        public const string XML_ATTRIBUTE_ENCODING = "utf-8";
        public const string XML_ATTRIBUTE_STANDALONE = "yes";
        /// <summary>
        /// Attribute names as spelled in the file: changing one of these values leaves attributes
        /// already written under the old name unmatched.
        /// </summary>
        public const string XML_ParameterArchiveLogin = "ArchiveLogin";
        public const string XML_ParameterArchivePassword = "ArchivePassword";
        public const string XML_ParameterArchivePath = "ArchivePath";
        public const string XML_ParameterArchiveSize = "ArchiveSize";
        public const string XML_ParameterAudioTracksCounter = "AudioTracksCounter";
        public const string XML_ParameterAuthLogin = "AuthLogin";
        public const string XML_ParameterAuthPassword = "AuthPassword";
        public const string XML_ParameterAuthorizationScheme = "AuthorizationScheme";
        public const string XML_ParameterAuxValue = "AuxValue";
        public const string XML_ParameterCameraName = "Name";
        public const string XML_ParameterCameraType = "Type";
        public const string XML_ParameterCloudKey = "CloudKey";
        public const string XML_ParameterCloudPageUrl = "CloudPageUrl";
        public const string XML_ParameterCloudType = "CloudType";
        public const string XML_ParameterCloudUrl = "CloudUrl";
        public const string XML_ParameterDataOfCreation = "DateTime";
        public const string XML_ParameterElementCamera = "Camera";
        public const string XML_ParameterElementId = "Id";
        public const string XML_ParameterIsBeepOnMotion = "IsBeepOnMotion";
        public const string XML_ParameterIsBlinkingOnMotion = "IsBlinkingOnMotion";
        public const string XML_ParameterIsEnabled = "IsEnabled";
        public const string XML_ParameterIsFavorite = "Favorite";
        public const string XML_ParameterIsFisheye = "IsFisheye";
        public const string XML_ParameterIsNotifyRemotlyOnMotion = "IsNotifyRemotlyOnMotion";
        public const string XML_ParameterIsRecordingScheduleSet = "IsRecordingScheduleSet";
        public const string XML_ParameterIsReflect = "IsReflect";
        public const string XML_ParameterIsSaveImageOnMotion = "IsSaveImageOnMotion";
        public const string XML_ParameterMetaDataJson = "MetaDataJson";
        public const string XML_ParameterMotionDetectionIn7Jv5 = "MotionDetection";
        public const string XML_ParameterMotionLastingThreshold = "MotionLastingThreshold";
        public const string XML_ParameterOrderNum = "OrderNum";
        public const string XML_ParameterPath = "Path";
        public const string XML_ParameterProfileName = "ProfileName";
        public const string XML_ParameterRecordingBeforeMotionDuration = "RecordingBeforeMotionDuration";
        public const string XML_ParameterRecordingBitRate = "RecordingBitRate";
        public const string XML_ParameterRecordingFrameRate = "RecordingFrameRate";
        public const string XML_ParameterRecordingMode = "RecordingMode";
        public const string XML_ParameterRecordingMotionDuration = "RecordingMotionDuration";
        public const string XML_ParameterRecordingMotionSensitivity = "RecordingMotionSensitivity";
        public const string XML_ParameterRecordingSchedule = "RecordingSchedule";
        public const string XML_ParameterRegionOfInterest = "RegionOfInterest";
        public const string XML_ParameterRemoteInput = "RemoteInput";
        public const string XML_ParameterRemoteOutput = "Output";
        public const string XML_ParameterRemoteOutputs = "RemoteOutputs";
        public const string XML_ParameterRemoteReaction = "Value";
        public const string XML_ParameterRemoteTrigger = "Key";
        public const string XML_ParameterRotateAngle = "RotateAngle";
        public const string XML_ParameterScreenshotsPath = "ScreenshotsPath";
        public const string XML_ParameterSoundSource = "SoundSource";
        public const string XML_ParameterStreamMode = "StreamMode";
        public const string XML_ParameterTransportProtocol = "TransportProtocol";
        /// <summary>
        /// Lower-case texts, as XML Schema booleans are written; bool.ToString() gives "True" and
        /// "False", so it does not produce these values.
        /// </summary>
        public const string XML_ParameterValueFalse = "false";
        public const string XML_ParameterValueTrue = "true";
        public const string XML_ParameterViewingQualityLevel = "ViewingQualityLevel";
        public const string XML_ParameterWebUi = "WebUi";
        public const string XML_ParameterWebUiProbeDate = "WebUiProbeDate";
        public const string XML_ROOT_CAMERAS = "Cameras";
    }
}

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// One message is built from three parts: STR_TimeFromCanNotBeBiggerThanTimeToParam with the
    /// start time, STR_TimeToParamIs, then the end time.
    /// </summary>
    public static class Errors
    {
        public const string STR_TimeFromCanNotBeBiggerThanTimeToParam = "The start time can not be later than the end time: ";
        public const string STR_TimeToParamIs = ", end time: ";
    }

    /// <summary>
    /// Format_K_0_1 with day value 1, start 0 and end 36000000000 (one hour in TimeSpan ticks)
    /// gives "1:0/36000000000"; the colon and slash separate the three fields.
    /// </summary>
    public static class StringEntries
    {
        /// <summary>Day of week, start ticks and end ticks, as TimeRangeInWeekDay parses them back.</summary>
        public const string Format_K_0_1 = "{0}:{1}/{2}";
    }
}
