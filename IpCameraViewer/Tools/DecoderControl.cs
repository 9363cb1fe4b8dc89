using MediaStreamProcessor;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Keeps the cached stream decoders in step with the camera settings.
    /// </summary>
    public static class DecoderControl
    {
        /// <summary>
        /// Stops and forgets the camera's cached decoders after its settings changed, so that its
        /// stream is made again with them when the camera is shown next.
        /// </summary>
        public static void UpdateDecoderByCameraSettings(long id, CameraProperties camModel)
        {
            MediaStreamDecoder.DestroyCachedDecoders(id);
        }
    }
}
