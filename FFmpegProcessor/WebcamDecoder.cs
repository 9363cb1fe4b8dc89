/*
 * Builds the ffmpeg argument string for a local DirectShow camera with an optional audio device,
 * and hands out one decoder per camera and path through the shared decoder cache.
 * CreateConnectionString encodes H.264 into the frames pipe and optionally adds a cloud stream and
 * a remote receiver output. It then fills the numbered placeholders from one list whose order must
 * match.
 */
using Monitoring;
using MediaStreamProcessor;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

namespace FFmpegProcessor
{
    public class WebcamDecoder : MediaStreamDecoder
    {
        /// <summary>
        /// DirectShow audio device name. When it is set, it is joined to the video input as
        /// audio="..." and the silent lavfi source is dropped.
        /// </summary>
        private string _soundSource;

        private WebcamDecoder(long id, string path, bool hasAudio, string cloudStream, bool isVideoConversionEnabled, bool isFisheye, string remoteReceiverUrl = null, string soundSource = null, double forcedRestartIntervalMinutes = 0)
        {
            _cameraId = id;
            _path = path;
            IsSoundEnabled = hasAudio;
            _streamToCloudUrl = cloudStream;
            IsVideoConversionEnabled = isVideoConversionEnabled;
            IsFisheye = isFisheye;
            _remoteReceiverUrl = remoteReceiverUrl;
            _soundSource = soundSource;
            _forcedRestartIntervalMinutes = forcedRestartIntervalMinutes;
        }

        /// <summary>
        /// On a cache hit the existing decoder is returned with its handlers cleared, and these
        /// arguments are not applied.
        /// </summary>
        public static MediaStreamDecoder GetInstance(long cameraId, string path, bool hasAudio, string cloudStream, bool isVideoConversionEnabled, bool isFisheye, string remoteReceiverUrl = null, string soundSource = null, double forcedRestartIntervalMinutes = 0)
        {
            MediaStreamDecoder decoder = GetCachedDecoder(GetCacheKey(cameraId, path));
            if (decoder == null)
            {
                decoder = new WebcamDecoder(cameraId, path, hasAudio, cloudStream, isVideoConversionEnabled, isFisheye, remoteReceiverUrl, soundSource, forcedRestartIntervalMinutes);
                AddDecoderToCache(decoder);
            }
            else
            {
                decoder.ClearEventHadlers();
            }

            return decoder;
        }

        /// <summary>
        /// Same escaping as in RtspDecoder and FFprobeChecker.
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
            int viewingQscale = ViewingQscale;
            int viewingFps = ViewingFps;
            int playingAudioQscale = PlayingAudioQscale;
            int recordingQscale = RecordingQscale;

            if (string.IsNullOrEmpty(streamPath) == false)
            {
                // Removes the webcam prefix wherever it occurs, leaving the DirectShow device
                // name.
                streamPath = streamPath.Replace(IpCameraViewer.Tools.Static.Const.WEBCAMERA_PATH_PREFIX, string.Empty);
            }

            // {7} comes right after video="{1}", so the audio device extends the same dshow input.
            // {2} to {4} are always empty, and {5} is the filter of the pipe output.
            string command = " -loglevel quiet -err_detect ignore_err -nostdin -hwaccel {6} -rtbufsize 50M -thread_queue_size 10240 -f dshow -fflags +genpts+igndts -flags low_delay -i video=\"{1}\"{7} " +
                             "{0} -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k -tune zerolatency -preset ultrafast {2}{3}{4}{5} " +
                             "-copyinkf -y -f mpegts -force_key_frames \"00:00:00\" -g 15 -movflags +faststart+frag_keyframe -map 0:v -map 0:a? " + Utils.PipeAddress(PipedFrames.PipeName);

            if (!string.IsNullOrEmpty(_streamToCloudUrl))
            {
                // YouTube and Facebook URLs get the flv codec and other URLs H.264; both reuse
                // filter {5}.
                if (_streamToCloudUrl.ToLower().Contains("youtube") ||
                    _streamToCloudUrl.ToLower().Contains("fb.com") ||
                    _streamToCloudUrl.ToLower().Contains("facebook.com"))
                    command = command + " -c:v flv -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" + EscapeQuotes(_streamToCloudUrl) + "\"";
                else
                    command = command + " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} -f flv -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 \"" + EscapeQuotes(_streamToCloudUrl) + "\"";
            }

            // The remote output goes through the tee muxer with onfail=ignore, so a failing
            // receiver does not stop the other outputs; it carries {5} and then {8}.
            if (!string.IsNullOrEmpty(_remoteReceiverUrl) && !IsRemoteViewBlocked)
                command = command + " -c:v h264 -pix_fmt yuv420p -c:a aac -ar 44100 -b:a 128k {5} {8} -keyint_min 120 -g 120 -rtmp_live live -rtmp_buffer 1000 -f tee -map 0:v -map 0:a? \"[f=flv:onfail=ignore]" + EscapeQuotes(_remoteReceiverUrl) + "\"";

            // Restamps frames from wall-clock time. RTCTIME - RTCSTART is in microseconds, so
            // dividing by TB * 1000000 gives timestamps in units of the time base.
            string viewingVideoFilterSetPts = "settb=intb,setpts='(RTCTIME - RTCSTART)/(TB * 1000000)'";

            string viewingVideoFilterFisheye = IsFisheye ? "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb'" : string.Empty;
            // A ratio of 0 or below, or exactly 1, keeps the size. Any other ratio scales the
            // width; for example, 0,5 in a culture with a decimal comma becomes iw*0.5.
            string viewingVideoFilterResolution = (ViewingResolutionRatio <= 0 || ViewingResolutionRatio == 1) ? string.Empty :
                                                                                 "scale='iw*" + ViewingResolutionRatio.ToString().Replace(',', '.') + ":-1':flags=fast_bilinear";

            // {8} differs from {5} only by the resolution scaling, so only the remote receiver
            // output is resized.
            List<object> parameters = new List<object> {
                !string.IsNullOrEmpty(_streamToCloudUrl) && string.IsNullOrEmpty(_soundSource) ? " -f lavfi -i anullsrc " : string.Empty, // без пустого фонового звука нет видео при применении фильтров
                EscapeQuotes(streamPath),
                string.Empty,
                string.Empty,
                string.Empty,
                " -vf \"" + viewingVideoFilterSetPts + (string.IsNullOrEmpty(viewingVideoFilterFisheye) ? string.Empty : ", " + viewingVideoFilterFisheye ) + "\"", 
                Utils.IsSystemLocked() ? " none " : " auto ",
                !string.IsNullOrEmpty(_soundSource) ? ":audio=\"" + EscapeQuotes(_soundSource) +"\"" : string.Empty,
                " -vf \"" + viewingVideoFilterSetPts + (string.IsNullOrEmpty(viewingVideoFilterFisheye) ? string.Empty : ", " + viewingVideoFilterFisheye) + (string.IsNullOrEmpty(viewingVideoFilterResolution) ? string.Empty : ", " + viewingVideoFilterResolution) + "\""
            };

            string result = string.Format(command, parameters.ToArray());

            Logger.Warning("connection string: " + result);
            return result;
        }
    }
}
