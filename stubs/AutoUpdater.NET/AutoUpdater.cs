// Stand-in for the AutoUpdater.NET library, which no registry here serves: only the members
// MainWindow calls. The update file is XML: <item><version>1.2.3.4</version><url>installer URL</url></item>.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
	public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

	public class UpdateInfoEventArgs : EventArgs
	{
		public Exception Error { get; set; }
		public bool IsUpdateAvailable { get; set; }
		/// <summary>The version the update file offers.</summary>
		public string CurrentVersion { get; set; }
		public string DownloadURL { get; set; }
	}

	public static class AutoUpdater
	{
		static readonly HttpClient Http = new HttpClient();

		public static event CheckForUpdateEventHandler CheckForUpdateEvent;

		/// <summary>
		/// Reads the update file in the background and raises CheckForUpdateEvent on the caller's
		/// synchronization context (the UI thread). Network failures come as WebException.
		/// </summary>
		public static void Start(string appCast, Assembly assembly)
		{
			var context = SynchronizationContext.Current;
			var installed = assembly.GetName().Version;
			Task.Run(async () =>
			{
				var args = new UpdateInfoEventArgs();
				try
				{
					var item = XDocument.Parse(await Http.GetStringAsync(appCast)).Root;
					args.CurrentVersion = item.Element("version").Value.Trim();
					args.DownloadURL = item.Element("url")?.Value.Trim();
					args.IsUpdateAvailable = Version.Parse(args.CurrentVersion) > installed;
				}
				catch (Exception ex)
				{
					args.Error = ex is HttpRequestException || ex is TaskCanceledException ? new WebException(ex.Message, ex) : ex;
				}
				if (context != null)
					context.Post(_ => CheckForUpdateEvent?.Invoke(args), null);
				else
					CheckForUpdateEvent?.Invoke(args);
			});
		}

		/// <summary>Downloads the installer to the temp folder and starts it; true when it runs.</summary>
		public static bool DownloadUpdate(UpdateInfoEventArgs args)
		{
			try
			{
				var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
				File.WriteAllBytes(path, Task.Run(() => Http.GetByteArrayAsync(args.DownloadURL)).GetAwaiter().GetResult());
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
