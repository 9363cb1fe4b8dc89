/*
 * Per-camera motion state: the last stored zipped image and the last notification time.
 */
using System;

namespace CloudGate
{
    public class MotionDetectedArguments
    {
        public byte[] BytesZippedImageWidthMotion { get; set; }
        public DateTime LastTimeUserNotified { get; set; }
    }
}
