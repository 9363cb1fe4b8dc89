/*
 * Finds a working stream address for a camera. It first tests the user's URL directly against the
 * requested protocols. If that neither succeeds nor reports an authorization error, it walks a
 * fixed port list in windows. Each window's ports are probed in parallel over TCP, and for every
 * open port the vendor path templates from an XML resource are tried in parallel batches. ScanPort
 * does the probing and keeps open/closed verdicts in a static, time-limited cache shared by all
 * instances. CheckProperties tests one candidate URL through an HTTP/MJPEG check, ffprobe or an
 * ONVIF device query. Progress goes to a caller-supplied callback keyed by task id, and the
 * _cancelSearch, _hostUnreachable and _dnsResolveFailed flags stop the search early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OnvifProcessor;
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using Monitoring;
using MediaUtils = IpCameraViewer.Tools.MediaUtils;
using StreamMode = IpCameraViewer.Tools.Static.Const.StreamMode;
using PathStatus = IpCameraViewer.Tools.Static.Const.PathStatus;
using FFmpegProcessor;
using System.Net.Sockets;
using System.Threading;
using AuthorizationScheme = IpCameraViewer.Tools.Static.Const.AuthorizationScheme;
using MJPEGProcessor;
using Constants = IpCameraViewer.Tools.Static.Const;
using System.Net;
using System.Xml.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace IpCameraViewer
{
    /// <summary>
    /// Per-instance fields hold the state of one search, while the port verdict cache and the port
    /// orderings are static and therefore shared by every instance and every probing thread.
    /// </summary>
    public class PathFinder
    {
        /// <summary>
        /// Set only by Cancel; every loop in the search checks it and returns early. Because the
        /// direct-URL path calls Cancel on a hit, later calls on the same instance stop at their
        /// first check.
        /// </summary>
        private bool _cancelSearch;
        /// <summary>
        /// Written after a port step and read by the search loop; volatile because the related DNS
        /// flag and counters are touched from thread-pool probe tasks.
        /// </summary>
        private volatile bool _hostUnreachable;
        private volatile bool _dnsResolveFailed;
        /// <summary>
        /// Counts ScanPort calls whose connect wait expired during the current SearchForOpenPorts
        /// step; updated with Interlocked because probes run concurrently, and reset to zero at the
        /// start of each step.
        /// </summary>
        private int _scanTimeoutCount;

        // AC5.3: Port verdict cache — avoids repeated TCP probes within TTL window
        private sealed class PortVerdict
        {
            /// <summary>
            /// True when a TCP connect succeeded, false when the connection was refused; timeouts
            /// and DNS failures are never stored here.
            /// </summary>
            public bool IsOpen;
            public DateTime ScannedAtUtc;
        }
        /// <summary>
        /// Keyed by "host:port" text, so the same host spelled differently gets separate entries;
        /// concurrent because many ScanPort tasks read and write it at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PortVerdict> _portVerdictCache = new ConcurrentDictionary<string, PortVerdict>();
        /// <summary>
        /// Entries older than this are treated as missing and removed when read, so a port is
        /// re-probed at most once per ten minutes per host.
        /// </summary>
        private static readonly TimeSpan PortVerdictCacheTtl = TimeSpan.FromMinutes(10);

        // AC5.2: Differentiated port ordering
        private static readonly int[] _rtspFirstPorts = new[] { Constants.PORT_DEFAULT_RTSP };
        /// <summary>
        /// Ports pushed to the end of the order for MJPEG and ONVIF tries, after every other open
        /// port.
        /// </summary>
        private static readonly int[] _httpBasedLastPorts = new[] { Constants.PORT_DEFAULT_RTSP, 8554, 5544 };

        /// <summary>
        /// AC5.3: Try to retrieve a cached port verdict. Returns false if not cached or expired;
        /// otherwise the verdict is the port with sign (+open, -closed).
        /// </summary>
        private static bool TryGetPortVerdict(string host, int port, out int verdict)
        {
            // Zero is the verdict whenever the method returns false; callers only use it on a true
            // return.
            verdict = 0;
            // Non-positive ports are never cached (CachePortVerdict refuses them too), so port 0
            // is always probed live.
            if (port <= 0)
            {
                return false;
            }
            // Must match the key format built in CachePortVerdict, or lookups never hit.
            string key = host + ":" + port.ToString();
            PortVerdict cached;
            if (!_portVerdictCache.TryGetValue(key, out cached))
            {
                return false;
            }
            // Example: an entry scanned at 12:00 and read at 12:11 is 11 minutes old, over the
            // 10-minute TTL, so it is dropped and the port gets probed again.
            if (DateTime.UtcNow - cached.ScannedAtUtc > PortVerdictCacheTtl)
            {
                PortVerdict removed;
                _portVerdictCache.TryRemove(key, out removed);
                return false;
            }
            // Same sign convention as ScanPort's own return, so ScanPort can pass the cached value
            // straight back: open 8554 gives 8554, closed gives -8554.
            verdict = cached.IsOpen ? port : -port;
            return true;
        }

        /// <summary>
        /// AC5.3: Store a port open/closed verdict in the cache.
        /// </summary>
        private static void CachePortVerdict(string host, int port, bool isOpen)
        {
            // Mirrors the guard in TryGetPortVerdict; verdicts for port 0 or negative ports are
            // discarded.
            if (port <= 0)
            {
                return;
            }
            // Evict stale entries if cache grows beyond 5000
            if (_portVerdictCache.Count > 5000)
            {
                DateTime staleThreshold = DateTime.UtcNow - PortVerdictCacheTtl;
                foreach (var entry in _portVerdictCache)
                {
                    if (entry.Value.ScannedAtUtc < staleThreshold)
                    {
                        PortVerdict removed;
                        _portVerdictCache.TryRemove(entry.Key, out removed);
                    }
                }
            }
            // Overwrites any earlier verdict for the same host and port with a fresh timestamp.
            _portVerdictCache[host + ":" + port.ToString()] = new PortVerdict
            {
                IsOpen = isOpen,
                ScannedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// AC5.2: Reorder open ports: protocol-preferred ports first, fallback ports last.
        /// Ports that don't match either list remain in their scanned order (middle).
        /// </summary>
        private static IList<int> OrderPorts(IList<int> openPorts, int[] firstPorts, int[] lastPorts)
        {
            // With no preference lists the same list instance is returned unchanged.
            if ((firstPorts == null || firstPorts.Length == 0) && (lastPorts == null || lastPorts.Length == 0))
            {
                return openPorts;
            }
            // Result is preferred ports (in firstPorts order), then unlisted ports (in scan
            // order), then fallback ports (in lastPorts order). Example: open [80, 8554, 8080,
            // 5544] with lastPorts {default RTSP, 8554, 5544} gives [80, 8080, 8554, 5544].
            IList<int> ordered = new List<int>(openPorts.Count);
            // Add first-priority ports that are actually open
            if (firstPorts != null)
            {
                foreach (int port in firstPorts)
                {
                    // Listed ports that are not open are left out, so the output holds only open
                    // ports.
                    if (openPorts.Contains(port))
                    {
                        ordered.Add(port);
                    }
                }
            }
            // Add middle ports (not matching either list)
            foreach (int port in openPorts)
            {
                // Ports in either list are skipped here because the first or last pass adds them.
                if (firstPorts != null && firstPorts.Contains(port))
                {
                    continue;
                }
                if (lastPorts != null && lastPorts.Contains(port))
                {
                    continue;
                }
                ordered.Add(port);
            }
            // Add last-priority ports that are actually open
            if (lastPorts != null)
            {
                foreach (int port in lastPorts)
                {
                    if (openPorts.Contains(port))
                    {
                        ordered.Add(port);
                    }
                }
            }
            return ordered;
        }

        /// <summary>
        /// Public entry point. searchForMediaTypes is indexed as 0 = ONVIF, 1 = RTSP, 2 =
        /// progressive MJPEG, and all three false means: check the given URL once, with any
        /// protocol, and stop. Returns the best CameraProperties found, or null if cancelled in the
        /// middle of a port loop.
        /// </summary>
        public CameraProperties DefineCameraProperties(string cameraIp,
                                                       int cameraPort,
                                                       string cameraUrl,
                                                       string cameraLogin,
                                                       string cameraPassword,
                                                       bool[] searchForMediaTypes,
                                                       System.Threading.CancellationToken ct,
                                                       Action<int?, int?, Tuple<int, String, PathStatus>, String> ShowProgressMethod)
        {
            // The array must hold at least three entries or these reads throw.
            var searchForOnvif = searchForMediaTypes[0];
            var searchForRTSP = searchForMediaTypes[1];
            var searchForMjpgProgressive = searchForMediaTypes[2];
            // define max load
            ShowProgressMethod.Invoke(
             100,
             10000 + (searchForRTSP ? 10000 : 0),
             Tuple.Create(-1, cameraUrl, PathStatus.UNDEFINED),
             Resources.PathFinder_CheckingMessage);
            CameraProperties result = null;

            // Port 0 means the user gave none, so the default HTTP port is probed. A non-negative
            // ScanPort result means the connection was accepted.
            bool httpScanned = ScanPort(cameraIp, cameraPort == 0 ? Constants.PORT_DEFAULT_HTTP : cameraPort) >= 0;

            bool isRTMPPortFound = false;
            // When the user's port is open, RTMP and RTSP are both treated as reachable on that
            // port without probing their default ports. The single & has no side effects here and
            // behaves like &&.
            if (cameraPort > 0 & httpScanned)
            {
                isRTMPPortFound = httpScanned;
            }
            else if (cameraPort == Constants.PORT_DEFAULT_RTMP)
            {
                isRTMPPortFound = httpScanned;
            }
            else
            {
                // Otherwise the default RTMP port is probed. If the user gave no port it is
                // adopted, which changes the checks below: with cameraPort now non-zero and HTTP
                // closed, RTSP falls through to its own probe but no longer overwrites cameraPort.
                if (ScanPort(cameraIp, Constants.PORT_DEFAULT_RTMP) >= 0)
                {
                    isRTMPPortFound = true;
                    if (cameraPort == 0)
                    {
                        cameraPort = Constants.PORT_DEFAULT_RTMP;
                    }
                }
            }

            bool isRTSPPortFound = false;
            if (cameraPort > 0 & httpScanned)
            {
                isRTSPPortFound = httpScanned;
            }
            else if (cameraPort == Constants.PORT_DEFAULT_RTSP)
            {
                isRTSPPortFound = httpScanned;
            }
            else
            {
                // Probes the default RTSP port. Example: no user port, HTTP closed, RTMP closed,
                // RTSP open leaves cameraPort set to the RTSP default.
                if (ScanPort(cameraIp, Constants.PORT_DEFAULT_RTSP) >= 0)
                {
                    isRTSPPortFound = true;
                    if (cameraPort == 0)
                    {
                        cameraPort = Constants.PORT_DEFAULT_RTSP;
                    }
                }
            }

            // Direct testing of the user's URL happens only when at least one of the three probes
            // found an open port.
            if (httpScanned || isRTSPPortFound || isRTMPPortFound)
            {
                try
                {
                    // The ONVIF check runs when HTTP is open, ONVIF is requested (or nothing is),
                    // and the URL, lower-cased with backslashes turned into slashes, contains an
                    // ONVIF device or services path.
                    if (httpScanned
                        && (searchForOnvif || (!searchForOnvif && !searchForRTSP && !searchForMjpgProgressive))
                        && (cameraUrl.ToLower().Replace('\\', '/').Contains("onvif/device_service") || cameraUrl.ToLower().Replace('\\', '/').Contains("onvif/services")))
                    {
                        using (OnvifEngine onvifEngine = new OnvifEngine(cameraUrl, cameraLogin, cameraPassword, null))
                        {
                            Task<Dictionary<String, String>> newTask = onvifEngine.GetDeviceProperties();
                            // Wait throws on cancellation or when the query faults; either case
                            // reaches the catch at the end of this block, which logs it and leaves
                            // result null.
                            newTask.Wait(ct);
                            if (newTask.IsFaulted || newTask.IsCanceled)
                            {
                                Logger.Error(newTask.Exception);
                            }
                            else
                            {
                                Dictionary<String, String> camProps = newTask.Result;
                                // Success requires a non-null "stream_uri" entry; any other answer
                                // leaves result null and the NOT_FOUND fallback below is used.
                                if (camProps != null && camProps.Count > 0 && camProps.ContainsKey("stream_uri") && camProps["stream_uri"] != null)
                                {
                                    // The stored Path is whatever MediaUtils.ApplyUrlPassword
                                    // returns for these credentials, not the raw input URL.
                                    cameraUrl = MediaUtils.ApplyUrlPassword(cameraUrl, cameraLogin, cameraPassword);
                                    int audioTracksCounter = 0;
                                    // A missing "audio_sources" key throws KeyNotFoundException
                                    // and an unparsable value makes TryParse yield 0; both leave
                                    // the track count at 0.
                                    try
                                    {
                                        if (camProps["audio_sources"] != null)
                                        {
                                            int.TryParse(camProps["audio_sources"], out audioTracksCounter);
                                        }
                                    }
                                    catch
                                    { }
                                    // Reading camProps["name"] throws if the key is absent, which
                                    // lands in the outer catch and leaves result null.
                                    result = new CameraProperties
                                    {
                                        IP = cameraIp,
                                        Port = cameraPort,
                                        Path = cameraUrl,
                                        AuthLogin = cameraLogin,
                                        AuthPassword = cameraPassword,
                                        Name = cameraIp,
                                        Type = camProps["name"],
                                        OrderNum = -1,
                                        StreamMode = StreamMode.ONVIF,
                                        ArchiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition),
                                        AudioTracksCounter = audioTracksCounter,
                                        IsEnabled = true
                                    };
                                    result.PathStatus = PathStatus.SUCCESS;
                                }
                            }
                        }
                    }
                    else if ((isRTMPPortFound || isRTSPPortFound)
                             && (searchForRTSP || (!searchForOnvif && !searchForRTSP && !searchForMjpgProgressive))
                             && (cameraUrl.ToLower().Contains("rtsp:") || cameraUrl.ToLower().Contains("rtmp:")))
                    {
                        cameraUrl = MediaUtils.ApplyUrlPassword(cameraUrl, cameraLogin, cameraPassword);
                        // askPassword is false, so a 401/403 here yields FAIL rather than
                        // AUTH_ERROR.
                        result = CheckProperties(cameraIp,
                                                 cameraPort,
                                                 cameraUrl,
                                                 cameraLogin,
                                                 cameraPassword,
                                                 cameraIp,
                                                 "UNKNOWN",
                                                 StreamMode.RTSP,
                                                 false,
                                                 AuthorizationScheme.HtFulsec,
                                                 ct);
                    }
                    else if (httpScanned && (searchForMjpgProgressive || (!searchForOnvif && !searchForRTSP && !searchForMjpgProgressive)))
                    {
                        result = CheckProperties(cameraIp,
                                                 cameraPort,
                                                 cameraUrl,
                                                 cameraLogin,
                                                 cameraPassword,
                                                 cameraIp,
                                                 "UNKNOWN",
                                                 StreamMode.MJPEG,
                                                 false,
                                                 AuthorizationScheme.HtFulsec,
                                                 ct);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }

            // Every direct-check path that produced nothing, including exceptions, ends in this
            // NOT_FOUND record with the user's inputs.
            if (result == null)
            {
                result = new CameraProperties
                {
                    IP = cameraIp,
                    Port = cameraPort,
                    Path = cameraUrl,
                    AuthLogin = cameraLogin,
                    AuthPassword = cameraPassword,
                    Name = cameraIp,
                    Type = "UNKNOWN",
                    OrderNum = -1,
                    StreamMode = StreamMode.UNDEFINED,
                    ArchiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition),
                    PathStatus = PathStatus.NOT_FOUND,
                    IsEnabled = true
                };
            }
            // Reports the final status of the user's URL on row -1.
            ShowProgressMethod.Invoke(null, null, Tuple.Create(-1, cameraUrl, result.PathStatus), Resources.PathFinder_CheckedMessage);
            // The search stops here on a direct SUCCESS or AUTH_ERROR, or when no media type was
            // requested. Cancel marks this instance cancelled for any later call.
            if (result.PathStatus == PathStatus.SUCCESS || result.PathStatus == PathStatus.AUTH_ERROR
                    || (!searchForOnvif && !searchForRTSP && !searchForMjpgProgressive))
            {
                Cancel();
                return result;
            }
            // Vendor templates come from an application resource: Vendor elements each carrying
            // Name, IsEnabled and one element per stream mode. Load errors here are not caught and
            // propagate to the caller.
            Uri uri = new Uri(Constants.VendorsFilePath);
            var xmlFileStreamInfo = Application.GetResourceStream(uri);
            XDocument xDoc = XDocument.Load(xmlFileStreamInfo.Stream);
            IEnumerable<XElement> list = xDoc.Element("Vendors").Elements("Vendor");

            try
            {
                // Raises the process-wide HTTP connection limit to cover two path batches plus one
                // port window running at once; a failure is logged and the search continues.
                ServicePointManager.DefaultConnectionLimit = (2 * Constants.CONNECTIONS_ONE_TIME_SEARCH) + Constants.PORTS_ONE_TIME_SEARCH;
                ServicePointManager.MaxServicePointIdleTime = Constants.NETWORK_TASK_TIMEOUT;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            // Holds the first RTSP candidate that answered AUTH_ERROR: the path exists but the
            // credentials were refused. It is a fallback when nothing succeeds.
            CameraProperties url_correct_cameraInfo = null;
            // Passed to SearchForOpenPorts only to count found ports for the progress text.
            List<int> processedPorts = new List<int>();// found already ports (are not going to be taken for entrypoints)
            // Window count is the ceiling of list length over window size. Example: 45 ports at 20
            // per window gives 3 steps covering indexes 0–19, 20–39 and 40–44.
            for (int i = 0; i < Math.Ceiling((1f * Constants.PORTS_TRY_SCAN_ORDERED.Length) / Constants.PORTS_ONE_TIME_SEARCH); i++) // independent ports-to-try walk
            {
                // Cancellation before a window returns the current result, which may be the
                // NOT_FOUND record from the direct check.
                if (ct.IsCancellationRequested || _cancelSearch)
                {
                    return result;
                }

                // The user's port takes part only in the first window; later windows pass -1.
                var newPorts = SearchForOpenPorts(cameraIp,
                                                  i == 0 ? cameraPort : -1, // user-set port is taken into account on the first step only
                                                  ct, ShowProgressMethod, i, processedPorts);
                // Stops the whole search once a step found the host unreachable (DNS failure, or
                // every probe of the step timed out).
                if (_hostUnreachable)
                {
                    return result;
                }
                // A window with no open ports pauses briefly and moves to the next one.
                if (newPorts.Count == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                processedPorts.AddRange(newPorts);
                // RTSP templates are tried only until one answers AUTH_ERROR. From then on RTSP is
                // skipped in every later window, with the default RTSP port tried first.
                if (searchForRTSP && url_correct_cameraInfo == null) //search for RTSP path = [CAMERA_HOST]
                {
                    foreach (var newport in OrderPorts(newPorts, _rtspFirstPorts, null)) //one try
                    {
                        if (ct.IsCancellationRequested || _cancelSearch)
                        {
                            // Cancellation inside a port loop returns null, unlike the
                            // between-window check, which returns the last result.
                            return null;
                        }
                        // Tries every enabled vendor template for this port in RTSP mode; a null
                        // return means no candidate succeeded or the search was cancelled.
                        result = DefineCameraProperties(cameraIp,
                                                        newport,
                                                        cameraUrl,
                                                        cameraLogin,
                                                        cameraPassword,
                                                        ct,
                                                        ShowProgressMethod,
                                                        list,
                                                        StreamMode.RTSP);
                        if (result != null && result.PathStatus == PathStatus.SUCCESS)
                        {
                            return result;
                        }
                        // An auth failure ends the RTSP tries for the rest of this window as well
                        // as the later ones.
                        if (result != null && result.PathStatus == PathStatus.AUTH_ERROR)
                        {
                            url_correct_cameraInfo = result;
                            break;
                        }
                    }
                }
                // If only RTSP was requested, the auth-error hit is final; otherwise MJPEG and
                // ONVIF still get their turn.
                if (url_correct_cameraInfo != null
                    && !searchForMjpgProgressive
                    && !searchForOnvif)
                {
                    return url_correct_cameraInfo;
                }
                if (searchForMjpgProgressive)
                {
                    // HTTP-style tries push the RTSP-related ports to the end and skip the default
                    // RTMP port entirely.
                    foreach (var newport in OrderPorts(newPorts, null, _httpBasedLastPorts))//one try
                    {
                        if (ct.IsCancellationRequested || _cancelSearch)
                        {
                            return null;
                        }
                        if (newport == Constants.PORT_DEFAULT_RTMP)
                        {
                            continue;
                        }
                        result = DefineCameraProperties(cameraIp,
                                                        newport,
                                                        cameraUrl,
                                                        cameraLogin,
                                                        cameraPassword,
                                                        ct,
                                                        ShowProgressMethod,
                                                        list,
                                                        StreamMode.MJPEG);
                        if (result != null && result.PathStatus == PathStatus.SUCCESS)
                        {
                            return result;
                        }
                    }
                }
                if (searchForOnvif)
                {
                    // ONVIF tries use the same order but skip the default RTSP port instead of the
                    // RTMP one.
                    foreach (var newport in OrderPorts(newPorts, null, _httpBasedLastPorts))//one try
                    {
                        if (ct.IsCancellationRequested || _cancelSearch)
                        {
                            return null;
                        }
                        if (newport == Constants.PORT_DEFAULT_RTSP)
                        {
                            continue;
                        }
                        result = DefineCameraProperties(cameraIp,
                                                        newport,
                                                        cameraUrl,
                                                        cameraLogin,
                                                        cameraPassword,
                                                        ct,
                                                        ShowProgressMethod,
                                                        list,
                                                        StreamMode.ONVIF);
                        if (result != null && result.PathStatus == PathStatus.SUCCESS)
                        {
                            return result;
                        }
                    }
                }
            }
            // The stored auth-error hit is returned only when the last attempt yielded null; a
            // non-null FAIL or NOT_FOUND result from the last attempt is returned instead.
            if (result == null && url_correct_cameraInfo != null)
            {
                return url_correct_cameraInfo;
            }
            return result;
        }

        /// <summary>
        /// AC5.5: Returns the first successful CameraProperties as soon as it is found,
        /// without waiting for the remaining parallel tasks of the batch.
        /// </summary>
        private CameraProperties DefineCameraProperties(string cameraIp,
                                                        int cameraPort,
                                                        string cameraUrl,
                                                        string cameraLogin,
                                                        string cameraPassword,
                                                        System.Threading.CancellationToken ct,
                                                        Action<int?, int?, Tuple<int, String, PathStatus>, String> ShowProgressMethod,
                                                        IEnumerable<XElement> list,
                                                        Const.StreamMode streamMode)
        {
            // Each entry is {vendor name, expanded URL}, collected first so the checks can run in
            // fixed-size parallel batches.
            IList<String[]> pathsList = new List<String[]>();
            // fixed  single-step duration for checking possible path min 100 max 1000 ms
            int step_msec = 1000;
            // Host text for the templates: the bare host when no port is given, otherwise
            // host:port, e.g. "cam1" with 8080 becomes "cam1:8080".
            string camIp = cameraIp + (cameraPort == 0 ? "" : ":" + cameraPort.ToString());
            foreach (var xItem in list)
            {
                if (ct.IsCancellationRequested || _cancelSearch)
                {
                    return null;
                }
                // Vendors whose IsEnabled text, trimmed and lower-cased, equals "false" are
                // skipped; any other value counts as enabled.
                if (xItem.Element("IsEnabled").Value.Trim().ToLower() != "false")
                {
                    string cameraType = xItem.Element("Name").Value;
                    string pathTryout = null;
                    // The template element is named after the stream mode in upper case, e.g.
                    // RTSP, so vendors without that element are skipped for this mode.
                    XElement xStreamMode = xItem.Element(streamMode.ToString().ToUpper());
                    if (xStreamMode != null)
                    {
                        if (xStreamMode.Value != null)
                        {
                            // A template that puts its own port after the host would produce
                            // host:port:port once a port is in camIp, so it is skipped whenever a
                            // port is given.
                            if (cameraPort != 0 && xStreamMode.Value.Contains("[CAMERA_HOST]:"))
                            {//mismatch
                                continue;
                            }

                            // Placeholders are replaced with plain text substitution; credentials
                            // go into the URL unescaped.
                            pathTryout = xStreamMode.Value
                                .Replace("[CAMERA_HOST]", camIp)
                                .Replace("[USERNAME]", cameraLogin)
                                .Replace("[PASSWORD]", cameraPassword);
                            pathsList.Add(new String[] { cameraType, pathTryout });
                        }
                    }
                    if (ct.IsCancellationRequested || _cancelSearch)
                    {
                        return null;
                    }
                }
            }
            // Batch count is the ceiling of candidates over batch size. Example: 25 candidates at
            // 10 per batch gives batches of 10, 10 and 5.
            for (int i = 0; i < Math.Ceiling(1f * pathsList.Count / Constants.CONNECTIONS_ONE_TIME_SEARCH); i++)
            {
                IList<Task<CameraProperties>> tasksList = new List<Task<CameraProperties>>();
                for (int k = i * Constants.CONNECTIONS_ONE_TIME_SEARCH; k < (i + 1) * Constants.CONNECTIONS_ONE_TIME_SEARCH && k < pathsList.Count; k++)
                {
                    if (ct.IsCancellationRequested || _cancelSearch)
                    {
                        return null;
                    }
                    String cameraType = pathsList[k][0];
                    String pathTryout = pathsList[k][1];
                    if (pathTryout != null)
                    {
                        // Each candidate runs in its own task with askPassword true, so a 401/403
                        // is reported as AUTH_ERROR rather than FAIL.
                        var newTask = Task<CameraProperties>
                            .Factory
                            .StartNew(() => CheckProperties(cameraIp,
                                                            cameraPort,
                                                            pathTryout,
                                                            cameraLogin,
                                                            cameraPassword,
                                                            cameraIp,
                                                            cameraType,
                                                            streamMode,
                                                            true,
                                                            AuthorizationScheme.HtFulsec,
                                                            ct), ct);
                        // Opens a progress row under the task id with UNDEFINED status; later
                        // rounds update that same row.
                        ShowProgressMethod.Invoke(
                            null,
                            null,
                            Tuple.Create(newTask.Id, pathTryout, PathStatus.UNDEFINED),
                              cameraPort > 0 ? string.Format(Resources.PathFinder_CheckingStreamOnPort, streamMode.ToString(), cameraPort.ToString()) :
                                               string.Format(Resources.PathFinder_CheckingStreamOnDefaultPort, streamMode.ToString()));
                        tasksList.Add(newTask);
                    }
                }
                bool allCompletedSuccessfully = false;
                bool allCompletedCanceled = false;
                int counter = 0;
                do
                {
                    try
                    {
                        Task[] tasks = tasksList.ToArray();
                        // Polls in one-second slices. WaitAll returns true only when every task
                        // has finished and throws OperationCanceledException if the token fires
                        // during the wait.
                        allCompletedSuccessfully = Task.WaitAll(tasks, step_msec, ct);
                        allCompletedCanceled = ct.IsCancellationRequested;
                        foreach (var task in tasksList)
                        {
                            if (ct.IsCancellationRequested || _cancelSearch)
                            {
                                return null;
                            }
                            // Finished tasks are re-reported on every polling round, which keeps
                            // the row current.
                            if (task.Status == TaskStatus.RanToCompletion)
                            {
                                ShowProgressMethod.Invoke(null, null,
                                                          Tuple.Create(task.Id, task.Result.Path, task.Result.PathStatus),
                                                          null);
                            }
                            else if (counter == Constants.NETWORK_TASK_TIMEOUT / step_msec)
                            {
                                ShowProgressMethod.Invoke(null, null,
                                                          Tuple.Create(task.Id, string.Empty, PathStatus.FAIL),
                                                          null);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the polling loop after the checks below.
                        allCompletedCanceled = true;
                    }
                    catch (Exception ex)
                    {
                    }
                    // AC5.5: Return first successful result immediately — no waiting for remaining parallel tasks
                    try
                    {
                        foreach (var task in tasksList)
                        {
                            if (ct.IsCancellationRequested || _cancelSearch)
                            {
                                return null;
                            }
                            // The first SUCCESS in task-list order is returned at once. The
                            // remaining tasks of the batch are not cancelled and keep running.
                            if (task.Status == TaskStatus.RanToCompletion && task.Result != null
                                && task.Result.PathStatus == PathStatus.SUCCESS)
                            {
                                return task.Result;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    // For RTSP an auth-error candidate is returned only after the whole batch has
                    // finished, so a SUCCESS in the same batch takes precedence.
                    if ((allCompletedSuccessfully && streamMode == Const.StreamMode.RTSP))
                    {
                        foreach (var task in tasksList)
                        {
                            if (task.Status == TaskStatus.RanToCompletion && task.Result != null
                                && task.Result.PathStatus == PathStatus.AUTH_ERROR)
                            {
                                return task.Result;
                            }
                        }
                    }
                }
                // Polling stops when all tasks finish, on cancellation, or after the timeout
                // rounds; the next batch then starts even if tasks from this one are still
                // running.
                while (!allCompletedSuccessfully
                    && !allCompletedCanceled
                    && counter++ < (Constants.NETWORK_TASK_TIMEOUT / step_msec));
            }
            // Nothing succeeded. For MJPEG and ONVIF, auth errors are not returned from here
            // either.
            return null;
        }

        /// <summary>
        /// Builds a CameraProperties for one candidate URL and sets its PathStatus with the check
        /// matching streamMode. askPassword decides whether a refusal becomes AUTH_ERROR or FAIL.
        /// Always returns a non-null object, since every exception is turned into FAIL.
        /// </summary>
        private CameraProperties CheckProperties(string cameraIp,
                                                 int cameraPort,
                                                 string pathTryout,
                                                 string cameraLogin,
                                                 string cameraPassword,
                                                 string cameraName,
                                                 string cameraType,
                                                 StreamMode streamMode,
                                                 bool askPassword,
                                                 AuthorizationScheme authorizationScheme,
                                                 System.Threading.CancellationToken ct)
        {
            CameraProperties cameraProperties = new CameraProperties
            {
                IP = cameraIp,
                Port = cameraPort,
                Path = pathTryout,
                AuthLogin = cameraLogin,
                AuthPassword = cameraPassword,
                Name = cameraName,
                Type = cameraType,
                OrderNum = -1,
                StreamMode = streamMode,
                ArchiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition),
                AuthorizationScheme = authorizationScheme,
                IsEnabled = true
            };

            try
            {
                if (cameraProperties.StreamMode == StreamMode.MJPEG)
                {
                    // First a status check of the URL; only an OK answer leads to reading the
                    // stream itself.
                    HttpStatusCode statusCode = MediaUtils.RemoteUrlExists(cameraProperties);
                    switch (statusCode)
                    {
                        case System.Net.HttpStatusCode.Unauthorized:
                        case System.Net.HttpStatusCode.Forbidden:
                            if (askPassword)
                            {
                                cameraProperties.PathStatus = PathStatus.AUTH_ERROR;
                            }
                            else
                            {
                                cameraProperties.PathStatus = PathStatus.FAIL;
                            }
                            break;
                        case System.Net.HttpStatusCode.OK:
                            // The last argument asks the MJPEG check to use basic authentication
                            // only when the scheme is HtBasic.
                            if (MjpegDecoder.CheckStream(cameraProperties.Path,
                                                         cameraProperties.AuthLogin,
                                                         cameraProperties.AuthPassword,
                                                         cameraProperties.AuthorizationScheme == AuthorizationScheme.HtBasic) == true)
                            {
                                cameraProperties.PathStatus = PathStatus.SUCCESS;
                            }
                            else
                            {
                                cameraProperties.PathStatus = PathStatus.FAIL;
                            }
                            break;
                        default:
                            cameraProperties.PathStatus = PathStatus.FAIL;
                            break;
                    }
                }
                else if (cameraProperties.StreamMode == StreamMode.RTSP)
                {
                    // ffprobe runs under the same token, so cancelling the search also stops it.
                    FFprobeChecker checker = new FFprobeChecker(ct);
                    int mediaInfo = checker.CheckMediaExists(cameraProperties.Path);
                    // Only "no video" and "access denied" are failures. Every other return code,
                    // including unrecognized ones, counts as success.
                    if (mediaInfo == FFprobeChecker.RTSP_NO_VIDEO)
                    {
                        cameraProperties.PathStatus = PathStatus.FAIL;
                    }
                    else if (mediaInfo == FFprobeChecker.RTSP_ACCESS_DENIED)
                    {
                        if (askPassword)
                        {
                            cameraProperties.PathStatus = PathStatus.AUTH_ERROR;
                        }
                        else
                        {
                            cameraProperties.PathStatus = PathStatus.FAIL;
                        }
                    }
                    else
                    {
                        cameraProperties.PathStatus = PathStatus.SUCCESS;
                        if (checker != null && checker.IsUdpDetected)
                        {
                            // Records UDP transport when the checker reports it detected UDP;
                            // otherwise the default transport stays.
                            cameraProperties.TransportProtocol = Const.TransportProtocol.UDP;
                        }
                        // Audio count is set only for the two known video codes; other success
                        // codes leave the default count.
                        if (mediaInfo == FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND)
                        {
                            cameraProperties.AudioTracksCounter = 0;
                        }
                        else if (mediaInfo == FFprobeChecker.RTSP_VIDEO_SOUND)
                        {
                            cameraProperties.AudioTracksCounter = 1;
                        }
                    }
                }
                else if (cameraProperties.StreamMode == StreamMode.ONVIF)
                {
                    using (OnvifEngine onvifEngine = new OnvifEngine(cameraProperties.Path,
                                                                     cameraProperties.AuthLogin,
                                                                     cameraProperties.AuthPassword,
                                                                     null))
                    {
                        Task<Dictionary<String, String>> newTask = onvifEngine.GetDeviceProperties();
                        // Waits at most COMMON_HTTP_DELAY or until cancellation; cancellation
                        // throws and ends in the generic catch as FAIL.
                        newTask.Wait(Const.COMMON_HTTP_DELAY, ct);
                        if (newTask.IsFaulted || newTask.IsCanceled)
                        {
                            Logger.Error(newTask.Exception);
                            cameraProperties.PathStatus = PathStatus.FAIL;
                        }
                        else
                        {
                            Dictionary<String, String> camProps = newTask.Result;
                            if (camProps != null && camProps.Count > 0 && camProps.ContainsKey("stream_uri") && camProps["stream_uri"] != null)
                            {
                                cameraProperties.Type = camProps["name"];
                                cameraProperties.PathStatus = PathStatus.SUCCESS;
                                int audioTracksCounter;
                                // The track count is kept only when "audio_sources" is present and
                                // parses as an integer.
                                if ((camProps["audio_sources"] != null) && int.TryParse(camProps["audio_sources"], out audioTracksCounter))
                                {
                                    cameraProperties.AudioTracksCounter = audioTracksCounter;
                                }
                            }
                            else
                            {
                                cameraProperties.PathStatus = PathStatus.FAIL;
                            }
                        }
                    }
                }
                else
                {
                    // An unsupported mode is turned into FAIL by the generic catch below.
                    throw new Exception("Stream handler is not set");
                }
            }
            catch (WebException webEx)
            {
                // Classification relies on the exception message containing the status code text.
                if (webEx.Message.Contains("401") || webEx.Message.Contains("403"))
                {
                    if (askPassword)
                        cameraProperties.PathStatus = PathStatus.AUTH_ERROR;
                    else cameraProperties.PathStatus = PathStatus.FAIL;
                }
                else if (webEx.Message.Contains("404"))
                {
                    cameraProperties.PathStatus = PathStatus.FAIL;
                }
                else if (cameraProperties.StreamMode == StreamMode.MJPEG && cameraProperties.AuthorizationScheme != AuthorizationScheme.HtBasic
                  && webEx.Message.Contains("The underlying connection was closed: The connection was closed unexpectedly."))
                {
                    cameraProperties = CheckProperties(cameraIp,
                                                       cameraPort,
                                                       pathTryout,
                                                       cameraLogin,
                                                       cameraPassword,
                                                       cameraName,
                                                       cameraType,
                                                       streamMode,
                                                       askPassword,
                                                       AuthorizationScheme.HtBasic,
                                                       ct);
                }
                else
                {
                    cameraProperties.PathStatus = PathStatus.FAIL;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including cancellation or an unsupported mode, becomes FAIL.
                cameraProperties.PathStatus = PathStatus.FAIL;
            }
            return cameraProperties;
        }

        /// <summary>
        /// AC5.1: Per-step parallel probing of a window of PORTS_ONE_TIME_SEARCH ports from
        /// PORTS_TRY_SCAN_ORDERED; a user-set port outside that list is probed on the first step.
        /// </summary>
        private IList<int> SearchForOpenPorts(string cameraIp,
                                              int userSetPort,
                                              System.Threading.CancellationToken ct,
                                              Action<int?, int?, Tuple<int, String, PathStatus>, String> ShowProgressMethod,
                                              int step,
                                              IList<int> alreadyFoundPorts)
        {
            // Collects ports whose probe returned a non-negative value, in the order their results
            // are first seen.
            IList<int> openPorts = new List<int>();
            // fixed  single-step duration for checking possible path min 100 max 1000 ms
            int step_msec = 1000;
            string portLabel = Resources.PathFinder_PortLabel;
            // AC5.3: Reset scan timeout counter at the beginning of each scan step
            Interlocked.Exchange(ref _scanTimeoutCount, 0);

            // AC5.1: Compute the window slice based on the current step
            int windowStart = step * Constants.PORTS_ONE_TIME_SEARCH;
            // One ScanPort task per probed port; the list order matches scanPorts.
            IList<Task<int>> tasksList = new List<Task<int>>();

            // Compute remaining ports beyond the window, to honor PORTS_TRY_SCAN_ORDERED.Length
            var remaining = Constants.PORTS_TRY_SCAN_ORDERED.Length - windowStart;
            // A user port already in the ordered list is probed in its own window, so no extra
            // slot is reserved for it.
            bool userSetPortInScannedOrder = userSetPort > 0
                && Constants.PORTS_TRY_SCAN_ORDERED.Contains(userSetPort);
            // The last window may be short. Example: 45 ports at 20 per window, step 2: start 40,
            // remaining 5, so 5 tasks.
            var taskCount = remaining < Constants.PORTS_ONE_TIME_SEARCH ? remaining : Constants.PORTS_ONE_TIME_SEARCH;
            // If user set an explicit port not in the scanned order, reserve one more slot for it
            var extraPort = (userSetPort > 0 && !userSetPortInScannedOrder) ? 1 : 0;
            // One extra slot holds the user's custom port on the first step.
            int[] scanPorts = new int[taskCount + extraPort];
            for (int i = 0; i < scanPorts.Length; i++)
            {
                if (ct.IsCancellationRequested || _cancelSearch)
                {
                    return openPorts;
                }
                scanPorts[i] = Constants.PORTS_TRY_SCAN_ORDERED[windowStart + i];
            }
            // If user supplied a custom port not in scanned order, probe it first and move the first port to the end
            if (userSetPort > 0 && !userSetPortInScannedOrder)
            {
                // Moves the window's first port to the last slot and puts the user port first, so
                // slots [a, b, c, d] become [user, b, c, a].
                int swapIndex = scanPorts[0];
                scanPorts[0] = userSetPort;
                scanPorts[scanPorts.Length - 1] = swapIndex;
            }
            // Progress text: ports covered so far, total list length, and open ports found so far.
            ShowProgressMethod.Invoke(null, null, null,
                string.Format(Resources.PathFinder_ScanningPorts,
                    windowStart + scanPorts.Length,
                    Constants.PORTS_TRY_SCAN_ORDERED.Length,
                    alreadyFoundPorts.Count() + openPorts.Count()));

            foreach (int port in scanPorts)
            {
                if (ct.IsCancellationRequested || _cancelSearch)
                {
                    return openPorts;
                }
                // AC5.1: Start each ScanPort asynchronously via Task.Factory.StartNew
                int port1 = port;
                // Each task gets its own copy of the port for its lambda; the token only prevents
                // tasks that have not started yet.
                var newTask = Task<int>.Factory.StartNew(() => ScanPort(cameraIp, port1), ct);
                ShowProgressMethod.Invoke(null, null,
                    Tuple.Create(newTask.Id, string.Format(portLabel, port), PathStatus.UNDEFINED),
                    null);
                tasksList.Add(newTask);
            }
            bool allCompletedSuccessfully = false;
            bool allCompletedCanceled = false;
            int timeoutCounter = 0;
            do
            {
                try
                {
                    Task[] tasks = tasksList.ToArray();
                    // Same one-second polling as the path batches: true only when every probe has
                    // finished.
                    allCompletedSuccessfully = Task.WaitAll(tasks, step_msec, ct);
                    allCompletedCanceled = ct.IsCancellationRequested;
                }
                catch (OperationCanceledException)
                {
                    allCompletedCanceled = true;
                }
                catch (Exception ex)
                { }
                try
                {
                    foreach (var task in tasksList)
                    {
                        // Only the instance flag is checked here; token cancellation is handled by
                        // the loop condition.
                        if (_cancelSearch)
                        {
                            return openPorts;
                        }
                        // An open port is reported once, because from the next round on it is
                        // already in openPorts. Negative results are reported again on each round.
                        if (task.Status == TaskStatus.RanToCompletion && !openPorts.Contains(task.Result))
                        {
                            // AC5.1: ScanPort returns port when open, -port when closed,
                            // Const.ZERO_PORT when inconclusive
                            if (task.Result >= 0)
                                openPorts.Add(task.Result);
                            // Shows ZERO_PORT as 0 and a closed port without its minus sign; the
                            // row turns FOUND or NOT_FOUND by the sign.
                            int shownPort = task.Result == Constants.ZERO_PORT ? 0 : Math.Abs(task.Result);
                            ShowProgressMethod.Invoke(null, null,
                                Tuple.Create(task.Id,
                                    string.Format(portLabel, shownPort),
                                    task.Result < 0 ? PathStatus.NOT_FOUND : PathStatus.FOUND),
                                string.Format(Resources.PathFinder_ScanningPorts,
                                    windowStart + scanPorts.Length,
                                    Constants.PORTS_TRY_SCAN_ORDERED.Length,
                                    alreadyFoundPorts.Count() + openPorts.Count()));
                        }
                        else if (!task.IsCompleted && timeoutCounter == (Constants.NETWORK_TASK_TIMEOUT / step_msec))
                        {
                            ShowProgressMethod.Invoke(null, null,
                                Tuple.Create(task.Id, string.Empty, PathStatus.NOT_FOUND),
                                null);
                        }
                    }
                }
                catch (Exception ex)
                { }
            }
            // The loop also stops on the instance flag, which the path loops do not check in their
            // condition.
            while (!allCompletedSuccessfully
                && !allCompletedCanceled
                && !_cancelSearch
                && timeoutCounter++ < (Constants.NETWORK_TASK_TIMEOUT / step_msec));

            // AC5.3: If all scanned ports timed out on this step, mark host as unreachable
            if (_dnsResolveFailed || (tasksList.Count > 0 && _scanTimeoutCount >= tasksList.Count))
            {
                // The host counts as unreachable if any probe failed DNS resolution, or if every
                // probe of this step timed out. Example: 20 tasks with 20 timeouts sets the flag;
                // 19 timeouts and one refusal do not, and cached verdicts never count as timeouts.
                _hostUnreachable = true;
            }
            return openPorts;
        }

        /// <summary>
        /// AC5.1/AC5.3: Synchronous port scan with verdict caching.
        /// Returns port if open, -port if closed or inconclusive (timeout/DNS),
        /// Const.ZERO_PORT instead of -0 for port 0.
        /// </summary>
        private int ScanPort(string host, int port)
        {
            // AC5.3: Check cache first
            int cached;
            // A cached verdict skips the network entirely and does not count toward the step's
            // timeouts.
            if (TryGetPortVerdict(host, port, out cached))
            {
                return cached;
            }

            // A fresh TcpClient per probe, disposed on every exit path by the using block.
            using (TcpClient tcpClient = new TcpClient())
            {
                try
                {
                    var asyncResult = tcpClient.BeginConnect(host, port, null, null);
                    var waitHandle = asyncResult.AsyncWaitHandle;
                    // Waits SEARCH_TCP_DELAY milliseconds for the connect. On timeout the result
                    // is closed, counted and not cached, so the port is probed again next time.
                    bool connected = waitHandle.WaitOne(TimeSpan.FromMilliseconds(Constants.SEARCH_TCP_DELAY));
                    if (!connected)
                    {
                        Interlocked.Increment(ref _scanTimeoutCount);
                        return port == 0 ? Constants.ZERO_PORT : -port;
                    }
                    // EndConnect throws if the connect failed, for example when it was refused,
                    // and the catches below classify the failure.
                    tcpClient.EndConnect(asyncResult);
                    CachePortVerdict(host, port, true);
                }
                catch (SocketException socketEx) when (socketEx.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    // Only a refused connection is cached as closed, because it is a definite
                    // answer.
                    CachePortVerdict(host, port, false);
                    return port == 0 ? Constants.ZERO_PORT : -port;
                }
                catch (SocketException socketEx) when (socketEx.SocketErrorCode == SocketError.HostNotFound || socketEx.SocketErrorCode == SocketError.TryAgain)
                {
                    // A DNS failure sets the instance flag that makes SearchForOpenPorts mark the
                    // host unreachable; the verdict is not cached.
                    _dnsResolveFailed = true;
                    return port == 0 ? Constants.ZERO_PORT : -port;
                }
                catch (Exception ex)
                {
                    // Any other error reads as closed without caching, so a transient failure is
                    // retried on the next probe.
                    return port == 0 ? Constants.ZERO_PORT : -port;
                }
                return port;
            }
        }

        /// <summary>
        /// Nothing in this class clears the flag, so a cancelled instance stays cancelled.
        /// </summary>
        public void Cancel()
        {
            _cancelSearch = true;
        }
        /// <summary>
        /// Lets callers tell a cancelled search from one that simply found nothing.
        /// </summary>
        public bool IsCanceled
        {
            get { return _cancelSearch; }
        }
    }
}
