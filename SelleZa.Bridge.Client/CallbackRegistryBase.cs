/*
 * Base for host callbacks that HubClient calls for snapshots, live streams and a version string.
 * It also has a helper that packs one image file into a temporary zip, password-protected when a
 * token is given, and returns the archive bytes.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SelleZa.Bridge.Domain.Models;

namespace SelleZa.Bridge.Client
{
	public abstract class CallbackRegistryBase : ICallbackRegistry
	{
		public string AssemblyVersion { get; set; } = string.Empty;
		public abstract byte[] GetSnapshot(string cameraId);
		public abstract byte[] GetSnapshotByMotionDetected(string cameraId, string token = "");
		public abstract LiveStream GetLiveStream(string cameraId);
		
		protected byte[] GetZippedFileBytes(string imagePath, string token)
		{
			string tempPath = Path.GetTempPath();

			string tempFolder = Path.Combine(tempPath, "AnyCam", "Zip");
			// The "N" GUID gives every call its own zip path; for example, cam1.jpg becomes cam1_
			// plus 32 hex digits plus .zip.
			string zipPath = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(imagePath) + "_" + Guid.NewGuid().ToString("N") + ".zip");

			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}

			using (var zipFile = ZipFile.Create(zipPath))
			{
				if (!string.IsNullOrEmpty(token))
				{
					zipFile.Password = token;
				}
						
				zipFile.BeginUpdate();
				zipFile.Add(imagePath);
				zipFile.CommitUpdate();
				// Closing before reading makes sure the archive is fully written to disk.
				zipFile.Close();

				byte[] fileBytes = File.ReadAllBytes(zipPath);

				try
				{
					// A failed delete is ignored, and the bytes are still returned.
					File.Delete(zipPath);
				}
				catch (Exception ex)
				{
						
				}

				return fileBytes;
			}
		}
	}
}
