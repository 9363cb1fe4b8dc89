using System.Collections.Generic;

namespace IPCameraViewer.Tools
{
    /// <summary>
    /// Asks the remote-access bridge for the cameras' remote links; instances are cached per
    /// instance id.
    /// </summary>
    public class RemoteConnector
    {
        private static readonly Dictionary<string, RemoteConnector> _instances = new Dictionary<string, RemoteConnector>();

        public static void ClearCache()
        {
            lock (_instances)
            {
                _instances.Clear();
            }
        }
    }
}
