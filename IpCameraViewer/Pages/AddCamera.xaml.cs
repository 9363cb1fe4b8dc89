/*
 * Code-behind for the add-camera page: it takes a camera address typed by the user or picked from
 * a LAN or webcam list, works out a working stream for it, then saves it and opens the live view.
 * Webcam addresses are built into camera properties directly. Network addresses are normalised,
 * then probed on a BackgroundWorker by a PathFinder, whose progress callback fills a per-path
 * report on the UI thread. The result goes through CheckSuccess, which may prompt for credentials
 * and re-test them before saving. A shared _isLeaving flag and a cancellation token stop callbacks
 * and searches once the page is being left or the search is interrupted.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using IPCameraViewer.Tools;
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using MJPEGProcessor;
using Monitoring;
using Xceed.Wpf.Toolkit;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;

#endregion

namespace IpCameraViewer.Pages
{
	/// <summary>
	///     Interaction logic for AddCamera.xaml
	/// </summary>
	public partial class AddCamera : INotifyPropertyChanged
	{
		/// <summary>
		/// Hooks the page to the main window: device-list changes refresh the LAN list, and the
		/// LAN-scan state is applied now or when the scan finishes. Unloaded removes both
		/// subscriptions.
		/// </summary>
		public AddCamera()
		{
			InitializeComponent();

			ParentWindow.ListDevicesChanged += DevicesList_Changed;

			// When the scan has already finished, LanScanned will not be raised again, so the
			// finished state is applied immediately instead of subscribing.
			if (ParentWindow.IsLanScanned)
			{
				LanScanned();
			}
			else
			{
				ParentWindow.LanScanned += LanScanned;
			}

			// The webcam enumeration only starts if the webcam list is shown.
			if (_webCamerasList.Visibility == Visibility.Visible)
			{
				LoadWebcamerasList();
			}

			ParentWindow.IdleSinceDateTime = DateTime.Now;
			Unloaded += AddCamera_Unloaded;
		}

		/// <summary>
		/// Worker, path finder and token source of the current network search; each new search
		/// cancels the previous ones and replaces all three.
		/// </summary>
		private BackgroundWorker _backgroundWorker;
		private PathFinder _pathFinder;
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Volatile because it is read from worker threads and dispatcher callbacks; once true,
		/// progress updates, result handling and list refreshes stop.
		/// </summary>
		private volatile bool _isLeaving;

		/// <summary>
		/// Alternating row backgrounds for the search report; both use the same grey with different
		/// alpha.
		/// </summary>
		private readonly Brush _gridColor1 = new SolidColorBrush(Color.FromArgb(153, 91, 91, 91));
		private readonly Brush _gridColor2 = new SolidColorBrush(Color.FromArgb(85, 91, 91, 91));

		/// <summary>
		/// Detaches from the main window's events so an unloaded page no longer receives list or
		/// scan notifications.
		/// </summary>
		void AddCamera_Unloaded(object sender, RoutedEventArgs e)
		{
			ParentWindow.ListDevicesChanged -= DevicesList_Changed;
			ParentWindow.LanScanned -= LanScanned;
		}

		/// <summary>
		/// Enumerates webcams off the UI thread and binds the result to the webcam list when done.
		/// </summary>
		private void LoadWebcamerasList()
		{
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += (obj, args) =>
			{
				try
				{
					// An exception is only logged, leaving Result null, so the completion handler
					// treats it like "no cameras".
					args.Result = MediaUtils.GetWebCameras();
				}
				catch (Exception e)
				{
					Logger.Error(e);
				}
			};

			backgroundWorker.RunWorkerCompleted += (obj, args) =>
				Application.Current.Dispatcher.Invoke((Action) (() =>
				{
					// With a null result the progress indicator stays visible and the add icon
					// stays hidden.
					if (args.Result != null)
					{
						_webCamerasList.ItemsSource = (List<WebCameraInfo>) args.Result;
						WebcamScanProgressVisibility = Visibility.Collapsed;
						AddWebcamIconVisibility = Visibility.Visible;
					}

					// An empty or missing result disables and dims the list so no entry can be
					// picked.
					if (_webCamerasList.Items == null || _webCamerasList.Items.Count == 0)
					{
						_webCamerasList.IsEnabled = false;
						_webCamerasList.Opacity = 0.2;
					}
				}), DispatcherPriority.DataBind);

			backgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Clears the input fields and report, marks the page as leaving (cancelling any search)
		/// and returns to the tiles frame.
		/// </summary>
		private async void _buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;
			_cameraUrl.Clear();
			_login.Clear();
			_password.Clear();
			_checkedPaths.Clear();
			PrepareToLeavePage();
			((MainWindow) Application.Current.MainWindow).ChangeFrameAsync(Const.Frames.Tiles);
			
		}

		/// <summary>
		/// Dispatches on the address prefix, compared case-insensitively: a webcam address is
		/// connected locally, anything else goes through the network search.
		/// </summary>
		private void _buttonSave_Click(object sender, RoutedEventArgs e)
		{
			bool isWebCameraRequested = _cameraUrl.Text.ToLower().StartsWith(Const.WEBCAMERA_PATH_PREFIX);
			if (isWebCameraRequested)
			{
				ConnectLocalSource();
			}
			else
			{
                ConnectNetworkDevice();
			}
		}

        /// <summary>
        /// Builds properties for a local webcam without any probing; the name is the address with
        /// the webcam prefix removed, e.g. prefix + "Cam A" gives the name "Cam A".
        /// </summary>
        private void ConnectLocalSource()
        {
            string cameraOrginalUrlString = _cameraUrl.Text.Trim();
            string cameraName = cameraOrginalUrlString.Replace(Const.WEBCAMERA_PATH_PREFIX, "");
            string soundSource = null;
            // Picks the first sound capture device whose description does not contain "??"; if
            // none qualifies or enumeration fails, the camera is saved without a sound source.
            try
            {
                var availableSoundDevices = MediaUtils.GetSoundCaptureDevices();
                if (availableSoundDevices != null)
                {
                    foreach (var soundDeviceInfo in availableSoundDevices)
                    {
                        if (!soundDeviceInfo.Description.Contains("??"))
                        {
                            soundSource = soundDeviceInfo.Description;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }

            // PathStatus is preset to SUCCESS, so CheckSuccess saves the camera and navigates to
            // its live view straight away.
            CameraProperties cam = new CameraProperties()
            {
                Path = cameraOrginalUrlString,
                Name = cameraName,
                Type = "webcamera",
                OrderNum = -1,
                StreamMode = Const.StreamMode.WEBCAM,
                SoundSource = soundSource,
                TransportProtocol = Const.TransportProtocol.TCP,
                ArchiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition),
                AudioTracksCounter = 0,
                IsEnabled = true,
                PathStatus = Const.PathStatus.SUCCESS
            };

            CheckSuccess(cam);
        }

        /// <summary>
        /// Validates and normalises the typed address and credentials, then runs the path search on
        /// a BackgroundWorker; the result is handed to CheckSuccess.
        /// </summary>
        private void ConnectNetworkDevice()
        {
            try
            {
                string cameraHost = null;
                int cameraPort = 0;
                string username = null;
                string password = null;
                string schema = null;
                string host = null;

                string cameraOriginalUrl = null;
                string cameraOriginalLogin = null;
                string cameraOriginalPwd = null;

                // Protocol toggles are read on the UI thread now, because the worker later
                // receives them only as a plain bool array.
                bool isOnvifChecked = _checkOnvif.IsChecked.GetValueOrDefault();
                bool isRtspChecked = _checkRtsp.IsChecked.GetValueOrDefault();
                bool isMjpegChecked = _checkMjpeg.IsChecked.GetValueOrDefault();

                ParentWindow.IdleSinceDateTime = DateTime.Now;
                _checkedPaths.Clear();

                // An empty address shows a warning and nothing else happens.
                if (string.IsNullOrWhiteSpace(_cameraUrl.Text))
                {
                    ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetUrl_Message);
                    return;
                }

                _cameraUrl.Text = _cameraUrl.Text.Trim()
                    .Replace("RTSP://", "rtsp://")
                    .Replace("HTTP://", "http://")
                    .Replace("WEBCAM://", "webcam://")
                    .Replace("Rtsp://", "rtsp://")
                    .Replace("Http://", "http://")
                    .Replace("Webcam://", "webcam://");

                // rtsps addresses are rewritten to plain rtsp, together with the port text and the
                // query flag in the replacements below, before being parsed.
                if (_cameraUrl.Text.ToLower().StartsWith("rtsps://"))
                {
                    _cameraUrl.Text = _cameraUrl.Text.Replace("rtsps://", "rtsp://")
                        .Replace("RTSPS://", "rtsp://")
                        .Replace("Rtsps://", "rtsp://");
                    _cameraUrl.Text = _cameraUrl.Text.Replace(":7441", ":7447");
                    _cameraUrl.Text = _cameraUrl.Text.Replace("?enableSrtp", "");
                }


                // With authentication ticked, at least one of login or password must be given; an
                // all-whitespace login is kept as typed rather than trimmed to empty.
                if (_checkAuthenticationRequired.IsChecked.GetValueOrDefault())
                {
                    cameraOriginalLogin = _login.Text.Trim();
                    if (cameraOriginalLogin.Length == 0 && _login.Text.Length > 0)
                    {
                        cameraOriginalLogin = _login.Text;
                    }

                    cameraOriginalPwd = _password.Password;
                    if (string.IsNullOrEmpty(cameraOriginalLogin) && string.IsNullOrEmpty(cameraOriginalPwd))
                    {
                        ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetLoginAndPassword);
                        return;
                    }
                }

                // The returned array holds scheme, user name, password, host, port and path in
                // that order; the port is unboxed as an int, so that slot must hold an int.
                Object[] compObj = MediaUtils.GetPathParts(_cameraUrl.Text);
                //object[] {scheme, username, password, host, port, pathToStreamName};

                schema = (string) compObj[0];
                username = (string) compObj[1];
                password = (string) compObj[2];
                cameraHost = (string) compObj[3];
                cameraPort = (int) compObj[4];
                host = (string) compObj[5];

                // Credentials embedded in the address are moved into the login fields only when
                // URL-decoding changes them, e.g. "a%40b" decodes to "a@b"; the "user:password@"
                // part is then removed from the address text.
                if (username != null && password != null && !_checkAuthenticationRequired.IsChecked.GetValueOrDefault())
                {
                    var decodedUserName = HttpUtility.UrlDecode(username);
                    var decodedPwd = HttpUtility.UrlDecode(password);
                    if (decodedUserName != username || decodedPwd != password)
                    {
                        cameraOriginalLogin = decodedUserName;
                        cameraOriginalPwd = decodedPwd;
                        _checkAuthenticationRequired.IsChecked = true;
                        _login.Text = decodedUserName;
                        _password.Password = decodedPwd;
                        _cameraUrl.Text = _cameraUrl.Text.Replace(username + ":" + password + "@", "");
                        cameraOriginalUrl = _cameraUrl.Text.Trim();
                    }
                }

                // A missing host means the address could not be parsed, and the search is not
                // started.
                if (cameraHost == null)
                {
                    ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetIncorrectIp_Message);
                    return;
                }

                // Marks every LAN device whose address text contains the host as already seen,
                // then refreshes the list; leaving the page stops the loop.
                if (LANDevices != null)
                {
                    foreach (LocalIPInfo localIpInfo in LANDevices)
                    {
                        if (_isLeaving) return;
                        if (localIpInfo.IPAddress.Contains(cameraHost))
                        {
                            localIpInfo.IsAlreadySeen = true;
                        }
                    }

                    UpdateDevicesList();
                }


                cameraOriginalUrl = _cameraUrl.Text.Trim();
                if (!cameraOriginalUrl.Contains(":/") && !cameraOriginalUrl.Contains(":\\"))
                {
                    cameraOriginalUrl = "http://" + cameraOriginalUrl;
                }

                ShowInProgress(true);

                // Cancels and disposes the previous search's token source and cancels its
                // PathFinder before new ones are created, so a second click restarts the search.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                }

                if (_pathFinder != null)
                {
                    _pathFinder.Cancel();
                }

                _cancellationTokenSource = new CancellationTokenSource();
                _backgroundWorker = new BackgroundWorker();
                _backgroundWorker.WorkerSupportsCancellation = true;
                _pathFinder = new PathFinder();

                // Runs on a worker thread; UI changes such as disabling Save are posted to the
                // dispatcher.
                _backgroundWorker.DoWork += (obj, args) =>
                {
                    Application.Current.Dispatcher.BeginInvoke((Action) (() =>
                    {
                        _buttonSave.IsEnabled = false;
                    }), DispatcherPriority.DataBind);

                    // Reset per search; the progress callback sets it again if any probed path
                    // reports an authentication error.
                    _needCorrectLoginAndPassword = false;


                    // The bool array is ordered ONVIF, RTSP, MJPEG; the token comes in as the
                    // worker argument, and ShowSearchingProgress receives progress reports.
                    CameraProperties cam = _pathFinder.DefineCameraProperties(cameraHost, cameraPort, cameraOriginalUrl,
                        cameraOriginalLogin, cameraOriginalPwd, new[] {isOnvifChecked, isRtspChecked, isMjpegChecked},
                        (CancellationToken) args.Argument, ShowSearchingProgress);

                    // When the worker was cancelled, Result is not set and the completion handler
                    // skips CheckSuccess.
                    if (((BackgroundWorker) obj).CancellationPending)
                    {
                        args.Cancel = true;
                    }
                    else
                    {
                        args.Result = cam;
                    }
                };

                _backgroundWorker.RunWorkerCompleted += (obj, args) =>
                {
                    // An exception from the search is only logged and the progress panel hidden;
                    // CheckSuccess is not called and no message is shown.
                    if (args.Error != null)
                    {
                        Logger.Error(args.Error);
                        ShowInProgress(false);
                        return;
                    }

                    if (!args.Cancelled) //если не прервана вручную
                    {
                        CameraProperties cam = null;
                        try
                        {
                            // A cast failure is logged and leaves cam null, which CheckSuccess
                            // reports as a failed search.
                            cam = (CameraProperties) args.Result;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }

                        CheckSuccess(cam);
                    }

                    // Save is re-enabled once the worker completes, whatever the outcome.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _buttonSave.IsEnabled = true;
                        ParentWindow.IdleSinceDateTime = DateTime.Now;
                    }), DispatcherPriority.DataBind);
                };

                // The token is passed as the worker argument so DoWork reads this search's token
                // rather than the field, which a later search replaces.
                _backgroundWorker.RunWorkerAsync(_cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                if (!_isLeaving)
                {
                    ParentWindow.ShowError(e);
                }

                ShowInProgress(false);
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Decides the outcome of a search. An authentication error first prompts for credentials;
        /// a success saves the camera and opens its live view; anything else shows an error and
        /// marks the search as failed.
        /// </summary>
        private async void CheckSuccess(CameraProperties cam)
        {
            if (_isLeaving) return;
            if (cam != null)
            {
                bool isAuthinticated = cam.PathStatus != Const.PathStatus.AUTH_ERROR;
                bool userSetPassword = false;
                // An AUTH_ERROR result makes RetrieveCredentials loop over login prompts; if the
                // user cancels, the method ends with the controls restored by that call.
                if (!isAuthinticated)
                {
                    EnableMainControls(false);
                    isAuthinticated = await RetrieveCredentials(cam);
                    userSetPassword = true;
                }

                if (!isAuthinticated)
                {
                    return;
                }

                // Only MJPEG cameras whose credentials were just entered get an extra stream
                // check; despite the name, the flag ends up true when that check fails.
                bool isCheckWhetherStreamingIsPossible = userSetPassword && cam.StreamMode == Const.StreamMode.MJPEG;

                if (isCheckWhetherStreamingIsPossible)
                    isCheckWhetherStreamingIsPossible = !await Task.Run(() =>
                        MjpegDecoder.CheckStream(cam.Path, cam.AuthLogin, cam.AuthPassword,
                            cam.AuthorizationScheme == Const.AuthorizationScheme.HtFulsec));

                // Error text gets the second message appended unless both the login and password
                // fields are filled.
                if (isCheckWhetherStreamingIsPossible)
                {
                    ParentWindow.ShowError(Properties.Resources.AddCamera_Failed_Message_1 +
                                           (!(!string.IsNullOrWhiteSpace(_login.Text) &&
                                              !string.IsNullOrWhiteSpace(_password.Password))
                                               ? " " + Properties.Resources.AddCamera_Failed_Message_2
                                               : ""));
                    // Setting FAIL here means the status check below also takes its failure
                    // branch.
                    cam.PathStatus = Const.PathStatus.FAIL;
                    SearchFailed();
                }


                if (cam.PathStatus == Const.PathStatus.SUCCESS)
                {
                    // The camera is saved before the web UI probe, which runs in the background
                    // and saves its own result; the probe date is written even when nothing is
                    // detected, and errors are only logged.
                    cam.Save();

                    _ = Task.Run(() =>
                    {
                        try
                        {
                            cam.WebUiProbeDate = DateTime.Now;
                            var detected = IPCameraViewer.Tools.WebUiLocator.TryDetectWebUi(cam.Path);
                            if (!string.IsNullOrEmpty(detected))
                            {
                                cam.WebUi = detected;
                            }
                            cam.SaveWebUi();
                        }
                        catch (Exception e)
                        {
                            Monitoring.Logger.Error(e);
                        }
                    });

                    // Marks the page as leaving before refreshing the list and navigating, so late
                    // progress callbacks are ignored.
                    PrepareToLeavePage();

                    ParentWindow.UpdateCamerasList();

                    ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, cam.Id);
                    return;
                }
                else
                {
                    if (!_isLeaving)
                    {
                        ParentWindow.ShowError(string.Format(Properties.Resources.AddCamera_FailedToConnect_Message, cam.Path));
                        SearchFailed();
                    }
                }
            }
            else
            {
                ParentWindow.ShowError(Properties.Resources.AddCamera_Failed_Message_1 +
                                       (_needCorrectLoginAndPassword &&
                                        !_checkAuthenticationRequired.IsChecked.GetValueOrDefault()
                                           ? " " + Properties.Resources.AddCamera_Failed_Message_2
                                           : "") +
                                       (_needCorrectLoginAndPassword &&
                                        _checkAuthenticationRequired.IsChecked.GetValueOrDefault()
                                           ? " " + Properties.Resources.AddCamera_Failed_Message_3
                                           : ""));
                SearchFailed();
                return;
            }
        }

		/// <summary>
		/// Shows the search as finished but failed: full progress bar, failure message, and the
		/// interrupt button relabelled to OK.
		/// </summary>
		private void SearchFailed()
		{
			_progressBar.Value = _progressBar.Maximum;
			GeneralProgressMessage = Properties.Resources.AddCamera_Failed_Message_1;
			_buttonInterruptText.Text = Properties.Resources.General_OK;
		}

		/// <summary>
		/// Prompts for login and password and tests them against the camera; returns true with
		/// PathStatus set to SUCCESS only on an OK response.
		/// </summary>
		private async Task<bool> RetrieveCredentials(CameraProperties cam)
		{
			LoginDialogData result = await ParentWindow.ShowLoginAsync(
				Properties.Resources.AddCamera_AuthRequired_Title,
				Properties.Resources.AddCamera_AuthRequired_Message,
				new LoginDialogSettings {ColorScheme = MetroDialogColorScheme.Accented, NegativeButtonVisibility = Visibility.Visible});


			// A null dialog result means the user cancelled, so the progress panel is hidden and
			// the controls re-enabled.
			if (result == null)
			{
				ShowInProgress(false);
				EnableMainControls(true);
				return false;
			}
			
			cam.AuthLogin = result.Username;
			cam.AuthPassword = result.Password;

			

			// Starts as Forbidden so that an exception while probing counts as rejected
			// credentials and leads to a new prompt.
			HttpStatusCode status = HttpStatusCode.Forbidden;

			try
			{
				status = MediaUtils.RemoteUrlExists(cam);
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}

			// Rejected credentials show a message and prompt again recursively; this repeats until
			// the user cancels or the server returns something else.
			if (status == HttpStatusCode.Forbidden || status == HttpStatusCode.Unauthorized)
			{
				var messageResult =
					ParentWindow.ShowModalMessageExternal(Properties.Resources.AddCamera_AuthFailed_Title,
						Properties.Resources.AddCamera_AuthFailed_Message, MessageDialogStyle.Affirmative,
						new MetroDialogSettings {ColorScheme = MetroDialogColorScheme.Accented});
				return await RetrieveCredentials(cam);
			}
			else
			{
				// Any other non-OK status ends the attempt with a connection-failed message and no
				// further prompts.
				if (status != HttpStatusCode.OK)
				{

					var messageResult =
						ParentWindow.ShowModalMessageExternal(Properties.Resources.AddCamera_ConnectionFailed_Title,
							Properties.Resources.AddCamera_ConnectionFailed_Message, MessageDialogStyle.Affirmative,
							new MetroDialogSettings
								{ColorScheme = MetroDialogColorScheme.Accented});

					return false;
				}
				else
				{
					cam.PathStatus = Const.PathStatus.SUCCESS;
					return true;
				}
			}
		}


		/// <summary>
		/// Switches between the searching state (report cleared, progress shown, form locked) and
		/// the idle state (progress hidden, form unlocked, interrupt button relabelled to cancel).
		/// </summary>
		public void ShowInProgress(bool show)
		{
			if (show)
			{
				_panelReport.Children.Clear();
				_buttonInterrupt.IsEnabled = true;
				EnableMainControls(false);
				// The field is cleared without a change notification, so bindings keep the
				// previous message until a new one is set.
				_progressMessage = null;
				_panelProgressBar.Visibility = Visibility.Visible;
			}
			else
			{
				_buttonInterrupt.IsEnabled = false;
				EnableMainControls(true);
				_panelProgressBar.Visibility = Visibility.Collapsed;
				_buttonInterruptText.Text = Properties.Resources.MainWindow_CancelButton;
			}
		}

		/// <summary>
		/// Stops the current search three ways: the token seen by the path finder, all pending web
		/// requests, and the worker's cancellation flag, which keeps a late result from reaching
		/// CheckSuccess.
		/// </summary>
		private void _buttonInterrupt_Click(object sender, RoutedEventArgs e)
		{
			_buttonInterrupt.IsEnabled = false;
			ParentWindow.IdleSinceDateTime = DateTime.Now;
			ShowInProgress(false);
			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
			}
			CancelAllWebRequests();

			if (_backgroundWorker != null)
			{
				_backgroundWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Cancels web requests on a worker thread so the UI does not block; any exception from
		/// this is discarded.
		/// </summary>
		private void CancelAllWebRequests()
		{
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += (obj, args) =>
			{
				try
				{
					MediaUtils.CancelAllWebRequests();
				}
				catch (Exception)
				{ }
			};

			backgroundWorker.RunWorkerAsync();
		}

		/// <summary>
		/// A left click on a LAN entry copies its IP text block into the address box, found by name
		/// in the entry's name scope; the list must be expanded.
		/// </summary>
		private void menuIPfromLAN_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && _devicesList.IsExpanded)
			{
				var ip = ((StackPanel) sender).FindName("_lanIp") as TextBlock;
				if (ip != null)
				{
					_cameraUrl.Text = ip.Text.Trim();
				}
				else
				{
					_cameraUrl.Text = string.Empty;
				}
			}

			ParentWindow.IdleSinceDateTime = DateTime.Now;
		}

		/// <summary>
		/// Same as the LAN entry handler, but prefixes the webcam name with the webcam path prefix
		/// so saving takes the local-source path.
		/// </summary>
		private void menuPathFromWebcamsList_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && _webCamerasList.IsExpanded)
			{
				var ip = ((StackPanel) sender).FindName("_webcamName") as TextBlock;
				if (ip != null)
				{
					_cameraUrl.Text = Const.WEBCAMERA_PATH_PREFIX + ip.Text.Trim();
				}
				else
				{
					_cameraUrl.Text = string.Empty;
				}

			}

			ParentWindow.IdleSinceDateTime = DateTime.Now;
		}

		/// <summary>
		/// Sets the leaving flag first, then locks the form, cancels and disposes the token source
		/// and cancels pending web requests; any failure is only logged.
		/// </summary>
		private void PrepareToLeavePage()
		{
			try
			{
				_isLeaving = true;
				EnableMainControls(false);
				try
				{
					if (_cancellationTokenSource != null)
					{
						_cancellationTokenSource.Cancel();
						_cancellationTokenSource.Dispose();
					}
				}
				catch (Exception e)
				{
					Logger.Error(e);
				}

				CancelAllWebRequests();
			}
			catch (Exception e)
			{
				Logger.Error(e);
			}
		}

		/// <summary>
		/// The form, Save and Cancel are always enabled or disabled together.
		/// </summary>
		private void EnableMainControls(bool enable)
		{
			_form.IsEnabled = enable;
			_buttonSave.IsEnabled = enable;
			_buttonCancel.IsEnabled = enable;
		}

		private MainWindow ParentWindow
		{
			get { return (MainWindow) Application.Current.MainWindow; }
		}

		/// <summary>
		/// Shows or hides the login panel to match the checkbox and clears both fields either way;
		/// the null check skips the handler if it runs before the panel field is set.
		/// </summary>
		private void CheckAuthenticationRequired_Checked(object sender, RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;
			if (_panelAuthData != null)
			{
				if (_checkAuthenticationRequired.IsChecked.GetValueOrDefault())
					_panelAuthData.Visibility = Visibility.Visible;
				else
					_panelAuthData.Visibility = Visibility.Collapsed;

				_login.Clear();
				_password.Clear();
			}
		}

		/// <summary>
		/// Progress callback from the path finder, called from the search thread. It updates the
		/// progress bar and message and adds or updates the report row for a path; result holds the
		/// path id, its text and its status.
		/// </summary>
		private void ShowSearchingProgress(int? currentValue, int? maxValue, Tuple<int, string, Const.PathStatus> result,
			string generalMessage)
		{
			// Checked again inside the dispatched action, because leaving or cancelling may happen
			// before the queued action runs.
			if (_isLeaving || Application.Current == null || _pathFinder != null && _pathFinder.IsCanceled)
				return;

			Application.Current.Dispatcher.BeginInvoke((Action) (() =>
			{
				ParentWindow.IdleSinceDateTime = DateTime.Now;
				if (_isLeaving || (_pathFinder != null && _pathFinder.IsCanceled))
					return;

				if (maxValue != null)
				{
					_progressBar.Maximum = maxValue.Value;
				}

				// A null current value advances the bar by one step.
				if (currentValue != null)
				{
					_progressBar.Value = currentValue.Value;
				}
				else
				{
					_progressBar.Value++;
				}

				if (generalMessage != null)
				{
					GeneralProgressMessage = generalMessage;
				}

				Label statusLabel = null;
				DockPanel statusRow = null;

				if (result != null)
				{
					// Report rows are DockPanels whose children are a hidden TextBox with the path
					// id, the path label and the status element, in that order; the id finds an
					// existing row.
					foreach (var obj in _panelReport.Children)
					{
						if (_isLeaving) return;
						if (obj is DockPanel)
						{
							var textBox = ((DockPanel) obj).Children[0] as TextBox;
							if (textBox != null && textBox.Text == result.Item1.ToString())
							{
								statusLabel = ((DockPanel) obj).Children[2] as Label;
								statusRow = ((DockPanel) obj);
								break;
							}
						}
					}

					if (statusLabel != null)
					{
						// An existing row whose path fails or hits a closed port is hidden; any
						// other status replaces its status element.
						if (result.Item3 == Const.PathStatus.BadIpPortCombination ||
						    result.Item3 == Const.PathStatus.FAIL)
							statusRow.Visibility = Visibility.Collapsed;
						else
							statusLabel.Content = GetStatusContent(result.Item3);
					}
					else
					{
						// A new row's colour alternates with the row count: the first row (count
						// 0) gets the lighter _gridColor2, the second _gridColor1.
						DockPanel defenitionStringBlock = new DockPanel();
						defenitionStringBlock.Background = _panelReport.Children.Count % 2 > 0
							? _gridColor1
							: _gridColor2;

						TextBox pathId = new TextBox();
						pathId.Text = result.Item1.ToString();
						pathId.Visibility = Visibility.Collapsed;
						defenitionStringBlock.Children.Add(pathId);

						Label reportInfo = new Label();
						reportInfo.Foreground = Brushes.White;
						reportInfo.FontSize = 16;
						// The path is shown with any embedded credentials removed.
						reportInfo.Content = EscapePassword(result.Item2);

						defenitionStringBlock.Children.Add(reportInfo);

						Label status = new Label();
						status.HorizontalContentAlignment = HorizontalAlignment.Right;
						status.Content = GetStatusContent(result.Item3);

						defenitionStringBlock.Children.Add(status);
						_panelReport.Children.Add(defenitionStringBlock);
					}

					// Remembered so CheckSuccess can mention credentials if the search ends
					// without a camera.
					if (result.Item3 == Const.PathStatus.AUTH_ERROR)
					{
						_needCorrectLoginAndPassword = true;
					}
				}
			}), DispatcherPriority.DataBind);
		}

		/// <summary>
		/// Builds the status element for a report row: an 18x18 silver rectangle shaped by the
		/// opacity mask of an icon resource, with a tooltip per status. Statuses not listed get an
		/// indeterminate progress bar showing the path is still being checked.
		/// </summary>
		private object GetStatusContent(Const.PathStatus status)
		{
			if (status == Const.PathStatus.FAIL)
			{
				// The icon resource is only used for its OpacityMask; each call creates a new
				// rectangle so no element is shared between rows.
				var sourceTextRectangle = (Rectangle) TryFindResource("_iconPageDelete");
				Rectangle iconTextNotFound = new Rectangle();
				iconTextNotFound.Margin = new Thickness(0, 0, 10, 0);
				iconTextNotFound.Fill = Brushes.Silver;
				iconTextNotFound.Width = 18;
				iconTextNotFound.Height = 18;
				iconTextNotFound.OpacityMask = sourceTextRectangle.OpacityMask;
				iconTextNotFound.ToolTip = Properties.Resources.AddCamera_ScanResultIncorrect_Message;

				return iconTextNotFound;
			}
			if (status == Const.PathStatus.BadIpPortCombination)
			{
				var sourceTextRectangle = (Rectangle) TryFindResource("_iconPageDelete");
				Rectangle iconTextNotFound = new Rectangle();
				iconTextNotFound.Margin = new Thickness(0, 0, 10, 0);
				iconTextNotFound.Fill = Brushes.Silver;
				iconTextNotFound.Width = 18;
				iconTextNotFound.Height = 18;
				iconTextNotFound.OpacityMask = sourceTextRectangle.OpacityMask;
				iconTextNotFound.ToolTip = Properties.Resources.AddCamera_PortClosed_Tooltip;

				return iconTextNotFound;
			}
			if (status == Const.PathStatus.SUCCESS)
			{
				var sourceTextRectangle = (Rectangle) TryFindResource("_iconPageFound");
				Rectangle iconTextFound = new Rectangle();
				iconTextFound.Fill = Brushes.Silver;
				iconTextFound.Width = 18;
				iconTextFound.Height = 18;
				iconTextFound.Margin = new Thickness(0, 0, 10, 0);
				iconTextFound.OpacityMask = sourceTextRectangle.OpacityMask;
				iconTextFound.ToolTip = Properties.Resources.AddCamera_UrlCorrect_Tooltip;

				return iconTextFound;
			}
			// Authentication errors use an orange fill instead of silver.
			if (status == Const.PathStatus.AUTH_ERROR)
			{
				var sourceTextRectangle = (Rectangle)TryFindResource("_iconPageNeedAuth");
				Rectangle iconTextNeedAuth = new Rectangle();
				iconTextNeedAuth.Fill =
					new SolidColorBrush(Color.FromRgb(242, 120, 75));

				iconTextNeedAuth.Width = 18;
				iconTextNeedAuth.Height = 18;
				iconTextNeedAuth.Margin = new Thickness(0, 0, 10, 0);
				iconTextNeedAuth.OpacityMask = sourceTextRectangle.OpacityMask;
				iconTextNeedAuth.ToolTip = Properties.Resources.AddCamera_UrlNeedAuth_Tooltip;

				return iconTextNeedAuth;
			}
			if (status == Const.PathStatus.FOUND)
			{
				// An open port uses the theme's IconsBrush when that resource is a
				// SolidColorBrush, otherwise silver.
				var sourceTextRectangle = (Rectangle) TryFindResource("_iconPortFound");

				Rectangle iconTextFarme = new Rectangle();
				var cc = TryFindResource("IconsBrush") as SolidColorBrush;
				if (cc != null)
				{
					iconTextFarme.Fill = cc;
				}
				else
				{
					iconTextFarme.Fill = Brushes.Silver;
				}

				iconTextFarme.Width = 18;
				iconTextFarme.Height = 18;
				iconTextFarme.Margin = new Thickness(0, 0, 10, 0);
				iconTextFarme.OpacityMask = sourceTextRectangle.OpacityMask;
				iconTextFarme.ToolTip = Properties.Resources.AddCamera_PortOpen_Tooltip;

				return iconTextFarme;
			}

			ProgressBar progressBar = new ProgressBar();
			progressBar.Width = 140;
			progressBar.Height = 18;
			progressBar.IsIndeterminate = true;
			progressBar.ToolTip = Properties.Resources.AddCamera_UrlChecking_Tooltip;
			return progressBar;
		}

		private string EscapePassword(string url)
		{
			var subStart = url.IndexOf("://");
			if (subStart == -1) return url;

			var start = subStart + 3;
			var end = url.IndexOf('@', start);

			if (end != -1 && end - start > 0)
			{
				url = url.Remove(start, (end - start + 1));
			}
			return url;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(string propertyName)
		{
			// Raises PropertyChanged for bindings on this page; nothing is raised while no handler
			// is attached.
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public IList<CheckedPath> CheckedPaths
		{
			get { return _checkedPaths; }
			set
			{
				_checkedPaths = value;
				NotifyPropertyChanged("CheckedPaths");
			}
		}

		private volatile bool _needCorrectLoginAndPassword;
		/// <summary>
		/// Cleared when a search starts and when the page is cancelled.
		/// </summary>
		private IList<CheckedPath> _checkedPaths = new ObservableCollection<CheckedPath>();


		private string _progressMessage;

		/// <summary>
		/// Falls back to the default searching message whenever no message, or only whitespace, is
		/// stored.
		/// </summary>
		public string GeneralProgressMessage
		{
			get
			{
				return string.IsNullOrWhiteSpace(_progressMessage)
					? Properties.Resources.AddCamera_TryingToFindSource_Message
					: _progressMessage;
			}
			set
			{
				_progressMessage = value;
				// Setting a message also counts as activity for the main window's idle time.
				ParentWindow.IdleSinceDateTime = DateTime.Now;
				NotifyPropertyChanged("GeneralProgressMessage");
			}
		}


		/// <summary>
		/// The LAN device list owned by the main window; null when no main window is available.
		/// </summary>
		public IList<LocalIPInfo>LANDevices
		{
			get
			{
				if (ParentWindow != null) return ParentWindow.LANDevices;

				return null;
			}
		}


		/// <summary>
		/// Ignores device-list changes once the page is leaving.
		/// </summary>
		private void DevicesList_Changed(object sender, EventArgs e)
		{
			if (_isLeaving) return;
			UpdateDevicesList();
		}

		/// <summary>
		/// Rebuilds the LAN list on the UI thread. While the scan is still shown as running, it
		/// binds a copy with a non-selectable item announcing the scan; after the scan, the main
		/// window's list is bound directly.
		/// </summary>
		private void UpdateDevicesList()
		{
			Application.Current.Dispatcher.BeginInvoke((Action) (() =>
			{
				IList<LocalIPInfo> localDevices  = new List<LocalIPInfo>();

				if (LanScanProgressVisibility == Visibility.Visible && LANDevices != null)
				{
					foreach (var device in LANDevices)
					{
						if (_isLeaving) return;
						localDevices.Add(device);
					}

					var progressMenu = new LocalIPInfo(string.Empty, string.Empty)
					{
						IsFakeItem = true,
						Description = Properties.Resources.AddCamera_ScanInProgress_Message
					};

					localDevices.Add(progressMenu);
				}
				else
				{
					localDevices = LANDevices;
				}

				_devicesList.ItemsSource = localDevices;
			}));
		}

		/// <summary>
		/// Event form of the scan-finished handler; besides updating the icons it refreshes the
		/// list so the scan-in-progress item disappears.
		/// </summary>
		private void LanScanned(object sender, EventArgs eventArgs)
		{
			LanScanned();
			UpdateDevicesList();
		}

		/// <summary>
		/// Hides the LAN scan progress indicator and shows the add-from-LAN icon.
		/// </summary>
		private void LanScanned()
		{
			LanScanProgressVisibility = Visibility.Collapsed;
			AddFromLanIconVisibility = Visibility.Visible;
		}

		private Visibility _lanScanProgressVisibility = Visibility.Visible;

		public Visibility LanScanProgressVisibility
		{
			get { return _lanScanProgressVisibility; }
			set
			{
				_lanScanProgressVisibility = value;
				NotifyPropertyChanged("LanScanProgressVisibility");
			}
		}

		private Visibility _webcamScanProgressVisibility = Visibility.Visible;

		public Visibility WebcamScanProgressVisibility
		{
			get { return _webcamScanProgressVisibility; }
			set
			{
				_webcamScanProgressVisibility = value;
				NotifyPropertyChanged("WebcamScanProgressVisibility");
			}
		}

		private Visibility _addFromLanIconVisibility = Visibility.Collapsed;

		public Visibility AddFromLanIconVisibility
		{
			get { return _addFromLanIconVisibility; }
			set
			{
				_addFromLanIconVisibility = value;
				NotifyPropertyChanged("AddFromLanIconVisibility");
			}
		}

		private Visibility _addWebcamIconVisibility = Visibility.Collapsed;
		public Visibility AddWebcamIconVisibility
		{
			get { return _addWebcamIconVisibility; }
			set
			{
				_addWebcamIconVisibility = value;
				NotifyPropertyChanged("AddWebcamIconVisibility");
			}
		}

		/// <summary>
		/// Crosses out a protocol toggle's label when it is unchecked and removes the strike when
		/// it is checked; the state of these toggles is read when a search starts.
		/// </summary>
		private void ProtocolTrigger_OnClick(object sender, RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;

			if (sender is ToggleButton)
			{
				var enebled = (ToggleButton) sender;
				var label = ((ToggleButton) sender).Content as TextBlock;
				if (label != null)
				{
					if (enebled.IsChecked.GetValueOrDefault())
					{
						label.TextDecorations = null;
					}
					else
					{
						label.TextDecorations = TextDecorations.Strikethrough;
					}
				}
			}
		}

		/// <summary>
		/// A webcam address disables authentication and protocol selection because local webcams
		/// are not probed. The panel's enabled state records which mode is active, so each switch
		/// happens only on a transition.
		/// </summary>
		private void _cameraUrl_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (_cameraUrl.Text.ToLower().StartsWith(Const.WEBCAMERA_PATH_PREFIX) && _panelSearchFor.IsEnabled)
			{
				//disable auth type
				_checkAuthenticationRequired.IsChecked = false;
				_checkAuthenticationRequired.IsEnabled = false;
				_checkAuthenticationRequired.Opacity = 0.5;

				//disable protocols
				_panelSearchFor.IsEnabled = false;
				_panelSearchFor.Opacity = 0.5;
			}
			else if (!_panelSearchFor.IsEnabled)
			{
				//enable auth type
				_checkAuthenticationRequired.IsEnabled = true;
				_checkAuthenticationRequired.Opacity = 1;

				//enable protocols
				_panelSearchFor.IsEnabled = true;
				_panelSearchFor.Opacity = 1;


			}
		}
	}
}
