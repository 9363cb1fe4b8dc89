/*
 * Defines how callers fetch a camera's image as bytes.
 */
namespace SelleZa.Bridge.Client {
    public interface IImageRepository {
        byte[] Get(string cameraId);
        /// <summary>
        /// Callers that omit the token pass an empty string.
        /// </summary>
        byte[] GetByMotionDetected(string cameraId, string token = "");
    }
}
