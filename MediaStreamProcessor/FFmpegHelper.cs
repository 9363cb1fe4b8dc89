using FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;

namespace MediaStreamProcessor
{
    /// <summary>
    /// FFmpeg helper methods
    /// </summary>
    internal static class FFmpegHelper
    {
        /// <summary>
        /// Return a string describing a FFmpeg error code
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static unsafe string av_strerror(int error)
        {
            const int bufferSize = 1024;
            var buffer = stackalloc byte[bufferSize];
            // The error text is written into a 1024-byte stack buffer, so no heap memory is
            // involved.
            ffmpeg.av_strerror(error, buffer, bufferSize);
            // The buffer is read as a null-terminated ANSI string.
            var message = Marshal.PtrToStringAnsi((IntPtr)buffer);
            return message;
        }

        /// <summary>
        /// Throw an exception if the error is smaller than zero
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static int ThrowExceptionIfError(this int error)
        {
            // Negative values are FFmpeg errors. Zero and positive values are results and are
            // passed through, so calls can be chained.
            if (error < 0)
                throw new ApplicationException(av_strerror(error));

            return error;
        }
    }
}
