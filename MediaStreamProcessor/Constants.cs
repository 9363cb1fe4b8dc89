namespace MediaStreamProcessor
{
    /// <summary>
    /// Names, sizes and quality tables of the media layer.
    /// </summary>
    public static class Constants
    {
        // ffmpeg runs from the FFmpeg folder under the working folder: one name for the live
        // connectors, another for the archive encoders, which are counted by their process name,
        // and ffprobe for the stream checks.
        public const string FFMPEG_FOLDER = "FFmpeg";
        public const string FFMPEG_CONNECTOR_PATH = FFMPEG_FOLDER + "/ffmpeg-connector";
        public const string FFPROBE_PATH = FFMPEG_FOLDER + "/ffprobe";
        public const string FFMPEG_ENCODER_NAME = "ffmpeg-encoder";
        public const string FFMPEG_ENCODER_PATH = FFMPEG_FOLDER + "/" + FFMPEG_ENCODER_NAME;

        public const int TS_PACKET_SIZE = 188;
        public static readonly byte[] JPEG_HEADER = { 0xFF, 0xD8, 0xFF };

        // Archive encoding: bit rates in kbit/s, frame rates per second.
        public const int RECORDING_BITRATE_LOW = 500;
        public const int RECORDING_BITRATE_DEFAULT = 2000;
        public const int RECORDING_BITRATE_HIGH = 4000;
        public const int RECORDING_FRAMERATE_LOW = 5;
        public const int RECORDING_FRAMERATE_DEFAULT = 15;

        /// <summary>
        /// One row per viewing quality level, 0 the lightest: frame scale ratio, frames per
        /// second, video qscale, mp3 qscale, milliseconds between shown frames.
        /// </summary>
        public static readonly float[,] VIEWING_QUALITY_PARAMS =
        {
            { 0.25f, 5, 12, 9, 200 },
            { 0.35f, 10, 9, 7, 100 },
            { 0.5f, 15, 6, 5, 66 },
            { 0.75f, 25, 4, 4, 40 },
            { 1f, 30, 2, 2, 33 }
        };
    }
}
