/*
 * Fills the local camera configuration with demo cameras, then returns the main window to the tile
 * view. Construction starts a BackgroundWorker that copies a demo config into the config file
 * path. The config comes from a server copy when one is reachable and otherwise from an
 * application resource. A DispatcherTimer of IMPORT_DELAY seconds runs alongside, and whichever
 * ends first, the finished copy or the timer tick, calls StopDispatcher. The _isLeaving flag lets
 * only the first caller navigate away, and the interrupt button sets it too before navigating at
 * once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools.Static;

using System.IO;
using SelleZa.Bridge.Domain;
using Microsoft.WindowsAPICodePack.Shell;
using IpCameraViewer.Tools;

namespace IpCameraViewer.Pages
{
	public partial class ImportTestCameras : Page
	{
		System.Threading.CancellationTokenSource _cancellationTokenSource;
		bool _isConfigImported;
		System.Windows.Threading.DispatcherTimer _dispatcherTimer;
		System.ComponentModel.BackgroundWorker _backgroundWorker;
		/// <summary>
		/// Set by the first path that leaves the page, so later calls to StopDispatcher return
		/// early and the frame changes only once.
		/// </summary>
		bool _isLeaving;

		public ImportTestCameras()
		{
			this.InitializeComponent();
			ImportCamerasList();
			ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
		}

		void ImportCamerasList()
		{
			try
			{
				_cancellationTokenSource = new System.Threading.CancellationTokenSource();
				_backgroundWorker = new System.ComponentModel.BackgroundWorker();
				_backgroundWorker.DoWork += (obj, args) =>
				{
					var dir = new DirectoryInfo(Const.ApplicationPath);
					if (!dir.Exists)
					{
						dir.Create();
					}
					Stream stream = null;
					try
					{
						// Any failure while checking or downloading is logged and leaves stream
						// null, so the embedded resource below is used instead.
						if (MediaUtils.RemoteFileExists(Const.DemoConfig_ServerPath))
						{
							byte[] data;
							using (System.Net.WebClient wc = new System.Net.WebClient())
								data = wc.DownloadData(Const.DemoConfig_ServerPath);
							stream = new MemoryStream(data);
						}
					}
					catch (Exception ex)
					{
						Monitoring.Logger.Error(ex);
					}
					if (stream == null)
					{
						System.Windows.Resources.StreamResourceInfo demoConfig = Application.GetResourceStream(new Uri(Const.DemoConfig_LocalPath));
						stream = demoConfig.Stream;
					}
					// Copies in 32,768-byte chunks until Read returns 0, so a 70,000-byte stream
					// might take reads of 32,768, 32,768 and 4,464 bytes.
					byte[] config = new byte[32768];
					using (BinaryReader reader = new BinaryReader(stream))
					using (BinaryWriter writer = new BinaryWriter(File.Create(Const.ConfigFilePath)))
					{
						int readLength;
						while ((readLength = reader.Read(config, 0, config.Length)) > 0)
							writer.Write(config, 0, readLength);
						writer.Close();
						reader.Close();
					}
				};
				_backgroundWorker.RunWorkerCompleted += (obj, args) =>
				{
					// The camera list is refreshed even if the timer or interrupt has already
					// navigated away, because StopDispatcher then returns without changing the
					// frame.
					_isConfigImported = true;
					ParentWindow.UpdateCamerasList();
					StopDispatcher();
				};
				_backgroundWorker.RunWorkerAsync(_cancellationTokenSource.Token);
				StartTryoutTimer();
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		private void StartTryoutTimer()
		{
			_dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
			_dispatcherTimer.Tick += DispatcherTimer_Tick;
			// Whole seconds only; if the tick comes first, the page leaves while the copy keeps
			// running.
			_dispatcherTimer.Interval = new TimeSpan(0, 0, Const.IMPORT_DELAY);
			_dispatcherTimer.Start();
		}

		void DispatcherTimer_Tick(object sender, EventArgs e)
		{
			if (_dispatcherTimer.IsEnabled)
			{
				StopDispatcher();
			}
		}

		async void StopDispatcher()
		{
			if (_isLeaving)
				return;
			_isLeaving = true;
			_dispatcherTimer.Stop();
			_dispatcherTimer.IsEnabled = false;
			ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);
		}

		MainWindow ParentWindow
		{
			get
			{
				return (MainWindow)Application.Current.MainWindow;
			}
		}

		async void _buttonInterrupt_Click(object sender, RoutedEventArgs e)
		{
			_buttonInterrupt.IsEnabled = false;
			// Raised before stopping the timer, so neither a pending tick nor the copy's
			// completion navigates a second time.
			_isLeaving = true;
			if (_dispatcherTimer != null)
				_dispatcherTimer.Stop();
			_panelProgressBar.Visibility = Visibility.Collapsed;
			if (_backgroundWorker != null)
				try { _backgroundWorker.CancelAsync(); }
				catch { }
			if (_cancellationTokenSource != null)
				try { _cancellationTokenSource.Cancel(); }
				catch { }
			ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);
		}
	}
}
