/*
 * Shuts the main window down: it either hides it to the system tray or runs a one-time cleanup and
 * then shuts down the application. The same file holds the window's keyboard and mouse handling,
 * full-screen switching, lazily created settings objects, a start-up marker file and launching of
 * a checker process. A real close runs OnClosing or the Closing handler, then CloseWindow, then
 * PrepareToClose. The flags _isClosing and _isCleanupComplete are shared: the first makes the
 * cleanup run once, and the second lets the Closing handler allow the close once cleanup has
 * finished.
 */
using AudioProcessor;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro.Controls;
using MediaStreamProcessor;
using Monitoring;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace IpCameraViewer
{
	public partial class MainWindow : MetroWindow, INotifyPropertyChanged
	{
		/// <summary>
		/// When the tray-on-close setting or the tray start-up option is on, the close is cancelled
		/// and the window is minimized and hidden. Otherwise the base handler runs and full cleanup
		/// starts. Because the method is async void, the event has returned by the time the awaited
		/// delay ends, so e.Cancel must be set before the await.
		/// </summary>
		protected override async void OnClosing(CancelEventArgs e)
		{
			if ((ApplicationProperties.AdvancedSettings.SystemTrayOnClose ?? false)
				|| StartupOptions.IsStartInSystemTray)
			{
				/* just hide window (resign minimizing) */

				e.Cancel = true;
				// Records the state in effect before the minimize below changes it.
				_previousWindowState = this.WindowState;
				if (!_isClosing)
				{   /* by default a window is minimized on hiding from taskbar, so we need to restore previous state,
					 * but if a window is closing, no need to restore a state */
					this.WindowState = WindowState.Minimized;
					// Gives the minimized state time to take effect before Hide runs.
					await Task.Delay(150); /* very important!!! */
				}
				this.Hide();
				base.OnClosing(e);
				/* normal closing logic (without closing window)... */
			}
			else
			{   /* normal closing logic... */
				base.OnClosing(e);
				CloseWindow();
			}
		}
		/// <summary>
		/// In tray mode it returns early unless the close came from the tray. Otherwise it cancels
		/// each close attempt and starts cleanup until _isCleanupComplete is true, and after that
		/// the close goes through. If e is not a CancelEventArgs, nothing happens.
		/// </summary>
		private void MetroWindow_Closing(object sender, EventArgs e)
		{
			if (((ApplicationProperties.AdvancedSettings.SystemTrayOnClose ?? false) || StartupOptions.IsStartInSystemTray)
				&& !IsClosedFromSystemTray)
				return;

			var cancelEventArgs = e as CancelEventArgs;
			if (cancelEventArgs != null && !_isCleanupComplete)
			{
				//cancel closing until the CleanUp process is completed
				cancelEventArgs.Cancel = true;
				CloseWindow();
			}
		}
		private void CloseWindow()
		{
			this.Hide();
			PrepareToClose();
		}

		/// <summary>
		/// Cleanup runs only once, because _isClosing is checked here and set before the first
		/// await. Each stage has its own catch, so a failure is logged and the later stages still
		/// run, and _isCleanupComplete is set even when earlier steps threw.
		/// </summary>
		private async void PrepareToClose()
		{
			if (_isClosing)
				return;

			try
			{
				Title = Title + ", " + Const.TITLE_ON_CLOSE;
				_isClosing = true;
				if (_notifyIcon != null)
				{
					_notifyIcon.Visible = false;
				}
				/* save temp settings */
				try
				{
					// The config is copied before the marker file is deleted.
					CreateConfigBackup();
				}
				catch (System.Exception ex)
				{
					Logger.Error(ex);
				}
				try
				{   /* After this, when app will start, temp settings won't be raised */
					DeleteFileOnClose();
				}
				catch (System.Exception ex)
				{
					Logger.Error(ex);
				}
				Task disconnectTask = Task.Run(() => DisconnectBotCloud());
				// Waits at most 10 seconds. On a timeout the disconnect keeps running in the
				// background, IsFaulted stays false, nothing is logged and cleanup carries on.
				await Task.WhenAny(disconnectTask, Task.Delay(TimeSpan.FromSeconds(10)));
				if (disconnectTask.IsFaulted)
				{
					Logger.Error("Task Error: " + disconnectTask.Exception?.ToString());
				}

				/*stop timers*/
				if (_dispatcherArp != null)
				{
					_dispatcherArp.Stop();
					_dispatcherArp.IsEnabled = false;
				}
				if (_dispatcherPing != null)
				{
					_dispatcherPing.Stop();
					_dispatcherPing.IsEnabled = false;
				}
				if (_dispatcherVideoRecordsCleaner != null)
				{
					_dispatcherVideoRecordsCleaner.Stop();
					_dispatcherVideoRecordsCleaner.IsEnabled = false;
				}
				/* Destroying ffmpeg-entities and resetting ffmpeg-settings. To reinit media-related ffmpeg params */
				PipedSoundPlayer.DestroyCachedPlayers();
				// The cached players, frame handlers and decoders are destroyed before the
				// application token is cancelled.
				PipedFramesHandler.DestroyCachedHandlers();
				MediaStreamDecoder.DestroyCachedDecoders();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			try
			{
				App.CancelApplicationToken();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			try
			{   /* cancel scheduler */
				// GetAwaiter().GetResult() blocks the UI thread until the scheduler lookup and its
				// shutdown complete.
				IScheduler quartzScheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
				if (quartzScheduler != null && !quartzScheduler.IsShutdown)
				{
					quartzScheduler.Shutdown().GetAwaiter().GetResult();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			// Set before Shutdown so that the Closing handler, when it runs, lets the close
			// through instead of cancelling it again.
			_isCleanupComplete = true;
			try
			{
				if (Application.Current != null)
				{
					Application.Current.Shutdown();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		/// <summary>
		/// Writes the marker fresh: any existing file is deleted first. If that delete fails (it is
		/// logged), the second Exists check skips writing, so the stale file stays.
		/// </summary>
		private void CreateFileOnStart()
		{
			try
			{   /* writes creation timestamp and current app path, so another instance could manipulate correctly */
				if (File.Exists(Const.TimestampFilePath))
				{
					DeleteFileOnClose();
				}
				if (!File.Exists(Const.TimestampFilePath))
				{
					using (StreamWriter sw = File.CreateText(Const.TimestampFilePath))
					{
						// The file has two lines, the local time as text and the full path of the
						// running executable.
						sw.WriteLine(DateTime.Now.ToString());
						sw.WriteLine(Process.GetCurrentProcess().MainModule.FileName);
					}
					// Adds the Hidden attribute to the existing attributes instead of replacing
					// them.
					File.SetAttributes(Const.TimestampFilePath, File.GetAttributes(Const.TimestampFilePath) | FileAttributes.Hidden);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private void DeleteFileOnClose()
		{
			try
			{
				// File.Delete does not throw when the file is missing, so a close without a marker
				// file logs nothing.
				File.Delete(Const.TimestampFilePath);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private void CreateConfigBackup()
		{
			try
			{
				// The true argument overwrites an existing backup.
				File.Copy(Const.ConfigFilePath, Const.ConfigBackupFilePath, true);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		/// <summary>
		/// Runs only if the window is still loaded. Temp-video processing sits between two 5-second
		/// waits.
		/// </summary>
		private async void MetroWindow_Closed(object sender, EventArgs e)
		{
			if (this.IsLoaded)
			{   /* this delay is need to detect or cancel closing in the possibly another application instance */
				await Task.Delay(5000);
				TimeToProcessAndCleanTempVideo();
				await Task.Delay(5000);
			}
		}

		private async void MainWindow_KeyDown(object sender, KeyEventArgs e)
		{
			// Updated before the mode checks, so any key counts as activity even in view-only or
			// user mode.
			IdleSinceDateTime = DateTime.Now;
			if (StartupOptions.IsViewOnly ||
				StartupOptions.IsUserMode)
				return;

			if (IsDialogOpened || this.IsAnyDialogOpen)
				return;

			// This first switch handles global keys whatever control has focus, and the second
			// switch is reached only when focus is outside editable and button-like controls.
			switch (e.Key)
			{
				case Key.Escape:
					if (_flyoutSettings.IsOpen)
					{
						FlyoutSettingsCancel();
					}

					if (_flyoutCameraSettings.IsOpen)
					{
						FlyoutCameraSettingsCancel();
					}

					// Outside full screen, Escape hides the title only when it is shown and the
					// Tiles or AddCamera frame is current, and shows it in every other case. In
					// full screen it raises the toolbar event instead.
					if (ViewMode != WindowMode.FullScreen)
					{
						if ((this.ShowTitleBar &&
							 (_currentFrame.Item1 == Const.Frames.Tiles ||
							  _currentFrame.Item1 == Const.Frames.AddCamera)))
						{
							ShowTitle(false);
						}
						else
						{
							ShowTitle(true);
						}
					}
					else
					{
						SwitchToolbarVisibility?.Invoke(this, new SwitchBarsEventArgs(null, true));
					}
					break;
				case Key.Enter:
					// The check is an exact comparison, so Ctrl+Shift+Enter does not match and
					// falls through to the flyout branches.
					if (Keyboard.Modifiers == ModifierKeys.Control)
					{
						ShowTitle(false, false);
					}
					else if (_flyoutSettings.IsOpen)
					{
						FlyoutSettingsSave();
						e.Handled = true;
					}
					else if (_flyoutCameraSettings.IsOpen)
					{
						await FlyoutCameraSettingsSave();
						e.Handled = true;
					}
					break;
				case Key.F1:
					ShowAboutDialogBox();
					break;
				case Key.F5:
					// F5 is marked handled but still passed to the base handler.
					e.Handled = true;
					base.OnKeyDown(e);
					break;
				case Key.F11:
					FullScreen_Switch();
					break;
			}
			if (IsEditableControl(e.OriginalSource))
				return; /* to allow using the keyboard in editable controls */

			if (IsButtonlikeControl(e.OriginalSource))
				return; /* keyboard buttons should allow buttons work like press from keyboard. so it's needed to get out in this case */

			switch (e.Key)
			{
				// Tab cycles through the flyouts. When the camera flyout is closed and a camera is
				// selected, it opens that camera's flyout and saves the general settings.
				// Otherwise, if the settings flyout is closed, it opens it and saves camera
				// settings; if it is open, it cancels it.
				case Key.Tab:
					if (!_flyoutCameraSettings.IsOpen && _comboCameras != null && _comboCameras.SelectedItem is CameraProperties)
					{
						SwitchCameraSettingsFlyout(((CameraProperties)_comboCameras.SelectedItem).Id, "Camera");
						FlyoutSettingsSave();
					}
					else if (!_flyoutSettings.IsOpen)
					{
						_flyoutSettings.IsOpen = true;
						await FlyoutCameraSettingsSave();
					}
					else if (_flyoutSettings.IsOpen)
					{
						FlyoutSettingsCancel();
					}
					ShowTitle(true);
					e.Handled = true;
					break;
				case Key.Back:
					// Navigates back only when no flyout is open and the key did not come from a
					// TextBox.
					if (!_flyoutCameraSettings.IsOpen &&
						!_flyoutSettings.IsOpen && !(e.OriginalSource is TextBox))
					{
						GoBack();
					}
					break;
			}
		}
		private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
		{
			switch (e.ChangedButton)
			{
				// The back and forward mouse buttons are marked handled and passed to the base
				// handler.
				case MouseButton.XButton1:
				case MouseButton.XButton2:
					e.Handled = true;
					base.OnMouseDown(e);
					break;
			}
		}

		/// <summary>
		/// Normal restores the rectangle saved on entering full screen. FullScreen saves the
		/// current rectangle and fills the primary screen. Any other value only stores the field.
		/// </summary>
		public WindowMode ViewMode
		{
			get { return _windowMode; }
			set
			{
				_windowMode = value;

				if (_windowMode == WindowMode.Normal)
				{   /* NormalView... see description in the enum */
					MaxWidth = Double.PositiveInfinity;
					MaxHeight = Double.PositiveInfinity;
					this.WindowState = WindowState.Normal;
					this.ResizeMode = ResizeMode.CanResizeWithGrip;
					this.ShowInTaskbar = true;
					this.ShowTitleBar = true;
					this.IgnoreTaskbarOnMaximize = false;
					if (_oldWindowLocation != null)
					{
						Left = _oldWindowLocation.Value.Left;
						Top = _oldWindowLocation.Value.Top;
						Width = _oldWindowLocation.Value.Width;
						Height = _oldWindowLocation.Value.Height;
					}
					_rectExpandScreen.Visibility = Visibility.Visible;
					_rectCollapseScreen.Visibility = Visibility.Collapsed;
					_btnFullScreen.ToolTip = Properties.Resources.MainWindow_btnFullScreen_ToolTip;

					_panelOptions.Visibility = Visibility.Visible;
				}
				else if (_windowMode == WindowMode.FullScreen)
				{   /* FullScreenView... see description in the enum */
					// Saved before any resizing, so a window at 100,50 with size 800x600 returns
					// to exactly that on going back to Normal.
					_oldWindowLocation = GetWindowRectangle();
					this.IgnoreTaskbarOnMaximize = true;
					MaxWidth = SystemParameters.PrimaryScreenWidth;
					MaxHeight = SystemParameters.PrimaryScreenHeight;
					Left = 0;
					Top = 0;
					Width = MaxWidth;
					Height = MaxHeight;
					this.WindowState = WindowState.Maximized;
					this.ShowTitleBar = false;
					this.ShowInTaskbar = false;
					this.ResizeMode = ResizeMode.NoResize;
					_rectExpandScreen.Visibility = Visibility.Collapsed;
					_rectCollapseScreen.Visibility = Visibility.Visible;
					_btnFullScreen.ToolTip = Properties.Resources.MainWindow_btnFullScreen_ToolTip_Normal_View;
					_panelOptions.Visibility = Visibility.Collapsed;

					SwitchToolbarVisibility?.Invoke(this, new SwitchBarsEventArgs(false, true));
				}
			}
		}

		public IList<LocalIPInfo> LANDevices => _lanDevices;
		private void FullScreen_Click(object sender, RoutedEventArgs e)
		{
			FullScreen_Switch();
		}

		/// <summary>
		/// Leaving full screen reapplies the topmost pin, because full screen does not set Topmost.
		/// ViewModeChanged fires after either direction.
		/// </summary>
		private void FullScreen_Switch()
		{
			if (_windowMode == WindowMode.FullScreen)
			{   /* NormalView... see description in the enum */
				ViewMode = WindowMode.Normal;
				CheckTopmost();
				ShowTitle(true);
			}
			else
			{   /* FullScreenView... see description in the enum */
				ViewMode = WindowMode.FullScreen;
				ShowTitle(false);
			}
			ViewModeChanged?.Invoke(this, EventArgs.Empty);
		}

		private void NewWindow_Click(object sender, RoutedEventArgs e)
		{
			StartNewWindow();
		}

		private void StartNewWindow()
		{   /* always side a new one (for example we can't detect the entry point, in that case app will be crashed) */
			// Starts another process from the current executable's path.
			Process.Start(Environment.ProcessPath);
		}

		private Rectangle GetWindowRectangle()
		{
			// The casts truncate, so Left 10.7 becomes 10.
			Rectangle rect = new Rectangle((int)Left, (int)Top, (int)ActualWidth, (int)ActualHeight);
			return rect;
		}

		private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// CheckWindowCommandsVisibility runs only when the width crosses
			// Const.WINDOW_SMALL_WIDTH in the matching direction. Shrinking to the limit or below
			// with the panel visible triggers it, and so does growing past the limit with the
			// panel collapsed. Resizes during closing are ignored.
			if (!_isClosing)
			{
				/* set WindowCommands.Visibility=Collapsed */
				if (e.NewSize.Width < e.PreviousSize.Width && _panelWindowCommands.Visibility == Visibility.Visible && e.NewSize.Width <= Const.WINDOW_SMALL_WIDTH)
				{   /* if visible & "IsWindowSmall" */
					CheckWindowCommandsVisibility();
				}
				/* reset WindowCommands.Visibility=Visible */
				else if (e.NewSize.Width > e.PreviousSize.Width && _panelWindowCommands.Visibility == Visibility.Collapsed && e.NewSize.Width > Const.WINDOW_SMALL_WIDTH)
				{   /* if collapsed & "IsWindowBig" */
					CheckWindowCommandsVisibility();
				}
			}
		}
		/// <summary>
		/// A default instance is assigned before parsing, so when parsing the command line throws,
		/// that default is kept and carries the error message.
		/// </summary>
		public StartupOptions StartupOptions
		{
			get
			{
				/* init from args if not initialized yet */
				if (_startupOptions == null)
				{
					_startupOptions = new StartupOptions();
					try
					{
						_startupOptions = new StartupOptions(Environment.GetCommandLineArgs());
					}
					catch (Exception ex)
					{
						_startupOptions.ErrorMessage = Properties.Resources.MainWindow_Startup_Error + " " + ex.Message;
					}
				}
				return _startupOptions;
			}
		}
		/// <summary>
		/// Created on first access and bound to this window, and the same pattern is used for the
		/// two properties below.
		/// </summary>
		public DynamicAppearanceSettings DynamicAppearanceSettings
		{
			get
			{
				if (_dynamicAppearanceSettings == null)
				{
					_dynamicAppearanceSettings = new DynamicAppearanceSettings(this);
				}
				return _dynamicAppearanceSettings;
			}
		}
		public DynamicMainScreenSettings DynamicMainScreenSettings
		{
			get
			{
				if (_dynamicMainScreenSettings == null)
				{
					_dynamicMainScreenSettings = new DynamicMainScreenSettings(this);
				}
				return _dynamicMainScreenSettings;
			}
		}
		public DynamicAdvancedSettings DynamicAdvancedSettings
		{
			get
			{
				if (_dynamicAdvancedSettings == null)
				{
					_dynamicAdvancedSettings = new DynamicAdvancedSettings(this);
				}
				return _dynamicAdvancedSettings;
			}
		}
		private void _mainFrame_ContentRendered(object sender, EventArgs e)
		{
			// After the frame renders, the start-up options are flagged as used and the pending
			// target frame is cleared.
			StartupOptions.IsAlreadyUsed = true;
			this.GoToFrame = null;
		}

		private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// CanExecute is set only when at least one Ctrl+S or Ctrl+C subscriber exists, and
			// otherwise it is left unchanged.
			if (ExecutedCtrlS != null || ExecutedCtrlC != null)
			{
				e.CanExecute = true;
			}
		}

		private void CommandBinding_Executed_Ctrl_S(object sender, ExecutedRoutedEventArgs e)
		{
			ExecutedCtrlS?.Invoke(sender, e);
		}
		private void CommandBinding_Executed_Ctrl_C(object sender, ExecutedRoutedEventArgs e)
		{
			ExecutedCtrlC?.Invoke(sender, e);
		}
		private void CheckTopmost()
		{
			// The window is topmost exactly when the pin-cancel marker is visible.
			Topmost = _rectTopMostPinCancel.Visibility == Visibility.Visible;
		}

		#region tmp-check & auto-operations
		/// <summary>
		/// Nothing starts when a process with the checker's name is already running. Arguments come
		/// from the _startupOptions field, not the property, so when the options were never created
		/// the checker starts with no arguments.
		/// </summary>
		private void RunOperationChecker()
		{
			try
			{
				if (MediaUtils.IsProcessRun(Const.APPLICATION_CHECKER_NAME))
					return;  /* OpChecker is already Running */

				string OperationCheckerArgs = "";
				if (_startupOptions != null)
				{
					// Each argument is prefixed with a space, so ["-a", "b"] becomes " -a b".
					foreach (string arg in _startupOptions.StartupArgs)
						OperationCheckerArgs += " " + arg;
				}
				ProcessStartInfo process = new ProcessStartInfo(Const.APPLICATION_CHECKER, OperationCheckerArgs);
				process.UseShellExecute = true;
				Process.Start(process);
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}
		#endregion tmp-check & auto-operations
	}
}
