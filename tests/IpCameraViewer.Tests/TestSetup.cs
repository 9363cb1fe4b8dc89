using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace IpCameraViewer.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// The app keeps its files under the user's application data: the tests get a folder of
        /// their own before anything reads that path.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryApplicationData()
        {
            string folder = Path.Combine(Path.GetTempPath(), "IpCameraViewer.Tests." + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }
    }
}
