/*
 * Builds and caches an MJPEG-over-HTTP decoder per camera, and produces the ffmpeg argument line
 * that reads the camera's multipart JPEG stream and re-encodes it to MPEG-TS into a named pipe.
 * The same argument line can also push FLV copies to a cloud URL and to a remote receiver.
 * GetInstance consults a shared cache keyed by camera id and path before constructing, so settings
 * passed later never reach an existing instance. CheckStream separately probes a URL over HTTP and
 * reports whether JPEG data shows up in the body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using MediaStreamProcessor;

namespace MJPEGProcessor
{
    public class MjpegDecoder : MediaStreamDecoder
    {
        private bool _isBasicAuth;

        /// <summary>
        /// Private, so instances come only through GetInstance and are always registered in the
        /// cache.
        /// </summary>
        private MjpegDecoder(long cameraId, string path, bool isPaidMode, string username = null, string password = null,
            bool basicAuth = false, string streamToUrl = null, bool isFisheye = false, string remoteReceiverUrl = null, double forcedRestartIntervalMinutes = 0)
        {
            _cameraId = cameraId;
            _path = path;
            _username = username;
            _password = password;
            _isBasicAuth = basicAuth;
            _streamToCloudUrl = streamToUrl;
            IsFisheye = isFisheye;
            _remoteReceiverUrl = remoteReceiverUrl;
            _forcedRestartIntervalMinutes = forcedRestartIntervalMinutes;
            IsPaidMode = isPaidMode;
        }

        public static MediaStreamDecoder GetInstance(long cameraId, string path, bool paidMode, string username = null, string password = null,
            bool basicAuth = false, string streamToUrl = null, bool isFisheye = false, string remoteReceiverUrl = null, double forcedRestartIntervalMinutes = 0)
        {
            // The key combines camera id and path, so the same camera with a different path gets
            // its own decoder.
            MediaStreamDecoder decoder = MediaStreamDecoder.GetCachedDecoder(MediaStreamDecoder.GetCacheKey(cameraId, path));

            if (decoder == null)
            {
                decoder = new MjpegDecoder(cameraId, path, paidMode, username, password, basicAuth, streamToUrl, isFisheye, remoteReceiverUrl, forcedRestartIntervalMinutes);

                MediaStreamDecoder.AddDecoderToCache(decoder);
            }
            else
            {
                // On a cache hit the handlers of earlier callers are dropped, and every other
                // argument of this call is ignored.
                decoder.ClearEventHadlers();
            }

            return decoder;
        }

        protected override string CreateConnectionString(string streamPath)
        {
            var viewingQscale = ViewingQscale;
            var viewingFps = ViewingFps;
            // Placeholders: {0} adds an anullsrc lavfi input, {1} the reconnect delay (256), {2}
            // the quoted source, {3} quality, {4} frame rate, {5} is empty, {6} the pipe filter
            // chain, {7} the hwaccel mode and {8} the remote filter chain; -map 0:v keeps only the
            // camera video for the pipe.
            var fmt = "  -loglevel quiet " +
                "-err_detect careful " +
                "-rtbufsize 20M " +
                "-nostdin " +
                "-reconnect 1 -reconnect_at_eof 1 -reconnect_streamed 1 -reconnect_delay_max {1} " +
                "-use_wallclock_as_timestamps 1 -hwaccel {7} " +
                " -c:v mjpeg -f mpjpeg " +
                "-fflags +genpts+igndts -i \"{2}\" " +
                "{0}{3}{4}{5}{6} " +
                "-pix_fmt yuv420p " +
                "-c:v mpeg4 -tune zerolatency -preset ultrafast " +
                "-max_muxing_queue_size 1024 " +
                "-y -f mpegts " +
                "-movflags +faststart+frag_keyframe " +
                "-map 0:v -force_key_frames \"expr:eq(n,0)\" " +
                Utils.PipeAddress(PipedFrames.PipeName);

            // The cloud output reuses {3} and {6}, so it gets the same quality, rate and filters
            // as the pipe output.
            if (!string.IsNullOrEmpty(_streamToCloudUrl))
            {
                // Matching is case-insensitive through ToLower; hosts containing these names get
                // the flv codec, while any other URL gets h264, both with a keyframe every 120
                // frames.
                if (_streamToCloudUrl.ToLower().Contains("youtube") || _streamToCloudUrl.ToLower().Contains("fb.com") || _streamToCloudUrl.ToLower().Contains("facebook.com"))
                {
                    // Double quotes in the URL become %22 so they cannot close the quoted argument
                    // early.
                    fmt += " {3} -c:v flv -pix_fmt yuv420p {6} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 -flush_packets 1 -muxdelay 0 " +
                           "\"" + _streamToCloudUrl.Replace("\"", "%22") + "\"";
                }
                else
                {
                    fmt += " {3} -c:v h264 -pix_fmt yuv420p {6} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 -flush_packets 1 -muxdelay 0 " +
                           "\"" + _streamToCloudUrl.Replace("\"", "%22") + "\"";
                }
            }

            // The remote output uses chain {8}, which adds scalePart (the resolution ratio or the
            // DEMO overlay), and forces a keyframe every 30 frames.
            if (!string.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked)
            {
                fmt += " -c:v h264 -pix_fmt yuv420p " +
                       "{8} " +
                       "-analyzeduration 1000000 -probesize 1000000 " +
                       "-f flv -keyint_min 30 -g 30 -rtmp_live live -rtmp_buffer 1000 -flush_packets 1 -muxdelay 0 " +
                       "\"" + _remoteReceiverUrl.Replace("\"", "%22") + "\"";
            }

            // Rebuilds timestamps from wall-clock time elapsed since the stream started, so frames
            // keep real-time spacing.
            string timeSetPart = @"settb=intb,setpts='(RTCTIME - RTCSTART)/(TB * 1000000)'";

            string fisheyePart = IsFisheye ? "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb'" : string.Empty;


            string scalePart;
            if (IsPaidMode)
            {
                // Example: a ratio of 0.5 gives "scale='iw*0.5:-1'", and a comma-decimal culture's
                // "0,5" is rewritten to "0.5"; a ratio of 1 or a ratio of 0 or less adds no
                // scaling.
                scalePart = ViewingResolutionRatio > 0 && ViewingResolutionRatio != 1
                    ? "scale='iw*" + ViewingResolutionRatio.ToString().Replace(',', '.') + ":-1':flags=fast_bilinear"
                    : string.Empty;
            }
            else
            {
                // Without paid mode, output is cut to 320 pixels wide with "DEMO" drawn centred.
                scalePart = "scale='320:-1':flags=fast_bilinear, drawtext=fontfile='Tahoma\\:style=Bold':text='DEMO':fontcolor=white:fontsize=42:x=(w-text_w)/2:y=(h-text_h)/2";
            }

            // Quality and frame rate are both left out when viewingFps is 0 or less; chain {6}
            // caps width at 4096 and uses -2 to keep the height even, and hwaccel becomes none
            // while the system is locked.
            var actualFmt = string.Format(fmt, new object[]{
                " -f lavfi -i anullsrc ", 256, streamPath == null ? null : streamPath.Replace("\"", "%22"),
                viewingFps <= 0 ? string.Empty : " -q:v " + viewingQscale,
                viewingFps <= 0 ? string.Empty : " -r " + viewingFps,
                string.Empty, " -vf \"scale='min(4096,iw)':-2" + (string.IsNullOrEmpty(timeSetPart) ? string.Empty : ", " + timeSetPart) + (string.IsNullOrEmpty(fisheyePart) ? string.Empty : ", " + fisheyePart) + "\"",
                Utils.IsSystemLocked() ? " none " : " auto ",
                " -vf \"" + timeSetPart + (string.IsNullOrEmpty(fisheyePart) ? string.Empty : ", " + fisheyePart) + (string.IsNullOrEmpty(scalePart) ? string.Empty : ", " + scalePart) + "\""
            });

            return actualFmt;
        }

        public static bool CheckStream(string mediaPath, string username, string password, bool isBasicAuth)
        {
            // Outside the try block, so a malformed path throws to the caller instead of returning
            // false.
            var uri = new Uri(mediaPath);

            var check = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                // On .NET the response stream has no ReadTimeout: the request bounds each read.
                request.ReadWriteTimeout = Utils.NetConnectionTimeout;


                request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
                {
                    // The credential answers server challenges, while with isBasicAuth the header
                    // is also sent up front; for user "a" and password "b" the bytes of "a:b"
                    // encode to "YTpi".
                    request.Credentials = new NetworkCredential(username, password);
                    if (isBasicAuth)
                    {
                        string usernamePassword = string.Format("{0}:{1}", username, password);
                        string base64UsernamePassword = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1")
                            .GetBytes(usernamePassword));
                        request.Headers.Add("Authorization", "Basic " + base64UsernamePassword);
                    }
                }

                // Any failure in the request or response, including a timeout, is caught below and
                // leaves the result false.
                using (var resp = request.GetResponse())
                {
                    check = CheckResponse(resp);

                }
            }
            catch (Exception)
            {

            }
            return check;

        }

        /// <summary>
        /// Reads up to 173 chunks of 200 KiB each and returns true at the first chunk containing
        /// the JPEG header; any exception yields false.
        /// </summary>
        private static bool CheckResponse(WebResponse resp)
        {
            try
            {
                var str = resp.Headers["Content-Type"];
                // A multipart stream is expected to carry a boundary= parameter, so a non-empty
                // Content-Type without '=' is rejected, while a missing header still passes.
                if (!string.IsNullOrEmpty(str) && !str.Contains("="))
                {
                    return false;
                }

                using (var stream = resp.GetResponseStream())
                {
                    using (var binaryReader = new BinaryReader(stream))
                    {
                        for (var i = 0; i < 173; i++)
                        {
                            var imageData = binaryReader.ReadBytes(200 * 1024);
                            if (imageData == null)
                            {
                                return false;
                            }

                            if (Utils.Find(imageData, Constants.JPEG_HEADER) != -1)
                            {
                                return true;
                            }

                        }
                    }
                }

            }
            catch (Exception)
            {

            }
            return false;
        }

    }
}
