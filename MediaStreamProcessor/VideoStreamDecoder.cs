/*
 * Opens a media URL, picks its video stream and decodes it frame by frame with libavformat and
 * libavcodec. Init must run first. It opens the input and sets up the decoder either by probing
 * the stream, raising MetaDataRetrieved with what it found, or from saved values. It then
 * allocates the one packet and one frame that every TryDecodeNextFrame call reuses. Dispose frees
 * what Init got, in reverse order.
 */
using FFmpeg.AutoGen;
using System;
using System.Drawing;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Decodes the video stream of a URL in process with the FFmpeg libraries.
    /// </summary>
    public sealed unsafe class VideoStreamDecoder : IDisposable
    {
        private AVFormatContext* _formatContext;
        private AVCodecContext* _codecContext;
        private AVPacket* _packet;
        private AVFrame* _frame;
        private int _streamIndex;

        /// <summary>
        /// Raised with the probed StreamMetaInfo as sender, so that the next start can skip probing.
        /// </summary>
        public event EventHandler MetaDataRetrieved;

        public Size FrameSize { get; private set; }
        public AVPixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// Opens the URL. Without metaInfo the stream is probed; with it the decoder is set up
        /// from the saved values at once.
        /// </summary>
        public void Init(string url, StreamMetaInfo metaInfo)
        {
            var formatContext = ffmpeg.avformat_alloc_context();
            // On failure avformat_open_input frees the context it was given, and _formatContext is
            // set only after success, so Dispose never closes an input that failed to open.
            ffmpeg.avformat_open_input(&formatContext, url, null, null).ThrowExceptionIfError();
            _formatContext = formatContext;

            AVCodec* codec = null;
            if (metaInfo == null)
            {
                ffmpeg.avformat_find_stream_info(_formatContext, null).ThrowExceptionIfError();
                // The call returns the stream index and sets codec to that stream's decoder. A
                // negative result, meaning no video stream or no decoder, throws.
                _streamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0).ThrowExceptionIfError();
                var stream = _formatContext->streams[_streamIndex];
                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                ffmpeg.avcodec_parameters_to_context(_codecContext, stream->codecpar).ThrowExceptionIfError();
                // The event fires before avcodec_open2, so handlers get the probed values even if
                // opening the decoder then fails.
                MetaDataRetrieved?.Invoke(new StreamMetaInfo
                {
                    StreamIndex = _streamIndex,
                    CodecId = codec->id,
                    Width = stream->codecpar->width,
                    Height = stream->codecpar->height,
                    PixelFormat = stream->codecpar->format,
                    AvgFrameRate = stream->avg_frame_rate,
                    TimeBase = stream->time_base
                }, EventArgs.Empty);
            }
            else
            {
                _streamIndex = metaInfo.StreamIndex;
                // No probing happens on this path. Only width, height and pixel format are copied
                // into the context, and other stream parameters keep the context's defaults.
                codec = ffmpeg.avcodec_find_decoder(metaInfo.CodecId);
                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                _codecContext->width = metaInfo.Width;
                _codecContext->height = metaInfo.Height;
                _codecContext->pix_fmt = (AVPixelFormat)metaInfo.PixelFormat;
            }

            ffmpeg.avcodec_open2(_codecContext, codec, null).ThrowExceptionIfError();
            // These are read after avcodec_open2. They are the source size and format a
            // VideoFrameConverter for these frames needs.
            FrameSize = new Size(_codecContext->width, _codecContext->height);
            PixelFormat = _codecContext->pix_fmt;
            _packet = ffmpeg.av_packet_alloc();
            _frame = ffmpeg.av_frame_alloc();
        }

        /// <summary>
        /// Reads packets of the video stream until the decoder gives a frame; false at the end.
        /// The frame stays valid until the next call.
        /// </summary>
        public bool TryDecodeNextFrame(out AVFrame frame)
        {
            // This releases the buffers of the previous frame, which is why a returned frame is
            // valid only until the next call.
            ffmpeg.av_frame_unref(_frame);
            int error;
            do
            {
                try
                {
                    // Packets of other streams, such as audio, are skipped, and each one is
                    // unreffed before the next read.
                    do
                    {
                        ffmpeg.av_packet_unref(_packet);
                        error = ffmpeg.av_read_frame(_formatContext, _packet);
                        if (error == ffmpeg.AVERROR_EOF)
                        {
                            // At end of input, frame is the empty, just-unreffed frame.
                            frame = *_frame;
                            return false;
                        }
                        error.ThrowExceptionIfError();
                    } while (_packet->stream_index != _streamIndex);

                    ffmpeg.avcodec_send_packet(_codecContext, _packet).ThrowExceptionIfError();
                }
                finally
                {
                    // avcodec_send_packet keeps its own reference to the data, so the packet can
                    // be released here. This also happens when reading or sending throws.
                    ffmpeg.av_packet_unref(_packet);
                }

                // EAGAIN means the decoder needs more input before it can output a frame, so the
                // outer loop reads another packet.
                error = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
            } while (error == ffmpeg.AVERROR(ffmpeg.EAGAIN));

            error.ThrowExceptionIfError();
            frame = *_frame;
            return true;
        }

        public void Dispose()
        {
            // Only what Init got is freed: without the libraries nothing was.
            if (_frame != null)
            {
                // Frame and packet are allocated together at the end of Init, so _frame guards
                // both. The free calls null the pointer they are given, so local copies are
                // passed.
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
            }
            if (_codecContext != null)
            {
                var codecContext = _codecContext;
                ffmpeg.avcodec_free_context(&codecContext);
            }
            if (_formatContext != null)
            {
                var formatContext = _formatContext;
                ffmpeg.avformat_close_input(&formatContext);
            }
            // With _frame null, a repeated Dispose frees nothing twice.
            _frame = null;
            _codecContext = null;
            _formatContext = null;
        }
    }
}
