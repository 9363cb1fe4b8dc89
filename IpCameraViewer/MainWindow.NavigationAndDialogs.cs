/*
 * Handles the main window's page navigation, its message and yes/no dialogs, license activation,
 * the About and Help actions, update checks and remote-link retrieval for cameras. ChangeFrame
 * builds each page and keeps the shown and the previous page as (frame, parameter) pairs, so
 * GoBack can reopen a remembered page or fall back to Tiles. The message and dialog helpers move
 * onto the application dispatcher, and most modal boxes are wrapped in DialogOpened and
 * DialogClosed. Those two calls keep IsDialogOpened in step and clear the mouse cursor override. A
 * valid license key changes the static LicenseEdition, and ApplyLicense then rebuilds the title
 * and shows or hides the activation and buy buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AutoUpdaterDotNET;
using IpCameraViewer.Pages;
using IpCameraViewer.Properties;
using IPCameraViewer.Tools;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Monitoring;
using AutoUpdater = AutoUpdaterDotNET.AutoUpdater;
using MessageBox = System.Windows.MessageBox;
using Xceed.Wpf.Toolkit;
using CloudGate;
using System.Windows.Input;
using static IpCameraViewer.Tools.MediaUtils;

namespace IpCameraViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        #region Properties


        /// <summary>
        /// Collects the ids of cameras whose RemoteInput is empty, or of every camera when
        /// updateIfAlreadyExists is true, and asks RemoteConnector for their links. Each returned
        /// root's input and outputs are copied into the matching camera, which is then saved.
        /// Returns null when no camera needs a request or when the connector returns null.
        /// Otherwise it returns the list of requested ids, and it does so even when an exception
        /// was logged part way through.
        /// </summary>
        private IList<long> RetrieveRemoteLinks(bool updateIfAlreadyExists = false)
        {
            IList<long> idsToUpdate = new List<long>();

            try
            {
                bool requestNeeded = false;

                for (int i = 0; i < Cameras.Count; i++)
                {
                    if (string.IsNullOrEmpty(Cameras[i].RemoteInput) || updateIfAlreadyExists)
                    {
                        idsToUpdate.Add(Cameras[i].Id);

                        requestNeeded = true;
                    }
                }

                if (!requestNeeded)
                {
                    // Null, rather than an empty list, tells the caller that no request was made.
                    return null;
                }

                // The auth token is sent only when IsAuthRequired is exactly true; a false or null
                // setting sends an empty string instead.
                var remoteConnector = RemoteConnector.GetInstance(App.InstanceId, ApplicationProperties.RemoteAccessSettings.IsAuthRequired == true ? ApplicationProperties.RemoteAccessSettings.AuthToken : string.Empty, idsToUpdate.ToArray());

                var roots = remoteConnector.RetrieveLinks();

                if (roots == null) return null;

                foreach (var root in roots)
                {
                    foreach (var cam in Cameras)
                    {
                        // The idsToUpdate check stops a root for a camera that was not requested
                        // from overwriting that camera's links.
                        if (root.cameraId == cam.Id && idsToUpdate.Contains(root.cameraId))
                        {
                            cam.RemoteInput = root.input;

                            // The outputs are replaced, not merged, so entries from an earlier
                            // retrieval that are no longer returned disappear.
                            cam.RemoteOutputs.Clear();

                            foreach (var output in root.output)
                            {
                                cam.RemoteOutputs.Add(new KeyValuePair<string, string>(output.key, output.value));
                            }

                            cam.Save();

                            // Only the first camera with a matching id is updated for each root.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return idsToUpdate;
        }

        #endregion


        #region UI Events

        #region Window Commands

        /// <summary>
        /// Runs SystemInfoToLog on a thread-pool thread and returns at once; the continuation logs
        /// the task's exception if the task faulted.
        /// </summary>
        private Task SystemInfoToLogAsync()
        {
            return Task.Run(() => SystemInfoToLog())
                .ContinueWith(t =>
                {
                    if (t.Exception != null)
                        Logger.Error("Task Error: " + t.Exception?.ToString());
                });
        }

        /// <summary>
        /// Writes the machine and application details at error level, one value per line, with
        /// blank lines before and after the block. If any value fails to load, the remaining lines
        /// are skipped and the exception is logged.
        /// </summary>
        private void SystemInfoToLog()
        {
            try
            {
                Logger.Error(Environment.NewLine);
                Logger.Error("Operation System: " + Monitoring.Tools.GetOperationSystemName());
                Logger.Error("Environment: " + RuntimeInformation.FrameworkDescription);
                Logger.Error("Processor: " + Monitoring.Tools.GetProcessorName());
                Logger.Error("Processors Counter: " + Environment.ProcessorCount);
                Logger.Error("RAM installed: " + Monitoring.Tools.GetTotalRamGb() + " GB");
                Logger.Error("Available RAM: " + Monitoring.Tools.GetAvailableRamMb() + " MB");
                Logger.Error("Free space on drive C: " + MediaUtils.PercentageFreeSpace("C:/") + "%");
                Logger.Error("GPU: " + Monitoring.Tools.GetGpuDetails());
                Logger.Error("Application Version: " + ExactVersion);
                Logger.Error("Internet access availability: " + MediaUtils.IsConnectedToInternet());
                Logger.Error("Application Edition: " + LicenseEdition + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts again from the constant title on every call, so repeated calls do not pile up
        /// suffixes. Only the Free edition shows the activation and buy buttons. Every other
        /// edition adds its name plus " Edition" to the title and hides both buttons.
        /// </summary>
        private void ApplyLicense()
        {
            Title = Const.APPLICATION_TITLE;
            switch (LicenseEdition)
            {
                case Const.LicenseEdition.Free:
                    Title += " — " + Properties.Resources.MainWindow_FreeVersion_Title;
                    _btnActivation.Visibility = Visibility.Visible;
                    _btnBuy.Visibility = Visibility.Visible;
                    break;
                default:
                    Title += " — " + LicenseEdition + " Edition";

                    _btnActivation.Visibility = Visibility.Collapsed;
                    _btnBuy.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        #endregion


        #region Auto update

        /// <summary>
        /// With a handler attached, AutoUpdater.NET raises this event with the check result instead
        /// of showing its built-in dialog. Each call attaches the handler once more.
        /// </summary>
        private void InitAutoUpdater()
        {
            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
        }

        /// <summary>
        /// Keeps the latest result in _argsUpdateInfoEvent and turns it into the text of the update
        /// panel. When an update exists, the download button appears and the viewbox narrows to
        /// 220. Otherwise the width is 410 and there is no button. CheckForUpdates also calls this
        /// directly with arguments it builds itself when the machine is offline.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            _argsUpdateInfoEvent = args;

            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    // In AutoUpdater.NET, CurrentVersion is the version offered by the update
                    // feed, not the installed one. That is why the no-update branch shows
                    // VersionNoBitness instead.
                    _textblockCheckForUpdatesMessage.Text = string.Format(Properties.Resources.MainWindow_AppUpdateNewVersion_Message, args.CurrentVersion);
                    _buttonDownloadUpdate.Visibility = Visibility.Visible;
                    _viewboxCheckForUpdates.Width = 220;
                }
                else
                {
                    _textblockCheckForUpdatesMessage.Text = string.Format(Properties.Resources.MainWindow_AppUpdateNoVersion_Message, VersionNoBitness);
                    _buttonDownloadUpdate.Visibility = Visibility.Collapsed;
                    _viewboxCheckForUpdates.Width = 410;
                }
            }
            else
            {
                _viewboxCheckForUpdates.Width = 410;

                // A WebException becomes the localized no-connection text; any other error shows
                // its own message as is.
                if (args.Error is WebException)
                {
                    _textblockCheckForUpdatesMessage.Text = Properties.Resources.MainWindow_AppUpdateNoConnection_Message;
                }
                else
                {
                    _textblockCheckForUpdatesMessage.Text = args.Error.Message;
                }

                _buttonDownloadUpdate.Visibility = Visibility.Collapsed;
            }

            // Runs on every path, so the progress panel never stays visible after a result
            // arrives.
            _panelCheckForUpdatesProgress.Visibility = Visibility.Collapsed;
            _panelCheckForUpdatesMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// When MediaUtils reports no internet, no request is sent. A WebException is passed into
        /// the same handler instead, so the user sees the no-connection message.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                if (MediaUtils.IsConnectedToInternet())
                {
                    AutoUpdater.Start(Const.URL_UPDATER, Assembly.GetExecutingAssembly());
                }
                else
                {
                    AutoUpdaterOnCheckForUpdateEvent(new UpdateInfoEventArgs { Error = new WebException("No internet connection.") });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }




        #endregion



        #endregion


        #region Navigation


        /// <summary>
        /// Открывает страницу согласно переданному аргументу
        /// </summary>
        /// <param name="frame"></param>
        public void ChangeFrameAsync(Const.Frames frame)
        {
            // Sends a null parameter, which suits only frames that take none. LiveView, Archive
            // and EditArchive need a long.
            ChangeFrameAsync(frame, null);
        }

        /// <summary>
        /// Открывает страницу согласно переданному аргументу
        /// </summary>
        /// <param name="frame"></param>
        public void ChangeFrameAsync(Const.Frames frame, object param)
        {
            // Queues ChangeFrame on the dispatcher at Render priority and returns at once. No task
            // is returned, so callers cannot wait for the navigation or get the new page.
            Application.Current.Dispatcher.InvokeAsync<Page>(() => ChangeFrame(frame, param), DispatcherPriority.Render);
        }

        /// <summary>
        /// Открывает страницу согласно переданному аргументу
        /// </summary>
        /// <param name="frame"></param>
        public Page ChangeFrame(Const.Frames frame)
        {
            return ChangeFrame(frame, null);
        }

        /// <summary>
        /// Set to the requested frame at the start of every ChangeFrame call, even when building
        /// the page later fails.
        /// </summary>
        public Const.Frames? GoToFrame { get; set; }

        /// <summary>
        /// Открывает страницу согласно переданному аргументу
        /// </summary>
        /// <param name="frame"></param>
        public Page ChangeFrame(Const.Frames frame, object param)
        {
            GoToFrame = frame;

            Page page = null;

            var sw = Stopwatch.StartNew();
            long time1 = 0;
            long time2 = 0;
            try
            {
                // On the first navigation there is no current frame, so nothing is dimmed and no
                // previous frame is saved. On later navigations the frame drops to half opacity,
                // and the outgoing (frame, parameter) pair becomes _previousFrame for GoBack.
                if (_currentFrame != null)
                {
                    _mainFrame.Opacity = 0.5;
                    _previousFrame = new Tuple<Const.Frames, object>(_currentFrame.Item1, _currentFrame.Item2);
                }

                // The cleanup runs on the thread pool without being awaited, so it does not delay
                // building the new page.
                Task.Run(() => PerformLightCleanup());

                // Returns null for any frame CreatePage does not list.
                page = CreatePage(frame, param);

                // time1 measures building the page and time2 measures only the Navigate call. Both
                // are logged in the finally block, and a step that was never reached logs 0 ms.
                time1 = sw.ElapsedMilliseconds;

                // _currentFrame changes only after the page was built, so a constructor that
                // throws leaves it pointing at the page that was already shown.
                _currentFrame = new Tuple<Const.Frames, object>(frame, param);

                _mainFrame.NavigationService.Navigate(page);

                time2 = sw.ElapsedMilliseconds - time1;

                ShowTitle(true, true);
            }
            catch (Exception x)
            {
                ShowError(x);
                Logger.Error(x);

                // On failure the window falls back to Tiles through this same method, and that
                // Tiles page becomes the return value. The frame check keeps a failing Tiles page
                // from calling itself again and again.
                if (frame != Const.Frames.Tiles)
                {
                    page = ChangeFrame(Const.Frames.Tiles);
                }
            }
            finally
            {
                Logger.Info("[NAV] ChangeFrame " + frame + ": create " + time1 + " ms, navigate " + time2 + " ms");

                // Runs on success and on failure alike, asking MediaUtils to animate the frame's
                // opacity from 0.5 to 1 over 500 ms.
                MediaUtils.AnimateUIElementOpacity(_mainFrame, 0.5, 1, new TimeSpan(0, 0, 0, 0, 500));
            }

            return page;
        }

        /// <summary>
        /// Builds a new page object on every call, and AddCamera also starts LAN checking in the
        /// background. LiveView, Archive and EditArchive unbox param as a long. A null param throws
        /// NullReferenceException and a boxed value of another type throws InvalidCastException,
        /// and ChangeFrame catches both.
        /// </summary>
        private Page CreatePage(Const.Frames frame, object param)
        {
            Page page = null;

            switch (frame)
            {
                case Const.Frames.Tiles:
                    page = new Tiles();
                    break;
                case Const.Frames.AddCamera:
                    Task.Run(() => StartLanChecking(true));

                    page = new AddCamera();
                    break;
                case Const.Frames.LiveView:
                    page = new LiveView((long)param);
                    break;
                case Const.Frames.ImportTestCameras:
                    page = new ImportTestCameras();
                    break;
                case Const.Frames.Archive:
                    page = new Archive((long)param);
                    break;
                case Const.Frames.EditArchive:
                    page = new EditArchive((long)param);
                    break;
                default:
                    page = null;
                    break;
            }

            return page;
        }

        private void PerformLightCleanup()
        {
            try
            {
                // The threshold is 1024 * 1024 * 100 bytes, that is 100 MiB, as reported by
                // GetTotalMemory without forcing a collection first. Below it nothing happens. In
                // Optimized mode the runtime decides whether a collection is worth doing, so the
                // call may do nothing.
                if (GC.GetTotalMemory(false) > 1024 * 1024 * 100)
                {
                    GC.Collect(0, GCCollectionMode.Optimized); // quick GC to newest(0) generation, minimal impact on UI (collects only new objects)
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion


        /// <summary>
        /// Becomes true once a navigation has replaced a page that was already shown.
        /// </summary>
        public bool CanGoBack => _previousFrame != null;

        /// <summary>
        /// Осуществляет перход к предыдущей странице
        /// </summary>
        public void GoBack()
        {
            // From any page except LiveView or Tiles, the previous page is reopened with its saved
            // parameter. That does not happen when the previous page is EditArchive,
            // ImportTestCameras, AddCamera or the same frame type as the current one. Every other
            // case goes to Tiles, and nothing happens when Tiles is already shown. For example,
            // Archive opened from LiveView goes back to LiveView, while LiveView itself always
            // goes back to Tiles.
            if (_currentFrame.Item1 != Const.Frames.LiveView && _currentFrame.Item1 != Const.Frames.Tiles)
            {
                if (_previousFrame != null && _previousFrame.Item1 != Const.Frames.EditArchive && _previousFrame.Item1 != Const.Frames.ImportTestCameras && _previousFrame.Item1 != Const.Frames.AddCamera && _previousFrame.Item1 != _currentFrame.Item1)
                {
                    ChangeFrameAsync(_previousFrame.Item1, _previousFrame.Item2);
                    return;
                }
            }

            if (_currentFrame.Item1 != Const.Frames.Tiles)
            {
                ChangeFrameAsync(Const.Frames.Tiles);
                return;
            }
        }

        #region Messages

        /// <summary>
        /// All four ShowError overloads end in ShowError(string, bool).
        /// </summary>
        public void ShowError(Exception x)
        {
            ShowError(x, false);
        }

        public void ShowError(Exception x, bool goToMain)
        {
            // The whole exception is logged here, but the user sees only its Message.
            Logger.Error(x);
            ShowError(x.Message, goToMain);
        }

        public void ShowError(string msg)
        {
            ShowError(msg, false);
        }

        public void ShowError(string msg, bool goToMain)
        {
            Logger.Error("MainWindow Error (shown to the user): " + msg);

            ShowMessageAsync(Properties.Resources.Message_ErrorTitle, msg, goToMain);
        }

        public void ShowWarning(string msg)
        {
            ShowMessageAsync(Properties.Resources.Message_WarningTitle, msg, false);
        }

        /// <summary>
        /// An async void method: it returns to the caller at the await, while a pool thread calls
        /// Dispatcher.Invoke so the box is shown at Send priority on the UI thread without blocking
        /// the caller. If Application.Current is null, the message is dropped.
        /// </summary>
        public async void ShowMessageAsync(string title, string msg, bool goToMain)
        {
            await Task.Run(() =>
            {
                Application.Current?.Dispatcher.Invoke(()
                =>
                {
                    ShowMessage(title, msg, goToMain);
                }, DispatcherPriority.Send);
            });
        }



        /// <summary>
        /// Shows the modal box only once the window is initialized and loaded; before that the
        /// message is skipped. goToMain still sends the user to Tiles in that case. Show blocks
        /// until the box is closed, and DialogOpened and DialogClosed keep IsDialogOpened true for
        /// that whole time.
        /// </summary>
        public void ShowMessage(string title, string msg, bool goToMain)
        {
            try
            {
                if (IsInitialized && IsLoaded)
                {
                    DialogOpened();

                    var styleForMessageBox = Application.Current.Resources["XceedMessageBoxStyle"] as Style;

                    MessageBoxResult res = Xceed.Wpf.Toolkit.MessageBox.Show(this, msg, title, MessageBoxButton.OK, styleForMessageBox);

                    DialogClosed();
                }

                if (goToMain)
                {
                    ChangeFrameAsync(Const.Frames.Tiles);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns Affirmative for Yes and Negative for No. It returns Canceled when
        /// Application.Current is null, when ShowDialogSync returns Canceled, or when an exception
        /// is caught here. The caller's thread is not blocked while the box waits on the UI thread.
        /// </summary>
        public async Task<MessageDialogResult> ShowDialog(string title, string msg)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return Application.Current == null ? MessageDialogResult.Canceled : Application.Current.Dispatcher.Invoke(() =>
                    {
                        return ShowDialogSync(title, msg, Properties.Resources.Common_Yes, Properties.Resources.Common_No);
                    }, DispatcherPriority.Send);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return MessageDialogResult.Canceled;
        }

        /// <summary>
        /// Must run on the UI thread. It builds its own copy of the shared XceedMessageBoxStyle, so
        /// that per-call button texts and button styles can be added without changing the
        /// application resource. WPF seals a style once it is in use, so the shared one cannot be
        /// edited in place.
        /// </summary>
        public MessageDialogResult ShowDialogSync(string title, string msg, string yesButtonText, string noButtonText)
        {
            try
            {
                DialogOpened();

                var styleForMessageBox = Application.Current.Resources["XceedMessageBoxStyle"] as Style;

                // The constructor sets BasedOn to the shared style. The initializer then replaces
                // it with that style's own parent, so the copy does not inherit from the shared
                // style. The loops below copy the setters one by one and share the trigger objects
                // to make up for that.
                var styleForMessageBox2 = new Style(styleForMessageBox.TargetType, styleForMessageBox)
                {
                    Resources = styleForMessageBox.Resources,
                    BasedOn = styleForMessageBox.BasedOn
                };

                foreach (Setter setter in styleForMessageBox.Setters)
                {
                    styleForMessageBox2.Setters.Add(new Setter(setter.Property, setter.Value));
                }

                foreach (TriggerBase tb in styleForMessageBox.Triggers)
                {
                    styleForMessageBox2.Triggers.Add(tb);
                }

                styleForMessageBox2.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, yesButtonText));
                styleForMessageBox2.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.NoButtonContentProperty, noButtonText));

                var buttonStyle = Application.Current.Resources["MahAppsMessageBoxBigButtonStyle"] as Style;

                // A label longer than four characters gets the wider
                // MahAppsMessageBoxBigButtonStyle. A five-letter label gets it, while a
                // three-letter label keeps the default button.
                if (yesButtonText.Length > 4)
                    styleForMessageBox2.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonStyleProperty, buttonStyle));

                if (noButtonText.Length > 4)
                    styleForMessageBox2.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.NoButtonStyleProperty, buttonStyle));

                var res = Xceed.Wpf.Toolkit.MessageBox.Show(this, msg, title, MessageBoxButton.YesNo, styleForMessageBox2);

                // Any other result, such as the box being closed another way, falls through to
                // Canceled.
                if (res == MessageBoxResult.Yes)
                {
                    return MessageDialogResult.Affirmative;
                }
                else if (res == MessageBoxResult.No)
                {
                    return MessageDialogResult.Negative;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Runs on every return path, so IsDialogOpened is reset even when Show throws.
                DialogClosed();
            }

            return MessageDialogResult.Canceled;
        }

        /// <summary>
        /// Dispatcher.Invoke returns the Task&lt;string&gt; from ShowInputAsync, and Task.Run's
        /// overload for task-returning delegates unwraps it. The awaited value is therefore the
        /// entered text, which MahApps returns as null when the dialog is cancelled.
        /// </summary>
        private async Task<string> ShowInputDialog(string title, string msg)
        {
            var settings = new MetroDialogSettings { AnimateShow = false, AnimateHide = false, ColorScheme = MetroDialogColorScheme.Accented, DefaultButtonFocus = MessageDialogResult.Affirmative };
            return await Task.Run(() => Application.Current?.Dispatcher.Invoke(() =>
            {
                return DialogManager.ShowInputAsync(this, title, msg, settings);
            }, DispatcherPriority.Send));
        }

        #endregion


        #region Licensing & Dialogs

        /// <summary>
        /// Static, so all callers share one edition. It starts as Free and is replaced by
        /// ActivationDialog when a valid key is entered.
        /// </summary>
        public static Const.LicenseEdition LicenseEdition { get; set; } = Const.LicenseEdition.Free;

        private void Activation_Click(object sender, RoutedEventArgs e)
        {
            ShowActivationDialog();
        }

        /// <summary>
        /// Closes the camera settings flyout before prompting, and reloads Tiles only after a
        /// successful activation.
        /// </summary>
        public async void ShowActivationDialog()
        {
            _flyoutCameraSettings.IsOpen = false;

            bool res = await ActivationDialog(Properties.Resources.MainWindow_LicenseKey_Title);

            if (res)
            {
                ChangeFrameAsync(Const.Frames.Tiles);
            }
        }

        /// <summary>
        /// Empty or cancelled input returns false without any message. A key that passes
        /// IsTestValid sets the edition and shows it to the user. The key is then stored, and the
        /// title and buttons are reapplied. An invalid key shows an error and returns false.
        /// </summary>
        public async Task<bool> ActivationDialog(string title, string message = null)
        {
            string licCode = await ShowInputDialog(title, message ?? Properties.Resources.MainWindow_LicenseKey_Message);

            if (string.IsNullOrEmpty(licCode))
            {
                return false;
            }

            // Trimmed and upper-cased before checking, so the same key typed in lower case or with
            // surrounding spaces is accepted.
            licCode = licCode.Trim().ToUpper();

            if (MediaUtils.IsTestValid(licCode))
            {
                Const.LicenseEdition oldLicenseEdition = LicenseEdition;

                LicenseEdition = MediaUtils.GetLicenseEdition(licCode);

                ShowMessageAsync(Properties.Resources.Message_SuccessTitle, string.Format(Properties.Resources.Message_EditionActivated, LicenseEdition), false);

                try
                {
                    // A failure while storing the key is only logged; activation still counts as
                    // successful.
                    LicenseCode = licCode;
                }
                catch (Exception x)
                {
                    Logger.Error(x);
                }

                // Cameras get ArchiveSize -1 only when moving away from Free. Replacing one paid
                // key with another leaves the camera settings untouched.
                if (oldLicenseEdition == Const.LicenseEdition.Free)
                {
                    try
                    {
                        if (Cameras != null)
                        {
                            foreach (CameraProperties cam in Cameras)
                            {
                                if (cam != null)
                                {
                                    cam.ArchiveSize = -1;
                                    cam.Save();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Error(x);
                    }
                }

                ApplyLicense();

                return true;
            }
            else
            {
                ShowMessageAsync(Properties.Resources.Message_ErrorTitle, Properties.Resources.Message_InvalidLicenseKey, false);
            }

            return false;
        }


        #endregion


        #region About & Help

        private void About_Click(object sender, RoutedEventArgs e)
        {
            ShowAboutDialogBox();
        }

        /// <summary>
        /// UseShellExecute must be true for Process.Start to open a URL in the default browser on
        /// .NET Core and later, where it defaults to false.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string helpPageUrl = Properties.Resources.MainWindow_HelpPage_Url;
                Process.Start(new ProcessStartInfo(helpPageUrl) { UseShellExecute = true });
            }
            catch (Exception x)
            {
                Logger.Error(x);
            }
        }

        /// <summary>
        /// The negative button is Purchase in the Free edition and Change key otherwise. The
        /// auxiliary button opens Const.ApplicationPath through the shell. The spaces around the
        /// button texts widen the buttons.
        /// </summary>
        private async void ShowAboutDialogBox()
        {
            string navigateUrl = string.Empty;
            string licenseMode;
            string negativeButtonText;

            if (LicenseEdition == Const.LicenseEdition.Free)
            {
                licenseMode = Properties.Resources.MainWindow_FreeVersion_Title;
                negativeButtonText = "   " + Properties.Resources.MainWindow_Purchase_Button + " ➔    ";
                navigateUrl = Properties.Resources.General_PurchasePage_Url;
            }
            else
            {
                licenseMode = LicenseEdition + " Edition";
                if (!string.IsNullOrEmpty(LicenseCode))
                {
                    // Shows only the last five characters of the key behind a fixed mask, so
                    // LicenseCode must be at least five characters long here or Substring throws.
                    licenseMode += " (XXXXX-XXXXX-XXXXX-" + LicenseCode.Substring(LicenseCode.Length - 5) + ")";
                }
                negativeButtonText = "   " + Properties.Resources.MainWindow_ChangeKey_Button + "    ";
            }

            var settings = new MetroDialogSettings { AnimateShow = false, AnimateHide = false, ColorScheme = MetroDialogColorScheme.Accented, AffirmativeButtonText = "Ok", NegativeButtonText = negativeButtonText, DefaultButtonFocus = MessageDialogResult.Affirmative, FirstAuxiliaryButtonText = "   " + Properties.Resources.MainWindow_LogsConfig_Button + "    " };

            DialogOpened();

            var result = await DialogManager.ShowMessageAsync(this, Properties.Resources.MainWindow_AboutAnyCam_Title, string.Format(Properties.Resources.MainWindow_AboutDialog_Message, Version, licenseMode, "https://www.camera-vendor.example"), MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);

            DialogClosed();

            // Purchase opens the purchase page, and Change key opens the activation dialog again.
            // Failures are logged and not shown.
            if (result == MessageDialogResult.Negative)
            {
                try
                {
                    if (LicenseEdition == Const.LicenseEdition.Free)
                    {
                        Process.Start(new ProcessStartInfo(navigateUrl) { UseShellExecute = true });
                    }
                    else
                    {
                        ShowActivationDialog();
                    }
                }
                catch (Exception x)
                {
                    Logger.Error(x);
                }
            }
            else if (result == MessageDialogResult.FirstAuxiliary)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Const.ApplicationPath) { UseShellExecute = true });
                }
                catch (Exception x)
                {
                    Logger.Error(x);
                }
            }
        }

        private void DialogManager_DialogOpened(object sender, DialogStateChangedEventArgs e)
        {
            DialogOpened();
        }

        /// <summary>
        /// Dispatcher.Invoke runs synchronously on the UI thread, so this can be called from any
        /// thread and the flag is set by the time it returns. Clearing Mouse.OverrideCursor removes
        /// any application-wide cursor override, so the normal cursor shows over the dialog.
        /// </summary>
        public void DialogOpened()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsDialogOpened = true;

                Mouse.OverrideCursor = null;
            }, DispatcherPriority.Normal);
        }

        private void DialogManager_DialogClosed(object sender, DialogStateChangedEventArgs e)
        {
            DialogClosed();
        }

        /// <summary>
        /// Resets the flag on the UI thread, and clears the cursor override only when
        /// TitlebarHeight is nonzero.
        /// </summary>
        public void DialogClosed()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsDialogOpened = false;

                if (TitlebarHeight != 0)
                {
                    Mouse.OverrideCursor = null;
                }
            }, DispatcherPriority.Normal);
        }

        public bool IsDialogOpened { get; set; }

        /// <summary>
        /// Each read reopens the assembly's file version info. The result is the product version
        /// string followed by the process bitness, for example "1.2.3 (x64)" in a 64-bit process.
        /// </summary>
        public static string Version
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                string bitness = Environment.Is64BitProcess ? "x64" : "x86";
                return string.Format("{0} ({1})", fvi.ProductVersion, bitness);
            }
        }

        public static string ExactVersion
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);

                string bitness = Environment.Is64BitProcess ? "x64" : "x86";
                return string.Format("{0}.{1}.{2}.{3} ({4})", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart, fvi.ProductPrivatePart, bitness);
            }
        }

        public static string ExactVersionForWeb
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);

                string bitness = Environment.Is64BitProcess ? "x64" : "x86";
                return string.Format("{0}.{1}.{2}.{3}_{4}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart, fvi.ProductPrivatePart, bitness);
            }
        }

        /// <summary>
        /// Only the first three numeric parts, for example "1.2.3"; the update handler shows this
        /// when no update is available.
        /// </summary>
        public static string VersionNoBitness
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                return string.Format("{0}.{1}.{2}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart);
            }
        }


        public static string ProductVersion
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
                return fvi.ProductVersion;
            }
        }

        /// <summary>
        /// Taken from the creation time of the config file, formatted as a two-digit year, then the
        /// day, then the month. Returns an empty string when the file does not exist.
        /// </summary>
        public static string InstallationDate
        {
            get
            {
                FileInfo fInfo = new FileInfo(Const.ConfigFilePath);
                if (fInfo.Exists)
                {
                    return fInfo.CreationTime.ToString("yyddMM");
                }
                else return string.Empty;
            }
        }

        #endregion




        #region Window Commands


        private void CheckWindowCommandsVisibility()
        {
            // A width of zero, as before the first layout, keeps the commands visible. Only a
            // positive width below WINDOW_SMALL_WIDTH hides them.
            if (ActualWidth > 0 && ActualWidth < Const.WINDOW_SMALL_WIDTH)
            {
                _panelWindowCommands.Visibility = Visibility.Collapsed;
            }
            else
            {
                _panelWindowCommands.Visibility = Visibility.Visible;
            }
        }


        private void TopMost_Click(object sender, RoutedEventArgs e)
        {
            // The pin icon is visible only while the window is not top-most, so a click while it
            // shows turns top-most on, and a click on the cancel icon turns it off.
            SwitchTopMost(_rectTopMostPin.Visibility == Visibility.Visible);
        }

        private void SwitchTopMost(bool makeTopMost)
        {
            if (makeTopMost)
            {
                Topmost = true;
                _rectTopMostPin.Visibility = Visibility.Collapsed;
                _rectTopMostPinCancel.Visibility = Visibility.Visible;
            }
            else
            {
                Topmost = false;
                _rectTopMostPin.Visibility = Visibility.Visible;
                _rectTopMostPinCancel.Visibility = Visibility.Collapsed;
            }
        }




        /// <summary>
        /// Does nothing in full screen. Showing first jumps the hide animation to its end and then
        /// plays the show animation, and fastAction jumps straight to the final state. Hiding is
        /// skipped while either settings flyout is open, and ShowTitleBar becomes false only when
        /// the hide actually runs. SwitchToolbarVisibility is raised with the requested state even
        /// when hiding was skipped.
        /// </summary>
        public void ShowTitle(bool show, bool fastAction = false)
        {
            if (ViewMode == WindowMode.FullScreen)
            {
                return;
            }

            if (show)
            {
                ShowTitleBar = true;

                Mouse.OverrideCursor = null;

                if (_storyBoardShowTitle != null && _storyBoardHideTitle != null)
                {
                    _storyBoardHideTitle.SkipToFill();
                    _storyBoardShowTitle.Begin();

                    if (fastAction)
                    {
                        _storyBoardShowTitle.SkipToFill();
                    }
                }
            }
            else
            {
                if (_storyBoardShowTitle != null && _storyBoardHideTitle != null && !_flyoutSettings.IsOpen && !_flyoutCameraSettings.IsOpen)
                {
                    _storyBoardShowTitle.SkipToFill();
                    _storyBoardHideTitle.Begin();
                    if (fastAction)
                    {
                        _storyBoardHideTitle.SkipToFill();
                    }

                    ShowTitleBar = false;
                }
            }

            SwitchToolbarVisibility?.Invoke(this, new SwitchBarsEventArgs(show, fastAction));
        }

        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            // While the window is pinned, shown by the visible cancel icon, Topmost is set again
            // whenever the window loses activation.
            if (_rectTopMostPinCancel.Visibility == Visibility.Visible)
            {
                Topmost = true;
            }
        }


        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starts the browser through the dispatcher at Send priority. Failures, including
                // a missing Application.Current, are only logged.
                Application.Current?.Dispatcher.Invoke(()
                =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Properties.Resources.General_PurchasePage_Url) { UseShellExecute = true });
                }, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion
        #region Startup operations


        private void CheckShouldStartInSystemTray()
        {
            // The saved setting counts only when it is exactly true; either it or the startup
            // option minimizes the window and then hides it.
            if (ApplicationProperties.ApplicationSettings.StartInTray == true || this.StartupOptions.IsStartInSystemTray)
            {
                this.WindowState = WindowState.Minimized;
                this.Hide();
            }
        }

        #endregion
    }
}
