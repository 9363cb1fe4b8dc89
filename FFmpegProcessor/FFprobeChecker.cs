/*
 * Runs ffprobe against a media path, RTSP URL or webcam name, parses its JSON report and answers
 * questions about the streams it found. Public calls go through GetFFprobeResult, which caches the
 * last parsed report per path and runs CheckMediaProperties on a pool thread under a 13-second
 * wait. That worker launches ffprobe up to twice, flipping the RTSP prefer_tcp flag between
 * attempts, and stores the parsed report in a shared field that CheckMediaExists and GetStreamInfo
 * then read. The instance tracks the running ffprobe process so that Dispose or a timeout can kill
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Monitoring;
using Newtonsoft.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FFmpegProcessor
{
    public class FFprobeChecker : IDisposable
    {
        /// <summary>
        /// Outer limit for one check, 13,000 ms. Each worker attempt may itself wait 10 s for the
        /// reads and another 10 s for exit, so this limit can end a check while the worker is still
        /// on its first attempt, and the result is then null.
        /// </summary>
        private static int RTSP_CONNECTION_ON_CHECK_TIMEOUT = 13 * 1000; 

        /// <summary>
        /// Result codes of CheckMediaExists: no video, video only, video with audio, and access
        /// refused.
        /// </summary>
        public static int RTSP_NO_VIDEO = 0;
        public static int RTSP_VIDEO_WITHOUT_SOUND = 1;
        public static int RTSP_VIDEO_SOUND = 2;
        public static int RTSP_ACCESS_DENIED = 3;

        /// <summary>
        /// The ffprobe process of the current attempt. The worker sets it on each attempt, and
        /// SafeDisposeProcess clears it only when it disposes that same process; Dispose and the
        /// timeout path kill through it.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Cache of the last report and the path it belongs to. A hit needs a matching path and a
        /// non-null report, so a failed check is run again on the next call.
        /// </summary>
        private RootFFprobeObject _ffprobeResult;
        private string _videoSource;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Set only by the parameterless constructor. The instance cancels and disposes it, while
        /// an external token is never cancelled here.
        /// </summary>
        private readonly CancellationTokenSource _internalCts;
        /// <summary>
        /// Guards the disposed flag and the moment a parsed report is stored.
        /// </summary>
        private readonly object _lockObject = new object();
        private bool _isDisposed = false;

        // Constructor without parameters - создает свой токен
        public FFprobeChecker()
        {
            _internalCts = new CancellationTokenSource();
            _cancellationToken = _internalCts.Token;
        }

        // Constructor with external token
        public FFprobeChecker(CancellationToken ct)
        {
            _cancellationToken = ct;
            _internalCts = null; // не владеем внешним токеном
        }

        public void Dispose()
        {
            if (_isDisposed) return;

            // The flag is checked again under the lock so that two concurrent Dispose calls do the
            // teardown only once.
            lock (_lockObject)
            {
                if (_isDisposed) return;
                _isDisposed = true;
            }

            // Cancelling first makes the worker loop and any wait in GetFFprobeResult stop before
            // the process is killed; with an external token this line does nothing.
            _internalCts?.Cancel();

            SafeDisposeProcess(_process);
            _internalCts?.Dispose();
        }

        public RootFFprobeObject GetFFprobeResult(string mediaPath)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(FFprobeChecker));

            // Once cancellation is requested, the call returns null without touching the cache.
            if (_cancellationToken.IsCancellationRequested)
                return null;

            // Проверяем кэш
            if (_videoSource == mediaPath && _ffprobeResult != null)
                return _ffprobeResult;

            // Clearing the report before the run means a failed or timed-out run leaves null,
            // never the report of the previous path.
            _videoSource = mediaPath;
            _ffprobeResult = null;

            // The worker writes _ffprobeResult itself and returns nothing; the task only signals
            // completion.
            var task = Task.Run(() => CheckMediaProperties(mediaPath, true), _cancellationToken);

            try
            {
                // Wait throws OperationCanceledException if the token fires during the wait, and
                // AggregateException if the task faults or is cancelled; both cases end in null.
                if (task.Wait(RTSP_CONNECTION_ON_CHECK_TIMEOUT, _cancellationToken))
                {
                    return _ffprobeResult;
                }
                else
                {
                    Logger.Error("FFprobe check timed out");
                    // After a timeout, an instance that owns its token stays cancelled, so every
                    // later call on it returns null at once; with an external token only the
                    // process is killed.
                    _internalCts?.Cancel();
                    SafeDisposeProcess(_process);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                Logger.DebugOut("FFprobe check was cancelled");
                return null;
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex =>
                {
                    Logger.Error("FFprobe check failed: " + ex.Message);
                    return true;
                });
                return null;
            }
        }

        /// <summary>
        /// Video plus audio gives 2 and video alone gives 1. Without video, an ffprobe error text
        /// containing 403 or 401 gives 3, and anything else, a null report included, gives 0. For
        /// example, streams [video, audio] yield RTSP_VIDEO_SOUND even when an error object is also
        /// present.
        /// </summary>
        public int CheckMediaExists(string mediaPath)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(FFprobeChecker));

            RootFFprobeObject mediaProperties = GetFFprobeResult(mediaPath);
            bool hasVideo = false;
            bool hasAudio = false;

            if (mediaProperties != null && mediaProperties.streams != null)
            {
                foreach (StreamInfo stream in mediaProperties.streams)
                {
                    if (stream.CodecType == "video")
                    {
                        hasVideo = true;
                    }
                    else if (stream.CodecType == "audio")
                    {
                        hasAudio = true;
                    }
                }
            }

            if (hasVideo && hasAudio)
                return RTSP_VIDEO_SOUND;
            else if (hasVideo && !hasAudio)
                return RTSP_VIDEO_WITHOUT_SOUND;
            else if (mediaProperties?.error?.Message?.Contains("403") == true ||
                     mediaProperties?.error?.Message?.Contains("401") == true)
                return RTSP_ACCESS_DENIED;
            else
                return RTSP_NO_VIDEO;
        }

        /// <summary>
        /// Worker for GetFFprobeResult: it makes at most two ffprobe attempts and, on success,
        /// stores the parsed report and IsUdpDetected under the lock. Failure shows only as
        /// _ffprobeResult staying null.
        /// </summary>
        private void CheckMediaProperties(string connectionString, bool isPreferTcp = true)
        {
            if (_isDisposed || _cancellationToken.IsCancellationRequested)
                return;

            int attempt = 0;

            // A second attempt follows a transport error in the output, a timeout or an exception
            // on the first; each of these first flips or clears isPreferTcp.
            while (attempt < 2 && !_cancellationToken.IsCancellationRequested)
            {
                Process process = null;
                string output = string.Empty;

                try
                {
                    attempt++;
                    // Lower-casing makes the scheme tests ignore case. The webcam Substring cuts
                    // by the prefix length, so the prefix is removed in any casing.
                    bool isRtsp = connectionString.ToLower().Contains("rtsp://");
                    bool isWebcam = connectionString.ToLower().StartsWith("webcam://");

                    string command;

                    if (isWebcam)
                    {
                        string cameraName = connectionString.Substring("webcam://".Length);
                        // The webcam name goes to DirectShow as video="name", and prefer_tcp is
                        // never added here.
                        command = $"-v quiet -print_format json -show_format -show_error -show_streams " +
                                  $"-f dshow -i video=\"{EscapeQuotes(cameraName)}\" -hide_banner";
                    }
                    else
                    {
                        // prefer_tcp is added only for RTSP URLs while isPreferTcp holds, so other
                        // paths get the same command on both attempts.
                        command = $"-v quiet -print_format json -show_format -show_error -show_streams " +
                                  $"{(isRtsp && isPreferTcp ? "-rtsp_flags prefer_tcp" : string.Empty)} " +
                                  $"\"{EscapeQuotes(connectionString)}\" -hide_banner";
                    }

                    process = new Process();
                    // Published before Start so that Dispose or the timeout path can kill this
                    // attempt.
                    _process = process;

                    process.StartInfo.FileName = MediaStreamProcessor.Constants.FFPROBE_PATH;
                    process.StartInfo.Arguments = command;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    if (!process.Start())
                    {
                        throw new InvalidOperationException("Failed to start ffprobe process");
                    }

                    // Асинхронно читаем stdout/stderr, чтобы не блокировать дочерний процесс,
                    // и ждём выход процесса с тайм-аутом.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    var readTask = Task.WhenAll(outputTask, errorTask);

                    // Goes on if both streams are read within 10 s; otherwise it waits up to
                    // another 10 s for exit. Only when both waits fail does the attempt count as a
                    // timeout.
                    if (Task.WhenAny(readTask, Task.Delay(10000)).Result == readTask || process.WaitForExit(10000))
                    {
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            SafeDisposeProcess(process);
                            return;
                        }

                        // A read still pending or faulted yields an empty string instead of
                        // blocking on Result.
                        output = outputTask.Status == TaskStatus.RanToCompletion ? outputTask.Result : string.Empty;
                        string error = errorTask.Status == TaskStatus.RanToCompletion ? errorTask.Result : string.Empty;

                        // Проверка на ошибки, связанные с RTSP-транспортом.
                        string combinedOut = output + error;
                        // A match on any of these texts in stdout or stderr on the first attempt,
                        // while prefer_tcp was on, triggers one retry without it. On the second
                        // attempt the texts are ignored and the output is parsed as it is.
                        if ((combinedOut.Contains("Invalid data found") ||
                             combinedOut.Contains("rtsp_transport not found") ||
                             combinedOut.Contains("#0 does not contain any stream") ||
                             combinedOut.Contains("Nonmatching transport") ||
                             combinedOut.Contains("Unrecognized option 'rtsp_transport") ||
                             combinedOut.Contains("Invalid data found when processing input") ||
                             combinedOut.Contains("461 Unsupported")) && isPreferTcp && attempt < 2)
                        {
                            isPreferTcp = false;
                            SafeDisposeProcess(process);
                            continue; // Пробуем снова без prefer_tcp
                        }

                        // IsUdpDetected is true when the stored report came from a run without
                        // prefer_tcp, whether the flag was cleared after a transport error or
                        // flipped after a timeout or exception.
                        lock (_lockObject)
                        {
                            ParseJson(output);
                            IsUdpDetected = !isPreferTcp;
                        }

                        SafeDisposeProcess(process);
                        return;
                    }
                    else
                    {
                        SafeDisposeProcess(process);

                        // After a first-attempt timeout the flag is flipped and the command
                        // retried. A second timeout throws, and the final catch logs it.
                        if (attempt < 2)
                        {
                            isPreferTcp = !isPreferTcp;
                            continue;
                        }
                        else
                        {
                            throw new TimeoutException("FFprobe process timed out");
                        }
                    }
                }
                catch (Exception ex) when (attempt < 2 && !_cancellationToken.IsCancellationRequested)
                {
                    // This catch applies only before the last attempt and while not cancelled, so
                    // it logs and lets the loop retry with the opposite transport flag.
                    SafeDisposeProcess(process);
                    isPreferTcp = !isPreferTcp;
                    Logger.Error($"FFprobe attempt {attempt} failed: {ex.Message}");
                }
                catch (OperationCanceledException)
                {
                    // Reached on cancellation or on the last attempt; the run ends with no report.
                    SafeDisposeProcess(process);
                    return;
                }
                catch (Exception ex)
                {
                    // A last-attempt failure is logged, and the loop condition then ends the run.
                    SafeDisposeProcess(process);
                    Logger.Error("FFprobe final attempt failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Escapes a value meant to sit between double quotes. A run of backslashes before a quote
        /// is doubled with one more added, a trailing run is doubled so that the closing quote the
        /// caller adds stays a quote, and other backslashes are kept. For example, a\"b becomes
        /// a\\\"b, and C:\dir\ becomes C:\dir\\. Null returns null.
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

        /// <summary>
        /// Kills the process if it is still running, waits up to 5 s, then closes and disposes it,
        /// logging errors instead of throwing. The finally clears _process only when it still
        /// points at this process, so disposing an older attempt keeps the reference to a newer
        /// one.
        /// </summary>
        private void SafeDisposeProcess(Process process)
        {
            if (process == null) return;

            try
            {
                try
                {
                    bool hasExited = false;
                    try
                    {
                        // hasExited holds true while the process is still running. HasExited
                        // throws InvalidOperationException for a process that was never started,
                        // and that case returns before Close.
                        hasExited = !process.HasExited;
                    }
                    catch (InvalidOperationException)
                    {
                        // Процесс уже не был запущен — возвращаемся, но в finally
                        // очистим ссылку `_process`.
                        return;
                    }

                    if (hasExited)
                    {
                        try
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                        catch (InvalidOperationException)
                        {
                            // Процесс уже не был запущен/был завершён - игнорируем.
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            // Возможные ошибки при попытке завершить процесс на некоторых системах - игнорируем.
                        }
                    }

                    process.Close();
                    process.Dispose();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error($"Error disposing process: {ex}");
                }
            }
            finally
            {
                if (ReferenceEquals(process, _process)) _process = null;
            }
        }

        /// <summary>
        /// A JsonException leaves an empty report, which then counts as a cache hit with no
        /// streams; any other exception leaves the field as it was.
        /// </summary>
        private void ParseJson(string message)
        {
            try
            {
                _ffprobeResult = JsonConvert.DeserializeObject<RootFFprobeObject>(message);
                return;
            }
            catch (JsonException jex)
            {
                Logger.Error("JSON parsing error: " + jex.Message + ". JSON: " + message);
                _ffprobeResult = new RootFFprobeObject();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Set together with the report by the worker, so it reflects only the latest successful
        /// check.
        /// </summary>
        public bool IsUdpDetected { get; private set; }

        public RootFFprobeObject GetMediaInfo(string mediaPath)
        {
            RootFFprobeObject ffprobeResult = GetFFprobeResult(mediaPath);
            return ffprobeResult;
        }

        /// <summary>
        /// Runs the blocking lookup on a pool thread; a token that is already cancelled gives a
        /// cancelled task.
        /// </summary>
        public Task<StreamInfo> GetVideoInfoAsync(string mediaPath)
        {
            return Task.Run(() => GetVideoInfo(mediaPath), _cancellationToken);
        }

        public StreamInfo GetVideoInfo(string mediaPath)
        {
            return GetStreamInfo(mediaPath, "video");
        }

        public StreamInfo GetAudioInfo(string mediaPath)
        {
            return GetStreamInfo(mediaPath, "audio");
        }

        /// <summary>
        /// Returns the first stream whose codec_type equals codecType exactly. It returns null when
        /// there is no report or no match, and on an exception, which is logged.
        /// </summary>
        public StreamInfo GetStreamInfo(string mediaPath, string codecType)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(FFprobeChecker));

            try
            {
                RootFFprobeObject result = GetMediaInfo(mediaPath);
                if (result?.streams != null)
                {
                    foreach (StreamInfo info in result.streams)
                    {
                        if (info.CodecType == codecType)
                        {
                            return info;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }
    }

    /// <summary>
    /// Bound from ffprobe's JSON: streams comes from -show_streams and error from -show_error.
    /// </summary>
    public class RootFFprobeObject
    {
        public List<StreamInfo> streams { get; set; }
        public ErrorInfo error { get; set; }
    }

    /// <summary>
    /// Message holds ffprobe's error text, which CheckMediaExists searches for 401 and 403.
    /// </summary>
    public class ErrorInfo
    {
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

        [JsonProperty(PropertyName = "string")]
        public string Message { get; set; }
    }

    public class StreamInfo
    {
        [JsonProperty(PropertyName = "index")]
        public string Index { get; set; }

        [JsonProperty(PropertyName = "codec_name")]
        public string CodecName { get; set; }

        [JsonProperty(PropertyName = "codec_type")]
        public string CodecType { get; set; }

        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; }

        [JsonProperty(PropertyName = "height")]
        public int Height { get; set; }

        [JsonProperty(PropertyName = "duration")]
        public double DurationTotal { get; set; }

        [JsonProperty(PropertyName = "start_time")]
        public double StartTime { get; set; }

        [JsonProperty(PropertyName = "bit_rate")]
        public int BitRate { get; set; }

        /// <summary>
        /// Turns seconds into ticks by multiplying by 10,000,000 and truncating: a duration of 12.5
        /// with a start_time of 0.5 gives 12 seconds.
        /// </summary>
        public TimeSpan DurationMinusStart { get { return new TimeSpan((long)((DurationTotal - StartTime) * 10000000)); } }

        public TimeSpan Duration { get { return new TimeSpan((long)((DurationTotal) * 10000000)); } }
    }
}
