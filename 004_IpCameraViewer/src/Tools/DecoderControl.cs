using MediaStreamProcessor;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Keeps the cached stream decoders in step with the camera settings.
    /// </summary>
    public static class DecoderControl
    {
        /// <summary>
        /// Stops the camera's cached decoder after its settings changed, so that its stream is
        /// made again when the camera is shown next.
        /// </summary>
        public static void UpdateDecoderByCameraSettings(long id, CameraProperties camModel)
        {
            if (camModel != null)
            {
                MediaStreamDecoder.GetCachedDecoder(id, camModel.Path)?.DestroyStreamDecoding("camera settings changed");
            }
        }
    }
}
