using FFmpeg.AutoGen;
using Monitoring;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Helpers of the media layer: the pipe address, MPEG-TS parsing, and the ffmpeg runs that
    /// turn recordings into archive files.
    /// </summary>
    public static class Utils
    {
        public class FrameReceivedEventArgs : EventArgs
        {
            public AVFrame AVFrame { get; set; }
            public byte[] FrameBuffer { get; set; }
        }

        public class BytesReceivedEventArgs : EventArgs
        {
            public byte[] bytesBuffer { get; set; }
            public int intCounter { get; set; }
        }

        /// <summary>
        /// Milliseconds a network connection or read may wait.
        /// </summary>
        public static int NetConnectionTimeout { get; set; } = 10000;

        /// <summary>
        /// The address ffmpeg writes to for a .NET pipe server: \\.\pipe\name on Windows, and
        /// elsewhere the Unix socket that .NET makes for that name.
        /// </summary>
        public static string PipeAddress(string pipeName)
        {
            return OperatingSystem.IsWindows() ? @"\\.\pipe\" + pipeName : "unix:" + Path.GetTempPath() + "CoreFxPipe_" + pipeName;
        }

        /// <summary>
        /// True while the Windows lock screen (LogonUI) runs; ffmpeg then decodes without the GPU.
        /// </summary>
        public static bool IsSystemLocked()
        {
            var processes = Process.GetProcessesByName("LogonUI");
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }

        public static string CountHash(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        public static int Find(byte[] buffer, byte[] pattern)
        {
            return buffer == null || pattern == null ? -1 : buffer.AsSpan().IndexOf(pattern);
        }

        public static double PtsToSeconds(long pts)
        {
            return pts / 90000.0;
        }

        /// <summary>
        /// The first PTS of a PES header in the TS packets that start within the range, or -1.
        /// </summary>
        public static long TryExtractPts(byte[] buffer, int offset, int length)
        {
            int end = Math.Min(buffer.Length, offset + length);
            for (int i = Math.Max(offset, 0); i + Constants.TS_PACKET_SIZE <= end; i++)
            {
                // 33 bits in five bytes, each part followed by a marker bit.
                int p = PesStart(buffer, i);
                if (p >= 0 && (buffer[p + 7] & 0x80) != 0 && (buffer[p + 9] & 0x01) == 1)
                    return ((long)(buffer[p + 9] & 0x0E) << 29) | ((long)buffer[p + 10] << 22) | ((long)(buffer[p + 11] & 0xFE) << 14) |
                           ((long)buffer[p + 12] << 7) | ((long)buffer[p + 13] >> 1);
            }
            return -1;
        }

        /// <summary>
        /// Index of the first TS packet in the range that starts a video key frame, or -1. The
        /// muxer marks such a packet with the random access flag of its adaptation field.
        /// </summary>
        public static int FindFirstKeyFrame(byte[] buffer, int offset, int length)
        {
            int end = Math.Min(buffer.Length, offset + length);
            for (int i = Math.Max(offset, 0); i + Constants.TS_PACKET_SIZE <= end; i++)
            {
                int p = PesStart(buffer, i);
                if (p >= 0 && (buffer[i + 3] & 0x20) != 0 && buffer[i + 4] > 0 && (buffer[i + 5] & 0x40) != 0 && (buffer[p + 3] & 0xF0) == 0xE0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Start of the PES header in a TS packet at i that begins one, or -1. The packet needs
        /// its sync byte, the next packet's where the buffer has it, and the unit start flag.
        /// </summary>
        private static int PesStart(byte[] buffer, int i)
        {
            if (buffer[i] != 0x47 || (buffer[i + 1] & 0x40) == 0 ||
                (i + Constants.TS_PACKET_SIZE < buffer.Length && buffer[i + Constants.TS_PACKET_SIZE] != 0x47))
                return -1;
            int p = i + 4 + ((buffer[i + 3] & 0x20) != 0 ? 1 + buffer[i + 4] : 0);
            return p + 14 <= i + Constants.TS_PACKET_SIZE && buffer[p] == 0 && buffer[p + 1] == 0 && buffer[p + 2] == 1 &&
                   (buffer[p + 6] & 0xC0) == 0x80 ? p : -1;
        }

        /// <summary>
        /// Points FFmpeg.AutoGen at the FFmpeg libraries in the FFmpeg folder.
        /// </summary>
        public static void RegisterFFmpegBinaries()
        {
            ffmpeg.RootPath = Path.GetFullPath(Constants.FFMPEG_FOLDER);
        }

        /// <summary>
        /// Copies the streams of a recording into a new file, and waits for the end.
        /// </summary>
        public static void CopyVideo(string sourcePath, string destinationPath)
        {
            using (var process = StartEncoder($"-i \"{sourcePath}\" -map 0 -c copy \"{destinationPath}\""))
                process.WaitForExit();
        }

        /// <summary>
        /// Encodes a recording to H.264 in the background. qscale 3 (best) to 10 (smallest) gives
        /// x264's constant rate factor 21 to 28; the bit rate is its cap. The source may be a copy
        /// of the recording, whose path recordingPath gives for the done marker.
        /// </summary>
        public static void EncodeVideo(string sourcePath, string destinationPath, int bitRate, int frameRate, string filterGraph, int qscale, string recordingPath)
        {
            MarkWhenDone(recordingPath, StartEncoder($"-i \"{sourcePath}\" -vf \"{filterGraph}\" -r {frameRate} -c:v libx264 -preset veryfast " +
                                                  $"-crf {18 + qscale} -maxrate {bitRate}k -bufsize {2 * bitRate}k -c:a aac -movflags +faststart \"{destinationPath}\""));
        }

        /// <summary>
        /// Puts a recording into an archive file in the background. Video that ffmpeg encoded
        /// live (mpeg4 from MJPEG, mpeg2video for UDP and fisheye) becomes H.264; other video is
        /// copied, with timestamps rebuilt for a webcam.
        /// </summary>
        public static void CopyVideo_FFmpeg(string sourcePath, string destinationPath, bool isMjpeg, bool isFisheye, bool isUdp, bool isWebcam)
        {
            MarkWhenDone(sourcePath, StartEncoder((isWebcam ? "-fflags +genpts " : string.Empty) + $"-i \"{sourcePath}\" " +
                                                  (isMjpeg || isFisheye || isUdp ? "-c:v libx264 -preset veryfast" : "-c:v copy") +
                                                  $" -c:a aac -movflags +faststart \"{destinationPath}\""));
        }

        private static Process StartEncoder(string arguments)
        {
            return Process.Start(new ProcessStartInfo(Constants.FFMPEG_ENCODER_PATH, "-loglevel quiet -nostdin -y " + arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        /// <summary>
        /// The .txt file beside the source tells the temp-folder pass that its conversion ended.
        /// </summary>
        private static void MarkWhenDone(string sourcePath, Process process)
        {
            process.Exited += (sender, e) =>
            {
                try
                {
                    File.WriteAllText(sourcePath + ".txt", process.ExitCode.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                process.Dispose();
            };
            process.EnableRaisingEvents = true;
        }
    }
}
