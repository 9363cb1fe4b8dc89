using SelleZa.Bridge.Domain;
using System;
using System.IO;
using System.Security.Cryptography;

namespace SelleZa.Bridge.Client.TestConsole {
    public abstract class ImageRepositoryBase : IImageRepository {
        public abstract byte[] Get(string cameraId);
        public abstract byte[] GetByMotionDetected(string cameraId, string token = "");

        protected byte[] GetZippedFileBytes(string imagePath, string token) {
            // Every call writes to the same temp folder and names the archive after the image plus
            // a unique suffix, so two images with the same base name get separate archives.
            var path = Path.Combine(System.IO.Path.GetTempPath(), "AnyCam", "Zip");
            var filename = Path.Combine(path, Path.GetFileNameWithoutExtension(imagePath) + "_" + Guid.NewGuid().ToString("N") + ".zip");
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
            byte[] buffer;
            // The archive must be disposed before it is read back, so the file is complete and no
            // longer held open.
            using (var zipFile = new Ionic.Zip.ZipFile()) {
                if (!string.IsNullOrEmpty(token)) {
                    zipFile.Password = token;
                }
                // An empty directory path stores the image at the archive root.
                zipFile.AddFile(imagePath, string.Empty);
                zipFile.Save(filename);
            };
            buffer = File.ReadAllBytes(filename);
            // A failed delete is ignored so the bytes already read are still returned.
            try {
                File.Delete(filename);
            } catch (Exception) {

            }
            return buffer;
        }
    }
}
