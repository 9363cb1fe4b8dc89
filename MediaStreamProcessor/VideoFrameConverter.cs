/*
 * Turns decoded FFmpeg frames into one fixed size and pixel format: the constructor builds a
 * swscale context and lays out a single unmanaged output buffer once. Each Convert call scales
 * into that buffer and returns an AVFrame header pointing at it, so every call overwrites the
 * previous result. Dispose frees the buffer and the context, after which no frame from Convert may
 * be read.
 */
using FFmpeg.AutoGen;
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Scales and converts decoded frames with swscale into one buffer of its own.
    /// </summary>
    public sealed unsafe class VideoFrameConverter : IDisposable
    {
        private readonly SwsContext* _convertContext;
        private readonly IntPtr _buffer;
        private readonly byte_ptrArray4 _dstData;
        private readonly int_array4 _dstLinesize;
        private readonly Size _destinationSize;
        private readonly AVPixelFormat _destinationPixelFormat;

        public VideoFrameConverter(Size sourceSize, AVPixelFormat sourcePixelFormat, Size destinationSize, AVPixelFormat destinationPixelFormat)
        {
            SourceSize = sourceSize;
            SourcePixelFormat = sourcePixelFormat;
            _destinationSize = destinationSize;
            _destinationPixelFormat = destinationPixelFormat;

            // The context is built for exactly these sizes and formats, so frames passed to
            // Convert must have the source size and format given here; SWS_FAST_BILINEAR is
            // swscale's fastest bilinear filter.
            _convertContext = ffmpeg.sws_getContext(sourceSize.Width, sourceSize.Height, sourcePixelFormat,
                destinationSize.Width, destinationSize.Height, destinationPixelFormat, ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (_convertContext == null)
                throw new ApplicationException("Could not initialize the conversion context.");

            // Alignment 1 packs rows with no padding: for example, 640×480 in BGR24 takes
            // 640·3·480 = 921600 bytes.
            _buffer = Marshal.AllocHGlobal(ffmpeg.av_image_get_buffer_size(destinationPixelFormat, destinationSize.Width, destinationSize.Height, 1));
            _dstData = new byte_ptrArray4();
            _dstLinesize = new int_array4();
            // Sets the plane pointers and line sizes to point into that buffer, so sws_scale
            // writes straight into it.
            ffmpeg.av_image_fill_arrays(ref _dstData, ref _dstLinesize, (byte*)_buffer, destinationPixelFormat, destinationSize.Width, destinationSize.Height, 1);
        }

        public Size SourceSize { get; }
        public AVPixelFormat SourcePixelFormat { get; }

        /// <summary>
        /// True while a conversion runs.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        /// The returned frame points into this converter's buffer until the next call.
        /// </summary>
        public AVFrame Convert(AVFrame sourceFrame)
        {
            IsBusy = true;
            try
            {
                ffmpeg.sws_scale(_convertContext, sourceFrame.data, sourceFrame.linesize, 0, sourceFrame.height, _dstData, _dstLinesize);

                // AVFrame has eight plane slots but the fill arrays have four, so the extra slots
                // stay null and zero.
                var data = new byte_ptrArray8();
                data.UpdateFrom(_dstData);
                var linesize = new int_array8();
                linesize.UpdateFrom(_dstLinesize);
                return new AVFrame
                {
                    data = data,
                    linesize = linesize,
                    width = _destinationSize.Width,
                    height = _destinationSize.Height,
                    format = (int)_destinationPixelFormat
                };
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_buffer);
            ffmpeg.sws_freeContext(_convertContext);
        }
    }
}
