/*
 * Builds the ffmpeg argument string for an RTSP or other network stream and hands out one decoder
 * per camera and path through the shared decoder cache. CreateConnectionString puts together a
 * composite format string, adding optional outputs for sound, a cloud stream and a remote
 * receiver. It then fills every numbered placeholder from one parameter list, so each placeholder
 * number must match its position in that list.
 */
using Monitoring;
using MediaStreamProcessor;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Text;
using System;

namespace FFmpegProcessor
{
    public class RtspDecoder : MediaStreamDecoder
    {
        private RtspDecoder(long cameraId, string path, bool isPaidMode, string profileName, string username = null, string password = null,
            bool isUdp = false, bool isSoundEnabled = false, string streamToUrl = null, bool videoConversionEnabled = true, bool isFisheye = false, string remoteReceiverUrl = null, double forcedRestartIntervalMinutes = 0)
        {
            _cameraId = cameraId;
            _path = path;
            _username = username;
            _password = password;
            IsUdpOnlyTransport = isUdp;
            IsSoundEnabled = isSoundEnabled;
            _profileName = profileName;
            _streamToCloudUrl = streamToUrl;
            IsVideoConversionEnabled = videoConversionEnabled;
            IsFisheye = isFisheye;
            IsPaidMode = isPaidMode;
            _remoteReceiverUrl = remoteReceiverUrl;
            _forcedRestartIntervalMinutes = forcedRestartIntervalMinutes;
        }

        /// <summary>
        /// A cached decoder for the same camera id and path is returned with its event handlers
        /// cleared; the other arguments are used only when a new decoder is created.
        /// </summary>
        public static MediaStreamDecoder GetInstance(long cameraId, string path, bool isPaidMode, string profileName, string username = null, string password = null,
            bool isUdp = false, bool isSoundEnabled = false, string streamToUrl = null, bool videoConversionEnabled = true, bool isFisheye = false, string remoteReceiverUrl = null, double forcedRestartIntervalMinutes = 0)
        {
            MediaStreamDecoder decoder = GetCachedDecoder(GetCacheKey(cameraId, path));
            if (decoder == null)
            {
                decoder = new RtspDecoder(cameraId, path, isPaidMode, profileName, username, password, isUdp, isSoundEnabled,
                                          streamToUrl, videoConversionEnabled, isFisheye, remoteReceiverUrl,
                                          forcedRestartIntervalMinutes: forcedRestartIntervalMinutes);
                AddDecoderToCache(decoder);
            }
            else
            {
                decoder.ClearEventHadlers();
            }

            return decoder;
        }

        /// <summary>
        /// Same escaping as FFprobeChecker.EscapeQuotes: a quote gets its preceding backslashes
        /// doubled plus one, and trailing backslashes are doubled.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            if (value == null) return null;

            // Экранирование для аргумента в кавычках по правилам разбора командной строки Windows.
            var sb = new StringBuilder(value.Length + 8);
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }

                backslashes = 0;
            }

            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        protected override string CreateConnectionString(string streamPath)
        {
            // Проверяем начинается ли с rtsp, если да, то даже если основной поток не rtsp, все равно
            // добавим доп. инфу для rtsp
            bool isRtsp = streamPath.ToLower().StartsWith("rtsp");

            int viewingQscale = ViewingQscale;
            int viewingFps = ViewingFps;
            int playingAudioQscale = PlayingAudioQscale;

            // Main output: MPEG-TS into the frames pipe. Positions {5} to {7} are always empty,
            // and {9} and {12} are the two video filter forms built below.
            string command = " -loglevel quiet {0} {2} {3} -err_detect ignore_err -rtbufsize 50M -thread_queue_size 10240 -nostdin -hwaccel {10} " +
                             "-fflags +genpts+igndts {13} -analyzeduration 10000000 -probesize 10000000 -flags low_delay -i \"{4}\"  " +
                             "{1} -c:v {11} -map 0:v -map 0:a? -tune zerolatency -preset ultrafast {5}{6}{7}{8}{9} " +
                             "-max_muxing_queue_size 4096 -copyinkf -y -f mpegts " + Utils.PipeAddress(PipedFrames.PipeName);

            // Second output, audio only, as MP3 into the sound pipe, with PlayingAudioQscale as
            // the quality.
            if (IsSoundEnabled)
            {
                command = command + " -vn -f mp3 -codec:a libmp3lame -map 0:a? -q:a " + playingAudioQscale.ToString() +
                                    " -max_muxing_queue_size 4096 -tune zerolatency -y " + Utils.PipeAddress(PipedSound.PipeName);
            }

            if (!string.IsNullOrEmpty(_streamToCloudUrl))
            {
                // YouTube and Facebook URLs get the flv video codec, while any other cloud URL
                // gets H.264 with no_duration_filesize. Both reuse {9}, so the fisheye filter also
                // applies to the cloud stream.
                if (_streamToCloudUrl.ToLower().Contains("youtube") ||
                    _streamToCloudUrl.ToLower().Contains("fb.com") ||
                    _streamToCloudUrl.ToLower().Contains("facebook.com"))
                    command = command + " -c:v flv -map 0:v -map 0:a? -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} -max_muxing_queue_size 1024 -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" + EscapeQuotes(_streamToCloudUrl) + "\"";
                else
                    command = command + " -c:v h264 -map 0:v -map 0:a? -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} -max_muxing_queue_size 1024 -f flv -flvflags no_duration_filesize" +
                                        " -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" + EscapeQuotes(_streamToCloudUrl) + "\"";
            }

            // The remote receiver output is added only while remote view is not blocked, and it
            // carries both {9} and {12}.
            if (!string.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked)
                command = command + " -c:v h264 -map 0:v -map 0:a? -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {9} {12} -max_muxing_queue_size 1024 -f flv -flvflags no_duration_filesize" +
                                    " -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 -flush_packets 1 -muxdelay 0 -ignore_unknown -copy_unknown \"" + EscapeQuotes(_remoteReceiverUrl) + "\"";

            // For fisheye cameras the v360 filter unwraps the image, preceded by fps=14 when a
            // viewing frame rate is set.
            string filter = IsFisheye
                            ? (viewingFps > 0 ? "fps=14, " : string.Empty) + "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb'"
                            : string.Empty;

            string paidResolutionFilter;
            if (IsPaidMode)
            {
                // The ratio scales the input width. Replace turns a culture's decimal comma into a
                // point, so 0,5 becomes iw*0.5; a ratio of 0 or below adds no scaling.
                paidResolutionFilter = (ViewingResolutionRatio <= 0 ? string.Empty : "scale='iw*" + ViewingResolutionRatio.ToString().Replace(',', '.') + ":-1':flags=fast_bilinear");
            }
            else
            {
                // Outside paid mode the image is scaled to 320 px wide, and DEMO is drawn in the
                // centre.
                paidResolutionFilter = "scale='320:-1':flags=fast_bilinear" +
                                       ", drawtext=fontfile='Tahoma\\:style=Bold':text='DEMO':fontcolor=white:fontsize=42:x=(w-text_w)/2:y=(h-text_h)/2";
            }            

            // The index in this list is the placeholder number. With NetConnectionTimeout at 5,
            // UDP or non-RTSP input gets -max_delay 5000 at {2}, and RTSP input gets -timeout
            // 20000 at {3}; RTSP over TCP gets -rtsp_transport tcp at {2} instead. {11} copies the
            // video unless UDP or fisheye forces an MPEG-2 re-encode at 3 Mbit/s, and {13} adds
            // nobuffer for paths containing /streaming/channels/.
            List<object> parameters = new List<object> {
                streamPath.ToLower().Contains(".sdp") ? "-use_wallclock_as_timestamps 1" : string.Empty,
                " -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=8000 ",
                IsUdpOnlyTransport || isRtsp == false ? " -max_delay " + (Utils.NetConnectionTimeout * 1000).ToString() + " " : "-rtsp_transport tcp ", // для TCP таймаут в мс не задается
                isRtsp ? "-timeout " + (4 * Utils.NetConnectionTimeout * 1000).ToString() : string.Empty,
                EscapeQuotes(streamPath),
                string.Empty,
                string.Empty,
                string.Empty,
                IsUdpOnlyTransport && isRtsp ?  " -buffer_size 10000 -reorder_queue_size 100 " : string.Empty, // only for udp
                string.IsNullOrEmpty(filter) ? string.Empty : " -vf \"" + filter + "\"",
                Utils.IsSystemLocked() ? " none " : " auto ",
                IsUdpOnlyTransport || IsFisheye ? " mpeg2video -b:v 3M " : " copy ",
                " -vf \"null" + (string.IsNullOrEmpty(filter) ? string.Empty : "," + filter) + (string.IsNullOrEmpty(paidResolutionFilter) ? string.Empty : ", " + paidResolutionFilter) + "\"",
                streamPath.ToLower().Contains("/streaming/channels/") ? " -fflags nobuffer " : string.Empty
            };

            string result = string.Format(command, parameters.ToArray());
            Logger.Warning("connection string: " + result);
            return result;
        }
    }
}
