using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FFmpegProcessor;
using MediaStreamProcessor;
using MJPEGProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// A working folder whose FFmpeg/ links to Debian's ffmpeg and ffprobe, media that ffmpeg
    /// makes there, and an HTTP listener on 127.0.0.1 serving an MJPEG feed and a text page.
    /// </summary>
    public class MediaFixture : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[][] _frames;

        public string Folder { get; } = Directory.CreateTempSubdirectory("media").FullName;
        public string Url { get; }

        public MediaFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, Constants.FFMPEG_FOLDER));
            File.CreateSymbolicLink(Path.Combine(Folder, Constants.FFMPEG_CONNECTOR_PATH), "/usr/bin/ffmpeg");
            File.CreateSymbolicLink(Path.Combine(Folder, Constants.FFPROBE_PATH), "/usr/bin/ffprobe");
            Environment.CurrentDirectory = Folder;

            Make("-f lavfi -i testsrc=size=320x240:rate=10 -t 1 video.mp4");
            Make("-f lavfi -i testsrc=size=320x240:rate=10 -f lavfi -i sine -t 1 sound.mp4");
            Make("-f lavfi -i testsrc=size=320x240:rate=10 -t 2 frame%02d.jpg");
            _frames = Directory.GetFiles(Folder, "frame*.jpg").Order().Select(File.ReadAllBytes).ToArray();

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        private void Make(string arguments)
        {
            using var process = Process.Start("/usr/bin/ffmpeg", "-loglevel error -y " + arguments);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        }

        /// <summary>
        /// /feed: a camera's multipart stream of JPEG frames, 20 a second, for at most 30 s or
        /// until the client leaves; anything else: a text page.
        /// </summary>
        private void Serve(HttpListenerContext context)
        {
            try
            {
                using var response = context.Response;
                if (context.Request.Url.AbsolutePath != "/feed")
                {
                    response.ContentType = "text/plain; charset=utf-8";
                    response.OutputStream.Write("no camera here"u8);
                    return;
                }

                response.ContentType = "multipart/x-mixed-replace;boundary=ffmpeg";
                var stopwatch = Stopwatch.StartNew();
                for (int i = 0; stopwatch.Elapsed.TotalSeconds < 30; i = (i + 1) % _frames.Length)
                {
                    response.OutputStream.Write(Encoding.ASCII.GetBytes($"--ffmpeg\r\nContent-Type: image/jpeg\r\nContent-Length: {_frames[i].Length}\r\n\r\n"));
                    response.OutputStream.Write(_frames[i]);
                    response.OutputStream.Write("\r\n"u8);
                    Thread.Sleep(50);
                }
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Folder, true);
        }
    }

    // Alone and after the other tests: the working folder changes, and the pipes log as they close.
    [CollectionDefinition("Media", DisableParallelization = true)]
    public class MediaCollection : ICollectionFixture<MediaFixture>
    {
    }

    [Collection("Media")]
    public class MediaTests
    {
        private readonly MediaFixture _media;

        public MediaTests(MediaFixture media)
        {
            _media = media;
        }

        [Fact]
        public void FFprobeCheckerFindsVideoAndSoundInAFile()
        {
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND, new FFprobeChecker().CheckMediaExists(Path.Combine(_media.Folder, "video.mp4")));
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_SOUND, new FFprobeChecker().CheckMediaExists(Path.Combine(_media.Folder, "sound.mp4")));
            Assert.Equal(FFprobeChecker.RTSP_NO_VIDEO, new FFprobeChecker().CheckMediaExists(Path.Combine(_media.Folder, "none.mp4")));
        }

        [Fact]
        public void MjpegCheckAcceptsAJpegFeedAndNotText()
        {
            Assert.True(MjpegDecoder.CheckStream(_media.Url + "feed", null, null, false));
            Assert.False(MjpegDecoder.CheckStream(_media.Url + "text", null, null, false));
        }

        [Fact]
        public void DecoderFillsThePipeAndTheRecorderWritesAVideoFile()
        {
            var handler = new PipedFramesHandler(41, 0.5f, null, 0, false);
            long received = 0;
            handler.BytesReceived += (sender, e) => Interlocked.Add(ref received, e.intCounter);
            handler.StartListener();
            var decoder = MjpegDecoder.GetInstance(41, _media.Url + "feed", true);
            decoder.SetQualityParams(Constants.RECORDING_FRAMERATE_DEFAULT, Constants.RECORDING_BITRATE_DEFAULT, 3);
            decoder.SetPipes(handler, null);
            string file = Path.Combine(_media.Folder, "record.ts");
            try
            {
                decoder.ParseStream();

                // The buffer before recording holds a key frame whose PTS maps to the clock.
                Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref received) > 0 && handler.VideoRecorder.GetBufferStartTime() != null, 20000));
                Assert.True(decoder.IsStreamActive && handler.IsStreamActive);

                var closed = new ManualResetEventSlim();
                handler.VideoRecorder.VideoClosed += (sender, e) => closed.Set();
                handler.VideoRecorder.StartRecording(file);
                Thread.Sleep(2000);
                handler.VideoRecorder.StopRecording();
                Assert.True(closed.Wait(5000));
            }
            finally
            {
                decoder.DestroyStreamDecoding("test over");
            }

            Assert.False(decoder.IsStreamActive);
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND, new FFprobeChecker().CheckMediaExists(file));
        }

        [Fact]
        public void OnlyThePaidModeKeepsTheDemoMarkOffTheRemoteView()
        {
            const string receiver = "rtmp://127.0.0.1/live/remote";
            const string demo = "scale='320:-1':flags=fast_bilinear, drawtext=fontfile='Tahoma\\:style=Bold':text='DEMO'";

            Assert.Contains(demo, Arguments(MjpegDecoder.GetInstance(51, _media.Url + "feed", false, remoteReceiverUrl: receiver)));
            Assert.DoesNotContain("DEMO", Arguments(MjpegDecoder.GetInstance(52, _media.Url + "feed", true, remoteReceiverUrl: receiver)));
            Assert.Contains(demo, Arguments(RtspDecoder.GetInstance(53, "rtsp://127.0.0.1/cam", false, null, remoteReceiverUrl: receiver)));
            Assert.DoesNotContain("DEMO", Arguments(RtspDecoder.GetInstance(54, "rtsp://127.0.0.1/cam", true, null, remoteReceiverUrl: receiver)));
        }

        private static string Arguments(MediaStreamDecoder decoder)
        {
            using var handler = new PipedFramesHandler(0, 1, null, 0, false);
            decoder.SetQualityParams(Constants.RECORDING_FRAMERATE_DEFAULT, Constants.RECORDING_BITRATE_DEFAULT, 3);
            decoder.SetPipes(handler, null);
            return (string)typeof(MediaStreamDecoder).GetMethod("CreateConnectionString", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(decoder, new object[] { decoder.MediaUrl });
        }
    }
}
