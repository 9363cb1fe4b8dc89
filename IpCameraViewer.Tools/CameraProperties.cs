/*
 * Loads camera settings from one shared XML config file, caches them, lists them, and writes
 * single cameras back or deletes them. Reads go through ConfigCache, which parses the file again
 * only when its last-write time changes. loadCameraProperties turns one camera element into an
 * instance and fills in defaults for children that are absent or malformed. GetInstance keeps the
 * built instances in a dictionary keyed by id, and GetCamerasFromConfig builds the ordered camera
 * list through it. Every file read or write here happens under ConfigFileLock, and each writer
 * either records the new timestamp or clears the caches so later reads see its changes.
 */
using IPCameraViewer.Tools;
using IpCameraViewer.Pages;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;
using Monitoring;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// One instance per camera element; the persisted properties map onto child elements named by
    /// Localization constants, and Save writes back the same children that loadCameraProperties
    /// reads. IP, Port, PathStatus and RecordBitRate are never written to the file.
    /// </summary>
    public class CameraProperties
    {
        #region config cache
        /// <summary>
        /// Returns the parsed config, reloading it from disk only when nothing is cached or the
        /// file's UTC last-write time differs from the one recorded at the last load or save. If
        /// the file is missing, or loading throws, the error is logged and the previous document,
        /// possibly null, is returned. Callers get the shared cached XDocument itself, so edits
        /// made to it, as SaveWebUi and Save do, are visible to every other reader.
        /// </summary>
        public static XDocument ConfigCache
        {
            get
            {
                // C# locks are reentrant for the same thread, so loadCameraProperties, Save and
                // GetCamerasFromConfig can read this property while they already hold
                // ConfigFileLock.
                lock (ConfigFileLock)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(Const.ConfigFilePath);

                        if (fi.Exists)
                        {
                            // The test is for inequality rather than "newer than", so a file
                            // replaced by an older copy is also reloaded.
                            if (_ConfigCache == null || fi.LastWriteTimeUtc != fi_LastWriteTimeUtc)
                            {
                                using (StreamReader sr = new StreamReader(Const.ConfigFilePath))
                                {
                                    _ConfigCache = XDocument.Load(sr);
                                }

                                // The timestamp is recorded only after a successful parse; if
                                // XDocument.Load throws, both fields keep their old values and the
                                // next read tries again.
                                fi_LastWriteTimeUtc = fi.LastWriteTimeUtc;
                            }
                        }
                    }
                    catch (Exception ex) { Logger.Error(ex); }

                    return _ConfigCache;
                }
            }
        }

        /// <summary>
        /// Backing store for ConfigCache; null means nothing has been loaded yet or ClearCache has
        /// run. IsCacheEmpty reads it without taking the lock.
        /// </summary>
        static private XDocument _ConfigCache = null;
        /// <summary>
        /// Last-write time of the file as of the most recent load or save by this class; it is
        /// reset to MinValue together with the cache.
        /// </summary>
        static private DateTime fi_LastWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Drops the parsed document, the per-id instance dictionary and RemoteConnector's cache,
        /// so the next GetInstance reads the file again and builds fresh objects. Instances already
        /// handed out keep their values; only new lookups see the reload. The dictionary is cleared
        /// after the config lock is released. Any exception is logged, not thrown.
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                lock (ConfigFileLock)
                {
                    _ConfigCache = null;
                    fi_LastWriteTimeUtc = DateTime.MinValue;
                }

                _instances.Clear();

                RemoteConnector.ClearCache();
            }
            catch (Exception ex) { Logger.Error(ex); }
        }

        /// <summary>
        /// True before ConfigCache first loads successfully and right after ClearCache. It reads
        /// the field without locking and does not start a load.
        /// </summary>
        public static bool IsCacheEmpty { get { return _ConfigCache == null; } }

        /// <summary>
        /// Public and readonly; every file access and every change to the two cache fields in this
        /// class happens inside this lock.
        /// </summary>
        public static readonly object ConfigFileLock = new object();

        /// <summary>
        /// With useCache true, returns the cached instance for the id if there is one. Otherwise it
        /// validates the config, builds a new instance from the file and replaces any cached one,
        /// so passing useCache false picks up edits for one camera without calling ClearCache.
        /// Every failure, including an invalid config, an unreadable file or a camera without a
        /// path, is logged and becomes null. A null result is not cached, so a later call tries
        /// again.
        /// </summary>
        public static CameraProperties GetInstance(long cameraId, bool useCache = true)
        {
            try
            {
                if (useCache && _instances.ContainsKey(cameraId))
                {
                    return _instances[cameraId];
                }

                // Validation runs only on a cache miss; a cached instance is still returned after
                // the file has become invalid.
                if (!MediaUtils.ValidateConfig())
                {
                    throw new Exception(Localization.ExceptionInvalidConfigFile);
                }

                CameraProperties cameraProperties = loadCameraProperties(cameraId);

                if (cameraProperties != null)
                {
                    // Removing first and then adding replaces an entry left from an earlier load,
                    // because Dictionary.Add throws on a duplicate key.
                    if (_instances.ContainsKey(cameraId))
                    {
                        _instances.Remove(cameraId);
                    }

                    _instances.Add(cameraId, cameraProperties);
                }

                return cameraProperties;
            }
            catch (Exception ex) { Logger.Error(ex); }

            return null;
        }

        /// <summary>
        /// Instance cache keyed by camera id, filled by GetInstance and emptied by ClearCache; it
        /// is a plain Dictionary with no lock of its own.
        /// </summary>
        private static IDictionary<long, CameraProperties> _instances = new Dictionary<long, CameraProperties>();

        /// <summary>
        /// Maps one camera element to a new instance. Returns null when no element has the id, and
        /// logs and returns null when any step inside the try throws, such as a missing path child
        /// or a schedule piece that TimeRangeInWeekDay rejects. It throws only when neither a
        /// cached document nor the file is available, which GetInstance catches. Several optional
        /// children fail softly: an unparsable number keeps the field's default, and a bad remote
        /// input, remote output or metadata value is logged and skipped without losing the camera.
        /// </summary>
        private static CameraProperties loadCameraProperties(long cameraId)
        {
            CameraProperties result = null;
            // Declared outside the lock so the region of interest can be applied after
            // ConfigFileLock is released.
            string regionOfInterestString = null;

            lock (ConfigFileLock)
            {
                // A cached document is used even if the file has since been deleted; reading
                // ConfigCache here may also reload the file.
                if (ConfigCache != null || new FileInfo(Const.ConfigFilePath).Exists)
                {
                    try
                    {
                        XElement element = MediaUtils.GetElementById(ConfigCache, cameraId);

                        if (element == null)
                        {
                            return null;
                        }

                        // Starting values for fields the code below may leave unset; the archive
                        // size stays unlimited unless a parsable size child exists.
                        CameraProperties cameraProperties = new CameraProperties()
                        {
                            Id = cameraId,
                            PathStatus = Const.PathStatus.PATH_DETERMINATE,
                            ArchiveSize = Const.ARCHIVE_SIZE_UNLIMITED,
                        };

                        if (element.Element(Localization.XML_ParameterCameraName) != null)
                        {
                            cameraProperties.Name = element.Element(Localization.XML_ParameterCameraName).Value;
                        }

                        // An absent order child leaves OrderNum at 0, but a present and unparsable
                        // one becomes 32767, the same fallback GetCamerasFromConfig sorts with.
                        if (element.Element(Localization.XML_ParameterOrderNum) != null)
                        {
                            if (int.TryParse(element.Element(Localization.XML_ParameterOrderNum).Value, out int tempOrderNum))
                            {
                                cameraProperties.OrderNum = tempOrderNum;
                            }
                            else { cameraProperties.OrderNum = 32767; }
                        }

                        if (element.Element(Localization.XML_ParameterCameraType) != null)
                        {
                            cameraProperties.Type = element.Element(Localization.XML_ParameterCameraType).Value;
                        }

                        // Credential children are passed to MediaUtils.Decrypt with CurrentUser
                        // scope. A failure here aborts the whole load, unlike RemoteInput below,
                        // which has its own try.
                        if (element.Element(Localization.XML_ParameterAuthLogin) != null)
                        {
                            cameraProperties.AuthLogin = MediaUtils.Decrypt(element.Element(Localization.XML_ParameterAuthLogin).Value, DataProtectionScope.CurrentUser);
                        }

                        if (element.Element(Localization.XML_ParameterAuthPassword) != null)
                        {
                            cameraProperties.AuthPassword = MediaUtils.Decrypt(element.Element(Localization.XML_ParameterAuthPassword).Value, DataProtectionScope.CurrentUser);
                        }

                        // Path is the one required child; without it the load throws, the catch
                        // below logs it, and the camera comes back as null.
                        if (element.Element(Localization.XML_ParameterPath) != null)
                        {
                            cameraProperties.Path = element.Element(Localization.XML_ParameterPath).Value;
                        }
                        else
                        {
                            throw new Exception(Localization.ExceptionCameraNotFoundInConfig + cameraId.ToString());
                        }

                        // Only text equal to the localized true value, ignoring case, sets
                        // IsFavorite; any other text, or no child, leaves it false.
                        if (element.Element(Localization.XML_ParameterIsFavorite) != null)
                        {
                            cameraProperties.IsFavorite = element.Element(Localization.XML_ParameterIsFavorite).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }

                        // This test is the reverse of the others: only text matching the localized
                        // false value disables the camera. Empty or unexpected text, or no child
                        // at all, leaves it enabled.
                        if (element.Element(Localization.XML_ParameterIsEnabled) != null)
                        {
                            cameraProperties.IsEnabled = !element.Element(Localization.XML_ParameterIsEnabled).Value.Equals(Localization.XML_ParameterValueFalse, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            cameraProperties.IsEnabled = true;
                        }

                        // DateTime.TryParse uses the current culture, as does the
                        // DateTime.ToString that Save writes. A file written under another culture
                        // may therefore fail to parse, which leaves DateOfCreation at its default.
                        if (element.Element(Localization.XML_ParameterDataOfCreation) != null
                            && DateTime.TryParse(element.Element(Localization.XML_ParameterDataOfCreation).Value, out DateTime tempDateOfCreation))
                        {
                            cameraProperties.DateOfCreation = tempDateOfCreation;
                        }

                        // An absent child means VIDEO, but a present one that no case recognizes
                        // falls through to MJPEG, so the two situations give different modes.
                        if (element.Element(Localization.XML_ParameterStreamMode) != null)
                        {
                            switch (element.Element(Localization.XML_ParameterStreamMode).Value)
                            {
                                // The first three cases compare trimmed, upper-cased text, so "
                                // smart_video " selects SMART_VIDEO.
                                case var s when s?.Trim().ToUpper() == Const.StreamMode.VIDEO.ToString().ToUpper():
                                    cameraProperties.StreamMode = Const.StreamMode.VIDEO;
                                    break;
                                case var s when s?.Trim().ToUpper() == Const.StreamMode.SMART_VIDEO.ToString().ToUpper():
                                    cameraProperties.StreamMode = Const.StreamMode.SMART_VIDEO;
                                    break;
                                case var s when s?.Trim().ToUpper() == Const.StreamMode.WEBCAM.ToString().ToUpper():
                                    cameraProperties.StreamMode = Const.StreamMode.WEBCAM;
                                    break;
                                // Any other member name of the enum is accepted here without
                                // regard to case. Enum.TryParse also accepts numeric text, so "2"
                                // maps to the member with value 2, or to an undefined value.
                                case var s when Enum.TryParse(s?.Trim(), true, out Const.StreamMode streamMode):
                                    cameraProperties.StreamMode = streamMode;
                                    break;
                                default:
                                    cameraProperties.StreamMode = Const.StreamMode.MJPEG;
                                    break;
                            }
                        }
                        else
                        {
                            cameraProperties.StreamMode = Const.StreamMode.VIDEO;
                        }

                        // Only TCP and UDP are recognized, by trimmed name in any case; no child,
                        // or any other text, gives AUTO.
                        if (element.Element(Localization.XML_ParameterTransportProtocol) != null)
                        {
                            switch (element.Element(Localization.XML_ParameterTransportProtocol).Value)
                            {
                                case var s when s?.Trim().ToUpper() == Const.TransportProtocol.TCP.ToString().ToUpper():
                                    cameraProperties.TransportProtocol = Const.TransportProtocol.TCP;
                                    break;
                                case var s when s?.Trim().ToUpper() == Const.TransportProtocol.UDP.ToString().ToUpper():
                                    cameraProperties.TransportProtocol = Const.TransportProtocol.UDP;
                                    break;
                                default:
                                    cameraProperties.TransportProtocol = Const.TransportProtocol.AUTO;
                                    break;
                            }
                        }
                        else
                        {
                            cameraProperties.TransportProtocol = Const.TransportProtocol.AUTO;
                        }

                        if (element.Element(Localization.XML_ParameterArchivePath) != null)
                        {
                            cameraProperties.ArchivePath = element.Element(Localization.XML_ParameterArchivePath).Value;
                            // An archive path equal to Const.COMMON_VIDEO_PATH is replaced by
                            // Const.SampleVideoPath on load. Save writes ArchivePath as held, so
                            // after a save the file stores the replacement.
                            if (cameraProperties.ArchivePath == Const.COMMON_VIDEO_PATH)
                            {
                                cameraProperties.ArchivePath = Const.SampleVideoPath;
                            }
                        }

                        if (element.Element(Localization.XML_ParameterScreenshotsPath) != null)
                        {
                            cameraProperties.ScreenshotsPath = element.Element(Localization.XML_ParameterScreenshotsPath).Value;
                        }

                        if (element.Element(Localization.XML_ParameterArchiveLogin) != null)
                        {
                            cameraProperties.ArchiveLogin = MediaUtils.Decrypt(element.Element(Localization.XML_ParameterArchiveLogin).Value, DataProtectionScope.CurrentUser);
                        }

                        if (element.Element(Localization.XML_ParameterArchivePassword) != null)
                        {
                            cameraProperties.ArchivePassword = MediaUtils.Decrypt(element.Element(Localization.XML_ParameterArchivePassword).Value, DataProtectionScope.CurrentUser);
                        }

                        #region Custom parameters

                        if (element.Element(Localization.XML_ParameterProfileName) != null)
                        {
                            cameraProperties.ProfileName = element.Element(Localization.XML_ParameterProfileName).Value;
                        }

                        if (element.Element(Localization.XML_ParameterArchiveSize) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterArchiveSize).Value, out int tempArchiveSize))
                        {
                            cameraProperties.ArchiveSize = tempArchiveSize;
                        }

                        // float.TryParse uses the current culture, so a decimal angle may not
                        // parse where the separator differs, and RotateAngle then stays 0. Save
                        // writes it with the current culture too.
                        if (element.Element(Localization.XML_ParameterRotateAngle) != null
                            && float.TryParse(element.Element(Localization.XML_ParameterRotateAngle).Value, out float tempRotateAngle))
                        {
                            cameraProperties.RotateAngle = tempRotateAngle;
                        }

                        // For the recording and motion numbers, a missing or unparsable value
                        // leaves the private field at -1, and the property getters turn that
                        // sentinel into a default when read.
                        if (element.Element(Localization.XML_ParameterRecordingFrameRate) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterRecordingFrameRate).Value, out int tempRecordingFrameRate))
                        {
                            cameraProperties.RecordingFrameRate = tempRecordingFrameRate;
                        }

                        if (element.Element(Localization.XML_ParameterRecordingBitRate) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterRecordingBitRate).Value, out int tempRecordingBitRate))
                        {
                            cameraProperties.RecordingBitRate = tempRecordingBitRate;
                        }

                        if (element.Element(Localization.XML_ParameterRecordingMotionSensitivity) != null
                            && float.TryParse(element.Element(Localization.XML_ParameterRecordingMotionSensitivity).Value, out float tempRecordingMotionSensitivity))
                        {
                            cameraProperties.RecordingMotionSensitivity = tempRecordingMotionSensitivity;
                        }

                        if (element.Element(Localization.XML_ParameterRecordingMotionDuration) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterRecordingMotionDuration).Value, out int tempRecordingMotionDuration))
                        {
                            cameraProperties.RecordingMotionDuration = tempRecordingMotionDuration;
                        }

                        if (element.Element(Localization.XML_ParameterRecordingBeforeMotionDuration) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterRecordingBeforeMotionDuration).Value, out int tempRecordingBeforeMotionDuration))
                        {
                            cameraProperties.RecordingBeforeMotionDuration = tempRecordingBeforeMotionDuration;
                        }

                        if (element.Element(Localization.XML_ParameterMotionLastingThreshold) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterMotionLastingThreshold).Value, out int tempMotionLastingThreshold))
                        {
                            cameraProperties.MotionLastingThreshold = tempMotionLastingThreshold;
                        }

                        // IsBeepOnMotion is false when absent, while the next three motion flags
                        // are true when absent. When the child is present, each flag is true only
                        // for the localized true text.
                        if (element.Element(Localization.XML_ParameterIsBeepOnMotion) != null)
                        {
                            cameraProperties.IsBeepOnMotion = element.Element(Localization.XML_ParameterIsBeepOnMotion).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }

                        if (element.Element(Localization.XML_ParameterIsBlinkingOnMotion) != null)
                        {
                            cameraProperties.IsBlinkingOnMotion = element.Element(Localization.XML_ParameterIsBlinkingOnMotion).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            cameraProperties.IsBlinkingOnMotion = true;
                        }

                        if (element.Element(Localization.XML_ParameterIsNotifyRemotlyOnMotion) != null)
                        {
                            cameraProperties.IsNotifyRemotlyOnMotion = element.Element(Localization.XML_ParameterIsNotifyRemotlyOnMotion).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            cameraProperties.IsNotifyRemotlyOnMotion = true;
                        }

                        if (element.Element(Localization.XML_ParameterIsSaveImageOnMotion) != null)
                        {
                            cameraProperties.IsSaveImageOnMotion = element.Element(Localization.XML_ParameterIsSaveImageOnMotion).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            cameraProperties.IsSaveImageOnMotion = true;
                        }

                        if (element.Element(Localization.XML_ParameterIsFisheye) != null)
                        {
                            cameraProperties.IsFisheye = element.Element(Localization.XML_ParameterIsFisheye).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            cameraProperties.IsFisheye = false;
                        }

                        // IsReflect depends on RotateAngle, so the angle must be parsed first.
                        // With no reflect child, an angle of exactly 180 turns reflection on and
                        // any other angle leaves it off.
                        if (element.Element(Localization.XML_ParameterIsReflect) != null)
                        {
                            cameraProperties.IsReflect = element.Element(Localization.XML_ParameterIsReflect).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else if (cameraProperties.RotateAngle == 180)
                        {
                            cameraProperties.IsReflect = true;
                        }
                        else
                        {
                            cameraProperties.IsReflect = false;
                        }

                        // The schedule text becomes TimeRangeInWeekDay entries; if the constructor
                        // throws, the whole load fails and the camera is null.
                        if (element.Element(Localization.XML_ParameterRecordingSchedule) != null)
                        {
                            cameraProperties.setRecordingSchedule(element.Element(Localization.XML_ParameterRecordingSchedule).Value);
                        }

                        // A parsable value outside the valid range is stored as it is; the
                        // ViewingQualityLevel getter returns 3 for it when read.
                        if (element.Element(Localization.XML_ParameterViewingQualityLevel) != null)
                        {
                            if (int.TryParse(element.Element(Localization.XML_ParameterViewingQualityLevel).Value, out int tempViewingQualityLevel))
                            {
                                cameraProperties.ViewingQualityLevel = tempViewingQualityLevel;
                            }
                        }

                        // Unlike the other enum switches, this one trims the text but does not
                        // fold case, so "motion_detection" falls to NONE. The MOTION_DETECTION
                        // case also accepts the text in
                        // Localization.XML_ParameterMotionDetectionIn7Jv5.
                        if (element.Element(Localization.XML_ParameterRecordingMode) != null)
                        {
                            switch (element.Element(Localization.XML_ParameterRecordingMode).Value)
                            {
                                case var s when s?.Trim() == Const.RecordingMode.MOTION_DETECTION.ToString() || s?.Trim() == Localization.XML_ParameterMotionDetectionIn7Jv5:
                                    cameraProperties.RecordingMode = Const.RecordingMode.MOTION_DETECTION;
                                    break;
                                case var s when s?.Trim() == Const.RecordingMode.CONTINUE.ToString():
                                    cameraProperties.RecordingMode = Const.RecordingMode.CONTINUE;
                                    break;
                                default:
                                    cameraProperties.RecordingMode = Const.RecordingMode.NONE;
                                    break;
                            }
                        }
                        else
                        {
                            cameraProperties.RecordingMode = Const.RecordingMode.NONE;
                        }

                        if (element.Element(Localization.XML_ParameterAudioTracksCounter) != null
                            && int.TryParse(element.Element(Localization.XML_ParameterAudioTracksCounter).Value, out int tempAudioTracksCounter))
                        {
                            cameraProperties.AudioTracksCounter = tempAudioTracksCounter;
                        }

                        if (element.Element(Localization.XML_ParameterAuxValue) != null)
                        {
                            cameraProperties.AuxValue = element.Element(Localization.XML_ParameterAuxValue).Value;
                        }

                        if (element.Element(Localization.XML_ParameterWebUi) != null)
                        {
                            cameraProperties.WebUi = element.Element(Localization.XML_ParameterWebUi).Value;
                        }

                        if (element.Element(Localization.XML_ParameterWebUiProbeDate) != null
                            && DateTime.TryParse(element.Element(Localization.XML_ParameterWebUiProbeDate).Value, out DateTime toWebUiProbeDate))
                        {
                            cameraProperties.WebUiProbeDate = toWebUiProbeDate;
                        }

                        // Three cloud types are recognized by trimmed name in any case. Anything
                        // else, or no child, gives NONE, which makes StreamToUrl return null.
                        if (element.Element(Localization.XML_ParameterCloudType) != null)
                        {
                            switch (element.Element(Localization.XML_ParameterCloudType).Value)
                            {
                                case var s when s?.Trim().ToUpper() == Const.CloudType.OLYMPUS.ToString().ToUpper():
                                    cameraProperties.CloudType = Const.CloudType.OLYMPUS;
                                    break;
                                case var s when s?.Trim().ToUpper() == Const.CloudType.GARMIN.ToString().ToUpper():
                                    cameraProperties.CloudType = Const.CloudType.GARMIN;
                                    break;
                                case var s when s?.Trim().ToUpper() == Const.CloudType.SECOCAM.ToString().ToUpper():
                                    cameraProperties.CloudType = Const.CloudType.SECOCAM;
                                    break;
                                default:
                                    cameraProperties.CloudType = Const.CloudType.NONE;
                                    break;
                            }
                        }
                        else
                        {
                            cameraProperties.CloudType = Const.CloudType.NONE;
                        }

                        // Cloud URL, key and page URL are read as plain text and are not passed
                        // through Decrypt, unlike the credential fields.
                        if (element.Element(Localization.XML_ParameterCloudUrl) != null)
                        {
                            cameraProperties.CloudUrl = element.Element(Localization.XML_ParameterCloudUrl).Value;
                        }

                        if (element.Element(Localization.XML_ParameterCloudKey) != null)
                        {
                            cameraProperties.CloudKey = element.Element(Localization.XML_ParameterCloudKey).Value;
                        }

                        if (element.Element(Localization.XML_ParameterCloudPageUrl) != null)
                        {
                            cameraProperties.CloudPageUrl = element.Element(Localization.XML_ParameterCloudPageUrl).Value;
                        }

                        // Only HtFulsec is recognized by name; every other value, and a missing
                        // child, fall back to HtBasic.
                        if (element.Element(Localization.XML_ParameterAuthorizationScheme) != null)
                        {
                            switch (element.Element(Localization.XML_ParameterAuthorizationScheme).Value)
                            {
                                case var s when s?.Trim().ToUpper() == Const.AuthorizationScheme.HtFulsec.ToString().ToUpper():
                                    cameraProperties.AuthorizationScheme = Const.AuthorizationScheme.HtFulsec;
                                    break;
                                default:
                                    cameraProperties.AuthorizationScheme = Const.AuthorizationScheme.HtBasic;
                                    break;
                            }
                        }
                        else
                        {
                            cameraProperties.AuthorizationScheme = Const.AuthorizationScheme.HtBasic;
                        }

                        if (element.Element(Localization.XML_ParameterIsRecordingScheduleSet) != null)
                        {
                            cameraProperties.IsRecordingScheduleSet = element.Element(Localization.XML_ParameterIsRecordingScheduleSet).Value.Equals(Localization.XML_ParameterValueTrue, StringComparison.InvariantCultureIgnoreCase);
                        }

                        // The raw text is only captured here. Parsing needs the UI dispatcher and
                        // happens after the lock is released.
                        if (element.Element(Localization.XML_ParameterRegionOfInterest) != null)
                        {
                            regionOfInterestString = element.Element(Localization.XML_ParameterRegionOfInterest).Value;
                        }

                        // Has its own try, so a remote input that fails in Decrypt is logged and
                        // left null without losing the camera.
                        if (element.Element(Localization.XML_ParameterRemoteInput) != null)
                        {
                            try
                            {
                                cameraProperties.RemoteInput = MediaUtils.Decrypt(element.Element(Localization.XML_ParameterRemoteInput).Value, DataProtectionScope.CurrentUser);
                            }
                            catch (Exception ex) { Logger.Error(ex); }
                        }

                        // Each output pair is read in its own try. Entries missing a trigger or
                        // reaction child are skipped, and a pair that fails in Decrypt is logged
                        // and dropped while the rest still load. Pairs are appended in document
                        // order to the list created with the instance.
                        if (element.Element(Localization.XML_ParameterRemoteOutputs) != null)
                        {
                            foreach (XElement remoteOutputElement in element.Element(Localization.XML_ParameterRemoteOutputs).Elements(Localization.XML_ParameterRemoteOutput))
                            {
                                try
                                {
                                    XElement triggerElement = remoteOutputElement.Element(Localization.XML_ParameterRemoteTrigger);
                                    XElement reactionElement = remoteOutputElement.Element(Localization.XML_ParameterRemoteReaction);

                                    if (triggerElement != null && reactionElement != null)
                                    {
                                        cameraProperties.RemoteOutputs.Add(new KeyValuePair<string, string>(
                                            MediaUtils.Decrypt(triggerElement.Value, DataProtectionScope.CurrentUser),
                                            MediaUtils.Decrypt(reactionElement.Value, DataProtectionScope.CurrentUser)));
                                    }
                                }
                                catch (Exception ex) { Logger.Error(ex); }
                            }
                        }

                        if (element.Element(Localization.XML_ParameterSoundSource) != null)
                        {
                            cameraProperties.SoundSource = element.Element(Localization.XML_ParameterSoundSource).Value;
                        }

                        // Malformed JSON is logged, and MetaData stays null.
                        if (element.Element(Localization.XML_ParameterMetaDataJson) != null)
                        {
                            try
                            {
                                cameraProperties.MetaData = JsonConvert.DeserializeObject<StreamMetaInfo>(element.Element(Localization.XML_ParameterMetaDataJson).Value);
                            }
                            catch (Exception ex) { Logger.Error(ex); }
                        }

                        #endregion

                        // Bit-rate estimation scans recording files, so it runs on the thread pool
                        // and the instance is returned before RecordBitRate is set; readers see 0
                        // until it finishes.
                        Task.Run(() =>
                        {
                            try
                            {
                                loadCameraPropertiesBitRate(cameraProperties);
                            }
                            catch (Exception ex) { Logger.Error(Localization.TaskExceptionHeader + ex.StackTrace); }
                        });

                        result = cameraProperties;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
                else
                {
                    throw new Exception(Localization.ExceptionErrorOpeningConfigFile);
                }
            }

            // Calling setRegionOfInterest after leaving the lock means its blocking
            // Dispatcher.Invoke never runs while ConfigFileLock is held. A UI thread waiting on
            // that lock therefore cannot stall it.
            if (result != null && regionOfInterestString != null)
            {
                result.setRegionOfInterest(regionOfInterestString);
            }

            return result;
        }

        /// <summary>
        /// Estimates the camera's recorded bit rate by averaging GetBitRateAsync over up to five
        /// video files found recursively under its recording directory. Files are filtered by
        /// Const.ALLOWED_VIDEO_EXTENSIONS, and the five whose names sort last are taken. Zero or
        /// negative results are ignored, so rates 800, 0 and 1200 give (800 + 1200) / 2 = 1000. If
        /// the directory is missing or no file gives a positive rate, RecordBitRate is left
        /// unchanged.
        /// </summary>
        private static async Task loadCameraPropertiesBitRate(CameraProperties cameraProperties)
        {
            try
            {
                DirectoryInfo recordingDirectoryInfo = await MediaUtils.GetVideoRecordingPathAsync(cameraProperties, null);

                if (recordingDirectoryInfo != null && recordingDirectoryInfo.Exists)
                {
                    int counter = 0;
                    long amount = 0;

                    // All bit-rate tasks are collected first and then awaited together with
                    // Task.WhenAll.
                    List<Task<int>> getBitRateTasks = new List<Task<int>>();

                    foreach (FileInfo fi in recordingDirectoryInfo
                        .EnumerateFiles(Localization.REGEX_FilterAllFilesInDirectory, SearchOption.AllDirectories)
                        .Where(x => Const.ALLOWED_VIDEO_EXTENSIONS.Contains(x.Extension))
                        .OrderByDescending(x => x.Name)
                        .Take(5))
                    {
                        Record record = new Record(new FileInfo(fi.FullName));
                        getBitRateTasks.Add(record.GetBitRateAsync());
                    }

                    foreach (int bitRate in await Task.WhenAll(getBitRateTasks))
                    {
                        if (bitRate > 0)
                        {
                            amount += bitRate;
                            counter++;
                        }
                    }

                    // Float division keeps the fraction, and the counter check prevents division
                    // by zero.
                    if (counter > 0)
                    {
                        cameraProperties.RecordBitRate = (float)amount / counter;
                    }
                }
            }
            catch (Exception ex) { Logger.Error(ex); }
        }

        #endregion

        #region private properties

        /// <summary>
        /// -1 marks "not set". The matching public getters turn values at or below zero into
        /// defaults (only below zero for sensitivity), so callers never see the sentinel.
        /// </summary>
        private int _recordingFrameRate = -1;
        private int _recordingBitRate = -1;
        private float _recordingMotionSensitivity = -1.0f;
        private int _viewingQualityLevel = -1;
        private int _recordingMotionDuration = -1;
        private int _recordingBeforeMotionDuration = -1;
        private int _motionLastingThreshold = -1;

        /// <summary>
        /// Shared with callers through RecordingSchedule. setRecordingSchedule clears and refills
        /// this list in place, so any holder of the same reference sees the change.
        /// </summary>
        private IList<TimeRangeInWeekDay> _recordingSchedule = new List<TimeRangeInWeekDay>();

        /// <summary>
        /// Holds WPF Polygon shapes. setRegionOfInterest and getRegionOfInterest touch them only
        /// through the application dispatcher.
        /// </summary>
        private IList<Polygon> _motionAreasList = new List<Polygon>();
        /// <summary>
        /// Canvas size the polygon coordinates refer to. A zero width or height means no size, and
        /// it is then not written back.
        /// </summary>
        private Size _motionCanvasSize;
        /// <summary>
        /// Exposed read-only through RemoteOutputs; each pair holds a trigger and a reaction
        /// string.
        /// </summary>
        private IList<KeyValuePair<string, string>> _remoteOutputs = new List<KeyValuePair<string, string>>();
        #endregion

        #region private methods

        /// <summary>
        /// Used by RemoveAsync to run Remove on a worker thread.
        /// </summary>
        private void Delete()
        {
            Remove();
        }

        /// <summary>
        /// Replaces the schedule with the entries of a semicolon-separated list and skips empty
        /// pieces, so "A;;B;" yields two entries. The format of each piece is handled by
        /// TimeRangeInWeekDay. If a piece throws, the entries added before it stay in the list.
        /// </summary>
        private void setRecordingSchedule(string value)
        {
            _recordingSchedule.Clear();

            foreach (string timeRangeAttribute in value.Split(new char[] { ';' }))
            {
                if (!string.IsNullOrEmpty(timeRangeAttribute))
                {
                    TimeRangeInWeekDay timeRange = new TimeRangeInWeekDay(timeRangeAttribute);
                    _recordingSchedule.Add(timeRange);
                }
            }
        }

        /// <summary>
        /// Text form written by Save; loading splits it on ';' in setRecordingSchedule.
        /// </summary>
        private string getRecordingSchedule()
        {
            return MediaUtils.ToCustomString(_recordingSchedule);
        }

        /// <summary>
        /// Parses region-of-interest text into polygons and an optional canvas size. Polygons are
        /// separated by ';', points by spaces and coordinates by commas, with an optional '|'
        /// followed by "width,height", all parsed with the invariant culture. For example, "10,20
        /// 30,40 50,60|640,480" gives one triangle and a 640 by 480 canvas. With no running
        /// application there is no dispatcher, so nothing is parsed and the current areas stay as
        /// they were.
        /// </summary>
        private void setRegionOfInterest(string value)
        {
            if (Application.Current == null)
            {
                return;
            }

            // Invoke is synchronous, so the areas are complete when this method returns. It runs
            // on the UI thread because the Polygon objects are created and used there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    _motionAreasList.Clear();
                    _motionCanvasSize = new Size();

                    string str_points;
                    string str_canvasSize;

                    if (value.Contains('|'))
                    {
                        // Only the first two parts are used; any text after a second '|' is
                        // ignored.
                        string[] roiArray = value.Split(new char[] { '|' });
                        str_points = roiArray[0];
                        str_canvasSize = roiArray[1];
                    }
                    else
                    {
                        str_points = value;
                        str_canvasSize = null;
                    }

                    foreach (string polygonAttribute in str_points.Split(new char[] { ';' }))
                    {
                        if (!string.IsNullOrEmpty(polygonAttribute))
                        {
                            Polygon polygon = new Polygon();

                            // The polygon is added before its points are parsed, so a malformed
                            // point leaves a partly filled polygon in the list. The catch below
                            // logs the error and keeps what was parsed so far.
                            _motionAreasList.Add(polygon);

                            foreach (string pointAttribute in polygonAttribute.Split(new char[] { ' ' }))
                            {
                                if (!string.IsNullOrEmpty(pointAttribute))
                                {
                                    string[] coord = pointAttribute.Split(new char[] { ',' });
                                    // A point without a comma makes coord[1] throw, which ends
                                    // parsing for the whole string.
                                    Point extraPoint = new Point(double.Parse(coord[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(coord[1], System.Globalization.CultureInfo.InvariantCulture));

                                    polygon.Points.Add(extraPoint);
                                }
                            }
                        }
                    }

                    if (str_canvasSize != null)
                    {
                        string[] sizeArray = str_canvasSize.Split(new char[] { ',' });
                        _motionCanvasSize.Width = double.Parse(sizeArray[0], System.Globalization.CultureInfo.InvariantCulture);
                        _motionCanvasSize.Height = double.Parse(sizeArray[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception ex) { Logger.Error(ex); }
            });
        }

        /// <summary>
        /// Builds the text form of the current areas on the UI thread for Save. The canvas size is
        /// appended after Localization.REGION_OF_INTEREST_DELIMITER only when the polygon text is
        /// not empty and both dimensions are positive. Returns null when there is no running
        /// application or an error occurs; Save then writes an empty region child for a new camera
        /// and removes it for an existing one.
        /// </summary>
        private string getRegionOfInterest()
        {
            string result = null;

            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        result = MediaUtils.ToCustomString(_motionAreasList);
                        if (result.Length > 0 && _motionCanvasSize.Width > 0.0d && _motionCanvasSize.Height > 0.0d)
                        {
                            result += Localization.REGION_OF_INTEREST_DELIMITER + MediaUtils.ToCustomString(_motionCanvasSize);
                        }
                    });
                }
            }
            catch (Exception ex) { Logger.Error(ex); }

            return result;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Valid levels run from 0 to one less than the first dimension of
        /// Constants.VIEWING_QUALITY_PARAMS; the unset -1, or any out-of-range value, reads as 3.
        /// Save writes the getter's result, so a stored out-of-range level becomes 3 on the next
        /// save.
        /// </summary>
        public int ViewingQualityLevel
        {
            get
            {
                return _viewingQualityLevel >= 0 && _viewingQualityLevel < Constants.VIEWING_QUALITY_PARAMS.GetLength(0) ? _viewingQualityLevel : 3;
            }
            set { _viewingQualityLevel = value; }
        }

        /// <summary>
        /// Applies credentials to AuxValue through MediaUtils.ApplyUrlPassword when it contains
        /// Localization.REGEX_UrlBegin and does not contain Localization.REGEX_UrlAnyAuthServer.
        /// AuthLogin is preferred; without it, the login and password embedded in Path are used.
        /// When neither gives a login, the raw AuxValue is returned, and a null password is passed
        /// as empty.
        /// </summary>
        public string AuxValue_Auth
        {
            get
            {
                if (AuxValue != null && AuxValue.Contains(Localization.REGEX_UrlBegin) && !AuxValue.Contains(Localization.REGEX_UrlAnyAuthServer))
                {
                    if (!string.IsNullOrEmpty(AuthLogin))
                    {
                        return MediaUtils.ApplyUrlPassword(AuxValue, AuthLogin, AuthPassword == null ? string.Empty : AuthPassword);
                    }
                    else
                    {
                        string login = LoginFromPath;
                        string password = PasswordFromPath;

                        if (!string.IsNullOrEmpty(login))
                        {
                            return MediaUtils.ApplyUrlPassword(AuxValue, login, password == null ? string.Empty : password);
                        }
                    }
                }

                return AuxValue;
            }
        }

        /// <summary>
        /// For the two cloud types in the first check, returns CloudUrl joined with
        /// Localization.CLOUD_STREMA_TO and CloudKey, or null if the key is empty. For the third
        /// type it returns CloudUrl alone, and for NONE it returns null.
        /// </summary>
        public string StreamToUrl
        {
            get
            {
                if (CloudType == Const.CloudType.OLYMPUS || CloudType == Const.CloudType.GARMIN)
                {
                    if (!string.IsNullOrEmpty(CloudKey))
                    {
                        return CloudUrl + Localization.CLOUD_STREMA_TO + CloudKey;
                    }
                }

                if (CloudType == Const.CloudType.SECOCAM)
                {
                    return CloudUrl;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns Name, which is null for a camera whose config has no name child.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Identity is Id alone. A freshly reloaded instance equals the cached one it replaces, and
        /// two unsaved cameras with Id 0 equal each other.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            CameraProperties cameraProperties = obj as CameraProperties;

            if (cameraProperties == null)
            {
                return false;
            }

            return Id == cameraProperties.Id;
        }

        public bool Equals(CameraProperties cameraProperties)
        {
            if (cameraProperties == null)
            {
                return false;
            }

            return Id == cameraProperties.Id;
        }

        /// <summary>
        /// Derived from Id alone, so instances that are equal under Equals hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)Id;
        }

        /// <summary>
        /// Runs Remove on the thread pool. The task completes after the element is removed and the
        /// caches are cleared; Remove logs its own errors.
        /// </summary>
        public Task RemoveAsync()
        {
            return Task.Run(() => Delete());
        }

        /// <summary>
        /// Deletes this camera's element, loading the file directly rather than through the cache.
        /// Whether or not the element was found and the save succeeded, the finally block calls
        /// ClearCache, which drops every cached instance, not just this one. The instance itself
        /// keeps its Id and values.
        /// </summary>
        public void Remove()
        {
            lock (ConfigFileLock)
            {
                try
                {
                    XDocument config = XDocument.Load(Const.ConfigFilePath);

                    XElement element = MediaUtils.GetElementById(config, Id);

                    if (element != null)
                    {
                        element.Remove();

                        config.Save(Const.ConfigFilePath);
                    }
                }
                catch (Exception ex) { Logger.Error(ex); }
                finally
                {
                    ClearCache();
                }
            }
        }

        /// <summary>
        /// Writes only WebUi and its probe date into the existing element and leaves all other
        /// children as they are. Does nothing for an unsaved camera (Id 0), a missing file, a cache
        /// that will not load, or an id not in the file. The edit goes into the shared cached
        /// document, and the new timestamp is recorded after saving so the next ConfigCache read
        /// does not parse the file it just wrote.
        /// </summary>
        public void SaveWebUi()
        {
            lock (ConfigFileLock)
            {
                try
                {
                    if (Id == 0 || !File.Exists(Const.ConfigFilePath))
                    {
                        return;
                    }

                    XDocument config = ConfigCache;

                    if (config == null)
                    {
                        return;
                    }


                    XElement element = MediaUtils.GetElementById(config, Id);

                    if (element == null)
                    {
                        return;
                    }

                    element.SetElementValue(Localization.XML_ParameterWebUi, WebUi ?? string.Empty);
                    // The probe date is written with Localization.DATETIME_ANSI_FORMAT. A missing
                    // date becomes an empty string, which the loader's TryParse rejects, so the
                    // date reads back as null.
                    element.SetElementValue(Localization.XML_ParameterWebUiProbeDate, WebUiProbeDate.HasValue ? WebUiProbeDate.Value.ToString(Localization.DATETIME_ANSI_FORMAT) : string.Empty);

                    config.Save(Const.ConfigFilePath);

                    fi_LastWriteTimeUtc = File.GetLastWriteTimeUtc(Const.ConfigFilePath);
                }
                catch (Exception ex) { Logger.Error(ex); }
            }
        }

        /// <summary>
        /// Inserts a new camera element when Id is 0, or updates the matching element otherwise,
        /// then writes the whole document and makes it the cache. The region of interest is read
        /// before taking the lock, for the same dispatcher reason as in loadCameraProperties.
        /// Errors are logged, not thrown, so a failed write returns normally, and an id not found
        /// in the file saves the document unchanged.
        /// </summary>
        public void Save()
        {
            string regionOfInterestRaw = getRegionOfInterest();

            lock (ConfigFileLock)
            {
                try
                {
                    XDocument config = null;

                    if (Id == 0)
                    {
                        // New ids come from incrementing MediaUtils.MaxCameraId before use: a
                        // maximum of 7 gives Id 8. Id is assigned before the element is built and
                        // stays set even if the write below fails.
                        Id = ++MediaUtils.MaxCameraId;

                        // Path is stored through ClearPath, without embedded credentials, whenever
                        // AuthLogin or AuthPassword is set; otherwise it is stored as given. The
                        // creation date is the current local time, not DateOfCreation. Enum
                        // properties are written by name, which the loader's switches parse back,
                        // and credentials and remote values go through MediaUtils with CurrentUser
                        // scope, as loading expects for Decrypt. Null values produce empty
                        // children.
                        XElement newElement = new XElement(Localization.XML_ParameterElementCamera,
                            new XAttribute(Localization.XML_ParameterElementId, Id),
                            new XElement(Localization.XML_ParameterCameraName, Name),
                            new XElement(Localization.XML_ParameterOrderNum, OrderNum),
                            new XElement(Localization.XML_ParameterPath, string.IsNullOrEmpty(AuthPassword) && string.IsNullOrEmpty(AuthLogin) ? Path : ClearPath),
                            new XElement(Localization.XML_ParameterIsFavorite, IsFavorite.ToString()),
                            new XElement(Localization.XML_ParameterIsEnabled, IsEnabled.ToString()),
                            new XElement(Localization.XML_ParameterDataOfCreation, DateTime.Now.ToString()),
                            new XElement(Localization.XML_ParameterAuthLogin, MediaUtils.Obfuscate(AuthLogin, System.Security.Cryptography.DataProtectionScope.CurrentUser)),
                            new XElement(Localization.XML_ParameterAuthPassword, MediaUtils.Obfuscate(AuthPassword, System.Security.Cryptography.DataProtectionScope.CurrentUser)),
                            new XElement(Localization.XML_ParameterCameraType, Type),
                            new XElement(Localization.XML_ParameterStreamMode, StreamMode),
                            new XElement(Localization.XML_ParameterTransportProtocol, TransportProtocol),
                            new XElement(Localization.XML_ParameterArchivePath, ArchivePath),
                            new XElement(Localization.XML_ParameterArchiveSize, ArchiveSize),
                            new XElement(Localization.XML_ParameterArchiveLogin, MediaUtils.Obfuscate(ArchiveLogin, System.Security.Cryptography.DataProtectionScope.CurrentUser)),
                            new XElement(Localization.XML_ParameterArchivePassword, MediaUtils.Obfuscate(ArchivePassword, System.Security.Cryptography.DataProtectionScope.CurrentUser)),
                            new XElement(Localization.XML_ParameterScreenshotsPath, ScreenshotsPath),
                            new XElement(Localization.XML_ParameterRotateAngle, RotateAngle),
                            new XElement(Localization.XML_ParameterRecordingFrameRate, RecordingFrameRate),
                            new XElement(Localization.XML_ParameterRecordingBitRate, RecordingBitRate),
                            new XElement(Localization.XML_ParameterRecordingMode, RecordingMode),
                            new XElement(Localization.XML_ParameterRecordingMotionSensitivity, RecordingMotionSensitivity),
                            new XElement(Localization.XML_ParameterRecordingMotionDuration, RecordingMotionDuration),
                            new XElement(Localization.XML_ParameterRecordingBeforeMotionDuration, RecordingBeforeMotionDuration),
                            new XElement(Localization.XML_ParameterMotionLastingThreshold, MotionLastingThreshold),
                            new XElement(Localization.XML_ParameterIsRecordingScheduleSet, IsRecordingScheduleSet.ToString()),
                            new XElement(Localization.XML_ParameterRecordingSchedule, getRecordingSchedule()),
                            new XElement(Localization.XML_ParameterViewingQualityLevel, ViewingQualityLevel),
                            new XElement(Localization.XML_ParameterProfileName, ProfileName),
                            new XElement(Localization.XML_ParameterAudioTracksCounter, AudioTracksCounter),
                            new XElement(Localization.XML_ParameterAuxValue, AuxValue),
                            new XElement(Localization.XML_ParameterWebUi, WebUi ?? string.Empty),
                            new XElement(Localization.XML_ParameterWebUiProbeDate, WebUiProbeDate.HasValue ? WebUiProbeDate.Value.ToString(Localization.DATETIME_ANSI_FORMAT) : string.Empty),
                            new XElement(Localization.XML_ParameterCloudUrl, CloudUrl),
                            new XElement(Localization.XML_ParameterCloudPageUrl, CloudPageUrl),
                            new XElement(Localization.XML_ParameterCloudKey, CloudKey),
                            new XElement(Localization.XML_ParameterCloudType, CloudType),
                            new XElement(Localization.XML_ParameterAuthorizationScheme, AuthorizationScheme),
                            new XElement(Localization.XML_ParameterRegionOfInterest, regionOfInterestRaw),
                            new XElement(Localization.XML_ParameterIsBeepOnMotion, IsBeepOnMotion.ToString()),
                            new XElement(Localization.XML_ParameterIsBlinkingOnMotion, IsBlinkingOnMotion.ToString()),
                            new XElement(Localization.XML_ParameterIsNotifyRemotlyOnMotion, IsNotifyRemotlyOnMotion.ToString()),
                            new XElement(Localization.XML_ParameterIsSaveImageOnMotion, IsSaveImageOnMotion.ToString()),
                            new XElement(Localization.XML_ParameterIsFisheye, IsFisheye.ToString()),
                            new XElement(Localization.XML_ParameterIsReflect, IsReflect.ToString()),
                            new XElement(Localization.XML_ParameterSoundSource, SoundSource),
                            new XElement(Localization.XML_ParameterMetaDataJson, MetaData == null ? string.Empty : JsonConvert.SerializeObject(MetaData)),
                            new XElement(Localization.XML_ParameterRemoteInput, MediaUtils.Obfuscate(RemoteInput, System.Security.Cryptography.DataProtectionScope.CurrentUser)),
                            getDefaultNodeAssociatedRemoteOutputs()
                            );

                        DirectoryInfo appDir = new DirectoryInfo(Const.ApplicationPath);

                        // A missing file gets a fresh document with a declaration, a comment and a
                        // root holding just this camera. The application directory is created
                        // first so the save can write the file.
                        if (!new FileInfo(Const.ConfigFilePath).Exists)
                        {
                            if (!appDir.Exists)
                            {
                                appDir.Create();
                            }

                            config = new XDocument(new XDeclaration(Localization.XML_ATTRIBUTE_DECLARATION, Localization.XML_ATTRIBUTE_ENCODING, Localization.XML_ATTRIBUTE_STANDALONE),
                                new XComment("Scan local network to find and autofill IP Cameras in network."),
                                new XElement(Localization.XML_ROOT_CAMERAS, newElement));
                        }
                        else
                        {
                            config = ConfigCache ?? XDocument.Load(Const.ConfigFilePath);

                            // AddFirst puts the new camera before existing ones in document order.
                            // GetCamerasFromConfig keeps that order among cameras with equal order
                            // numbers.
                            config.Element(Localization.XML_ROOT_CAMERAS).AddFirst(newElement);
                        }
                    }
                    else
                    {
                        // Reuses the cached document, so these edits change what every ConfigCache
                        // reader sees even before the file is written.
                        config = ConfigCache ?? XDocument.Load(Const.ConfigFilePath);

                        XElement element = MediaUtils.GetElementById(config, Id);
                        if (element != null)
                        {
                            // Name and Path are set through Element(...).Value, which needs those
                            // children to exist already. The other fields use SetElementValue,
                            // which creates a missing child and removes the child when the value
                            // is null, so a null ProfileName or AuxValue drops that child.
                            element.Element(Localization.XML_ParameterCameraName).Value = Name;
                            element.Element(Localization.XML_ParameterPath).Value = string.IsNullOrEmpty(AuthPassword) && string.IsNullOrEmpty(AuthLogin) ? Path : ClearPath;
                            element.SetElementValue(Localization.XML_ParameterOrderNum, OrderNum.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsFavorite, IsFavorite.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsEnabled, IsEnabled.ToString());
                            element.SetElementValue(Localization.XML_ParameterDataOfCreation, DateOfCreation.ToString());
                            element.SetElementValue(Localization.XML_ParameterAuthLogin, MediaUtils.Obfuscate(AuthLogin, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                            element.SetElementValue(Localization.XML_ParameterAuthPassword, MediaUtils.Obfuscate(AuthPassword, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                            element.SetElementValue(Localization.XML_ParameterCameraType, Type);
                            element.SetElementValue(Localization.XML_ParameterStreamMode, StreamMode);
                            element.SetElementValue(Localization.XML_ParameterTransportProtocol, TransportProtocol);
                            element.SetElementValue(Localization.XML_ParameterArchivePath, ArchivePath);
                            element.SetElementValue(Localization.XML_ParameterArchiveSize, ArchiveSize.ToString());
                            element.SetElementValue(Localization.XML_ParameterArchiveLogin, MediaUtils.Obfuscate(ArchiveLogin, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                            element.SetElementValue(Localization.XML_ParameterArchivePassword, MediaUtils.Obfuscate(ArchivePassword, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                            element.SetElementValue(Localization.XML_ParameterScreenshotsPath, ScreenshotsPath);
                            element.SetElementValue(Localization.XML_ParameterRotateAngle, RotateAngle.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingFrameRate, RecordingFrameRate.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingBitRate, RecordingBitRate.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingMode, RecordingMode);
                            element.SetElementValue(Localization.XML_ParameterRecordingMotionSensitivity, RecordingMotionSensitivity.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingMotionDuration, RecordingMotionDuration.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingBeforeMotionDuration, RecordingBeforeMotionDuration.ToString());
                            element.SetElementValue(Localization.XML_ParameterMotionLastingThreshold, MotionLastingThreshold.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsRecordingScheduleSet, IsRecordingScheduleSet.ToString());
                            element.SetElementValue(Localization.XML_ParameterRecordingSchedule, getRecordingSchedule());
                            element.SetElementValue(Localization.XML_ParameterViewingQualityLevel, ViewingQualityLevel.ToString());
                            element.SetElementValue(Localization.XML_ParameterProfileName, ProfileName);
                            element.SetElementValue(Localization.XML_ParameterAudioTracksCounter, AudioTracksCounter.ToString());
                            element.SetElementValue(Localization.XML_ParameterAuxValue, AuxValue);
                            element.SetElementValue(Localization.XML_ParameterWebUi, WebUi ?? string.Empty);
                            element.SetElementValue(Localization.XML_ParameterWebUiProbeDate, WebUiProbeDate.HasValue ? WebUiProbeDate.Value.ToString(Localization.DATETIME_ANSI_FORMAT) : string.Empty);
                            element.SetElementValue(Localization.XML_ParameterCloudUrl, CloudUrl);
                            element.SetElementValue(Localization.XML_ParameterCloudPageUrl, CloudPageUrl);
                            element.SetElementValue(Localization.XML_ParameterCloudKey, CloudKey);
                            element.SetElementValue(Localization.XML_ParameterCloudType, CloudType);
                            element.SetElementValue(Localization.XML_ParameterAuthorizationScheme, AuthorizationScheme);
                            element.SetElementValue(Localization.XML_ParameterRegionOfInterest, regionOfInterestRaw);
                            element.SetElementValue(Localization.XML_ParameterIsBeepOnMotion, IsBeepOnMotion.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsBlinkingOnMotion, IsBlinkingOnMotion.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsNotifyRemotlyOnMotion, IsNotifyRemotlyOnMotion.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsSaveImageOnMotion, IsSaveImageOnMotion.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsFisheye, IsFisheye.ToString());
                            element.SetElementValue(Localization.XML_ParameterIsReflect, IsReflect.ToString());
                            element.SetElementValue(Localization.XML_ParameterSoundSource, SoundSource);
                            element.SetElementValue(Localization.XML_ParameterMetaDataJson, MetaData == null ? string.Empty : JsonConvert.SerializeObject(MetaData));
                            element.SetElementValue(Localization.XML_ParameterRemoteInput, MediaUtils.Obfuscate(RemoteInput, System.Security.Cryptography.DataProtectionScope.CurrentUser));

                            // Remove old node for Remote Outputs from config
                            IEnumerable<XElement> oldNodesForRemoteOutputs = null;
                            // Removes every remote-outputs node, nested ones included, one at a
                            // time and queries again after each removal, because removing nodes
                            // while enumerating the lazy Descendants result would disturb that
                            // enumeration. Descendants does not return null, so the loop ends when
                            // the count reaches zero.
                            while ((oldNodesForRemoteOutputs = element.Descendants(Localization.XML_ParameterRemoteOutputs)) != null
                                && oldNodesForRemoteOutputs.Count() > 0)
                            {
                                XElement matchFirst = oldNodesForRemoteOutputs.First();
                                if (matchFirst != null)
                                {
                                    matchFirst.Remove();
                                }
                            }

                            // A fresh container holding the current RemoteOutputs is added last;
                            // an empty list still produces an empty container.
                            element.Add(getDefaultNodeAssociatedRemoteOutputs());
                        }
                    }

                    config.Save(Const.ConfigFilePath);

                    // Adopting the saved document and its write time lets the next ConfigCache
                    // read reuse it instead of parsing the file just written.
                    _ConfigCache = config;
                    fi_LastWriteTimeUtc = File.GetLastWriteTimeUtc(Const.ConfigFilePath);
                }
                catch (Exception ex) { Logger.Error(ex); }
            }
        }

        /// <summary>
        /// Builds the remote-outputs container from RemoteOutputs in list order. Each pair becomes
        /// a trigger child and a reaction child passed through MediaUtils with CurrentUser scope.
        /// It always returns an element, which is empty when there are no pairs.
        /// </summary>
        private XElement getDefaultNodeAssociatedRemoteOutputs()
        {
            XElement simpleOutput = new XElement(Localization.XML_ParameterRemoteOutputs);

            if (RemoteOutputs != null && RemoteOutputs.Count > 0)
            {
                foreach (KeyValuePair<string, string> kvp in RemoteOutputs)
                {
                    XElement remoteOutputElement = new XElement(Localization.XML_ParameterRemoteOutput,
                        new XElement(Localization.XML_ParameterRemoteTrigger, MediaUtils.Obfuscate(kvp.Key, DataProtectionScope.CurrentUser)),
                        new XElement(Localization.XML_ParameterRemoteReaction, MediaUtils.Obfuscate(kvp.Value, DataProtectionScope.CurrentUser))
                        );

                    simpleOutput.Add(remoteOutputElement);
                }
            }

            return simpleOutput;
        }
        #endregion

        #region public properties

        /// <summary>
        /// Zero marks a camera not yet in the file; Save assigns the real id.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; }
        public string WebUi { get; set; }

        /// <summary>
        /// Null means the camera has never been probed, and it stays null when the stored date is
        /// empty or unparsable.
        /// </summary>
        private DateTime? _WebUiProbeDate = null;
        public DateTime? WebUiProbeDate { get { return _WebUiProbeDate; } set { _WebUiProbeDate = value; } }

        public int OrderNum { get; set; }

        public bool IsFavorite { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsRecordingScheduleSet { get; set; }

        /// <summary>
        /// IP and Port are not read or written by this class's load and save.
        /// </summary>
        public string IP { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// May hold credentials inside the URL. ClearPath, LoginFromPath and PasswordFromPath split
        /// it with Const.UrlWithAuthRegex and pass it straight to Regex.Match, which throws on
        /// null.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// When Path matches Const.UrlWithAuthRegex, returns the address-begin and address-end
        /// groups joined, leaving out the login and password groups; otherwise returns Path
        /// unchanged. Save stores this form whenever separate credentials are set, so the file
        /// keeps the credentials only in the AuthLogin and AuthPassword children.
        /// </summary>
        public string ClearPath
        {
            get
            {
                Regex regex = new Regex(Const.UrlWithAuthRegex);

                Match match = regex.Match(Path);

                if (match.Success
                    && match.Groups[Localization.REGEX_GroupContainsTheBeginOfAddress] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheLoginFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsThePasswordFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheEndOfAddress] != null)
                {
                    string addressBegin = match.Groups[Localization.REGEX_GroupContainsTheBeginOfAddress].Value;
                    string login = match.Groups[Localization.REGEX_GroupContainsTheLoginFromCredentials].Value;
                    string password = match.Groups[Localization.REGEX_GroupContainsThePasswordFromCredentials].Value;
                    string addressEnd = match.Groups[Localization.REGEX_GroupContainsTheEndOfAddress].Value;

                    string result = addressBegin + addressEnd;

                    return result;
                }
                else
                {
                    return Path;
                }
            }
        }

        /// <summary>
        /// Puts AuthLogin and AuthPassword into Path through MediaUtils.ApplyUrlPassword when Path
        /// contains Localization.REGEX_UrlBegin, does not contain
        /// Localization.REGEX_UrlAnyAuthServer, and a login is set. Otherwise it returns Path as
        /// stored. Unlike AuxValue_Auth, it never falls back to credentials embedded in Path.
        /// </summary>
        public string PathWithAuth
        {
            get
            {
                if (Path != null && Path.Contains(Localization.REGEX_UrlBegin) && !Path.Contains(Localization.REGEX_UrlAnyAuthServer) && !string.IsNullOrEmpty(AuthLogin))
                {
                    return MediaUtils.ApplyUrlPassword(Path, AuthLogin, AuthPassword == null ? string.Empty : AuthPassword);
                }

                return Path;
            }
        }

        /// <summary>
        /// Returns the login group from matching Const.UrlWithAuthRegex against Path, or null when
        /// there is no match. AuxValue_Auth uses it when AuthLogin is empty.
        /// </summary>
        public string LoginFromPath
        {
            get
            {
                Regex regex = new Regex(Const.UrlWithAuthRegex);

                Match match = regex.Match(Path);

                if (match.Success
                    && match.Groups[Localization.REGEX_GroupContainsTheBeginOfAddress] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheLoginFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsThePasswordFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheEndOfAddress] != null)
                {
                    string login = match.Groups[Localization.REGEX_GroupContainsTheLoginFromCredentials].Value;
                    return login;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the same match as LoginFromPath and returns the password group, or null when Path
        /// does not match.
        /// </summary>
        public string PasswordFromPath
        {
            get
            {
                Regex regex = new Regex(Const.UrlWithAuthRegex);

                Match match = regex.Match(Path);

                if (match.Success
                    && match.Groups[Localization.REGEX_GroupContainsTheBeginOfAddress] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheLoginFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsThePasswordFromCredentials] != null
                    && match.Groups[Localization.REGEX_GroupContainsTheEndOfAddress] != null)
                {
                    string password = match.Groups[Localization.REGEX_GroupContainsThePasswordFromCredentials].Value;
                    return password;
                }

                return null;
            }
        }

        public string Type { get; set; }

        public string AuthLogin { get; set; }
        public string AuthPassword { get; set; }

        /// <summary>
        /// Set from the stored text on load. A new camera's saved date comes from DateTime.Now in
        /// Save, not from this property.
        /// </summary>
        public DateTime DateOfCreation { get; set; }

        /// <summary>
        /// Set to PATH_DETERMINATE on load and never written by Save.
        /// </summary>
        public Const.PathStatus PathStatus { get; set; }

        public Const.StreamMode StreamMode { get; set; }
        public Const.TransportProtocol TransportProtocol { get; set; }

        public string ArchivePath { get; set; }

        public string ArchiveLogin { get; set; }
        public string ArchivePassword { get; set; }

        public string ScreenshotsPath { get; set; }

        #region additional members
        // Custom parameters

        public string ProfileName { get; set; }
        /// <summary>
        /// Set to Const.ARCHIVE_SIZE_UNLIMITED on load unless a parsable size is stored.
        /// </summary>
        public int ArchiveSize { get; set; }
        public float RotateAngle { get; set; }

        /// <summary>
        /// Zero or negative values, including the -1 sentinel, read as
        /// Constants.RECORDING_FRAMERATE_DEFAULT. The bit rate works the same way with
        /// Constants.RECORDING_BITRATE_DEFAULT.
        /// </summary>
        public int RecordingFrameRate { get { return _recordingFrameRate <= 0 ? Constants.RECORDING_FRAMERATE_DEFAULT : _recordingFrameRate; } set { _recordingFrameRate = value; } }
        public int RecordingBitRate { get { return _recordingBitRate <= 0 ? Constants.RECORDING_BITRATE_DEFAULT : _recordingBitRate; } set { _recordingBitRate = value; } }

        public Const.RecordingMode RecordingMode { get; set; }
        /// <summary>
        /// Only a negative sensitivity reads as Const.MOTION_DETECTION_DEFAULT_SENSITIVITY_RATIO,
        /// so an explicit 0 is kept.
        /// </summary>
        public float RecordingMotionSensitivity { get { return _recordingMotionSensitivity < 0 ? Const.MOTION_DETECTION_DEFAULT_SENSITIVITY_RATIO : _recordingMotionSensitivity; } set { _recordingMotionSensitivity = value; } }
        public int RecordingMotionDuration { get { return _recordingMotionDuration <= 0 ? Const.MOTION_DETECTION_DEFAULT_RECORD_DURATION : _recordingMotionDuration; } set { _recordingMotionDuration = value; } }
        /// <summary>
        /// An unset or non-positive pre-motion duration reads as 2.
        /// </summary>
        public int RecordingBeforeMotionDuration { get { return _recordingBeforeMotionDuration <= 0 ? 2 : _recordingBeforeMotionDuration; } set { _recordingBeforeMotionDuration = value; } }
        /// <summary>
        /// Non-positive values read as 0, so callers cannot tell the -1 sentinel from 0.
        /// </summary>
        public int MotionLastingThreshold { get { return _motionLastingThreshold <= 0 ? 0 : _motionLastingThreshold; } set { _motionLastingThreshold = value; } }
        /// <summary>
        /// The setter swaps the list object; after that, setRecordingSchedule clears and fills the
        /// new list.
        /// </summary>
        public IList<TimeRangeInWeekDay> RecordingSchedule { get { return _recordingSchedule; } set { _recordingSchedule = value; } }

        /// <summary>
        /// Serialization of these polygons for Save happens on the UI dispatcher in
        /// getRegionOfInterest.
        /// </summary>
        public IList<Polygon> MotionAreasList
        {
            set
            {
                _motionAreasList = value;
            }
            get
            {
                return _motionAreasList;
            }
        }

        /// <summary>
        /// The default Size of 0 by 0 means no canvas size, which getRegionOfInterest then leaves
        /// out.
        /// </summary>
        public Size MotionCanvasSize { get { return _motionCanvasSize; } set { _motionCanvasSize = value; } }

        public int AudioTracksCounter { get; set; }
        
        public string AuxValue { get; set; }

        public Const.CloudType CloudType { get; set; }

        public string CloudUrl { get; set; }
        public string CloudKey { get; set; }

        public string CloudPageUrl { get; set; }

        public Const.AuthorizationScheme AuthorizationScheme { get; set; }

        public bool IsBeepOnMotion { get; set; }
        public bool IsBlinkingOnMotion { get; set; }
        public bool IsNotifyRemotlyOnMotion { get; set; }
        public bool IsSaveImageOnMotion { get; set; }

        public bool IsFisheye { get; set; }
        public bool IsReflect { get; set; }

        public string RemoteInput { get; set; }

        /// <summary>
        /// Returns the list filled on load. Callers add or remove pairs in place, and Save writes
        /// them back.
        /// </summary>
        public IList<KeyValuePair<string, string>> RemoteOutputs
        {
            get
            {
                return _remoteOutputs;
            }
        }

        public string SoundSource { get; set; }

        /// <summary>
        /// Filled in the background by loadCameraPropertiesBitRate after load. It stays 0 until
        /// then, or when no recording gives a positive rate.
        /// </summary>
        public float RecordBitRate { get; set; }
        /// <summary>
        /// Divides RecordBitRate by 8 and multiplies by 3600, so 8000 gives 1000 per second and
        /// 3,600,000 per hour.
        /// </summary>
        public double RecordByteRatePerHour { get { return RecordBitRate / 8 * 60 * 60; } }

        /// <summary>
        /// Serialized to JSON by Save; if the stored JSON fails to deserialize, the error is logged
        /// and MetaData stays null.
        /// </summary>
        public StreamMetaInfo MetaData { get; set; }

        #endregion

        /// <summary>
        /// Lists the cameras in the file, sorted by order number, with missing or unparsable
        /// numbers treated as 32767 and ties kept in document order. Ids are collected under the
        /// lock, and each camera is then fetched through GetInstance after the lock is released, so
        /// cached instances are reused and only uncached ones are parsed. Elements without a
        /// numeric id attribute, and cameras for which GetInstance returns null, are left out. Any
        /// error is logged, and the cameras gathered so far are returned.
        /// </summary>
        public static IList<CameraProperties> GetCamerasFromConfig()
        {
            List<CameraProperties> result = new List<CameraProperties>();
            List<long> tempCameraIdList = new List<long>();

            try
            {
                lock (ConfigFileLock)
                {
                    // With no loadable config, the list is simply empty. A document without the
                    // cameras root throws here, and the error is logged.
                    if (ConfigCache != null)
                    {
                        IEnumerable<XElement> tempCameraList =
                            from el in ConfigCache.Element(Localization.XML_ROOT_CAMERAS).Elements(Localization.XML_ParameterElementCamera)
                            orderby (el.Element(Localization.XML_ParameterOrderNum) != null && int.TryParse(el.Element(Localization.XML_ParameterOrderNum).Value, out int orderNum) ? orderNum : 32767)
                            select el;

                        if (tempCameraList != null && tempCameraList.Count() > 0)
                        {
                            foreach (XElement element in tempCameraList)
                            {
                                long tempCameraId;
                                if (element.Attribute(Localization.XML_ParameterElementId) != null
                                    && long.TryParse(element.Attribute(Localization.XML_ParameterElementId).Value, out tempCameraId))
                                {
                                    tempCameraIdList.Add(tempCameraId);
                                }
                            }
                        }
                    }
                }

                foreach (long cameraId in tempCameraIdList)
                {
                    CameraProperties cameraProperties = CameraProperties.GetInstance(cameraId);

                    if (cameraProperties != null)
                    {
                        result.Add(cameraProperties);
                    }
                }
            }
            catch (Exception ex) { Logger.Error(ex); }

            return result;
        }
        #endregion
    }
}
