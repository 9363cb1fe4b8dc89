/*
 * Handles the main window's settings flyouts and throttled saving of motion-event images. Motion
 * images share a per-camera map of last-save times: SaveEventImage checks it, hands JPEG encoding
 * and the file write to a BackgroundWorker, then stamps the time, and GetCameraEventSavedDate
 * reads it. The general settings flyout copies its controls into ApplicationProperties when it
 * closes, then clears the camera property cache and reconnects or disconnects remote access
 * depending on what changed. The camera settings flyout saves each changed sub-control under a
 * lock and reopens itself if any save fails. After a save it updates the decoder and reloads the
 * current page after a short delay, and other members relay motion-tuning events from the
 * recording control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro.Controls;
using Point = System.Drawing.Point;

namespace IpCameraViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {

        /// <summary>
        /// Queues one motion-event JPEG for a camera, throttled per camera. It returns without work
        /// if the last save for this camera lies within Const.TIMEOUT_MOTION_DETECTED_IMAGE_SAVE
        /// milliseconds or no contours were passed; neither early return updates the stored time.
        /// Otherwise the work is handed to a BackgroundWorker and the time is stamped right after
        /// queueing, so the throttle window starts when the job is queued, not when the file
        /// exists. The caller gets no result; failures are only logged.
        /// </summary>
        public void SaveEventImage(long cameraId, BitmapSource bitmapSource, IList<Point[]> countors, float rotateAngle,
            bool isReflect, DateTime dateTimeImage)
        {
            try
            {
                // The map is keyed by the camera id as a string. A camera with no entry yields
                // DateTime.MinValue, so its first event passes the check.
                var lastCameraTime = GetCameraEventSavedDate(cameraId.ToString());
                // The comparison includes equality. For example, a save 3000 ms after the last one
                // is dropped whenever the timeout is 3000 or more.
                if ((DateTime.Now - lastCameraTime).TotalMilliseconds <=
                    Const.TIMEOUT_MOTION_DETECTED_IMAGE_SAVE)
                {
                    return;
                }

                // Without contours there is nothing to draw. Returning here also leaves the stored
                // time untouched, so the next event with contours is not throttled by this one.
                if (countors == null || countors.Count == 0)
                {
                    return;
                }

                var backgroundWorker = new BackgroundWorker();
                // All failures inside the worker, including failed casts and I/O errors, end in
                // the catch below and are only logged. Nothing is reported back to the caller.
                backgroundWorker.DoWork += async (obj, args) =>
                {
                    try
                    {
                        // The casts depend on the exact order of the array built at
                        // RunWorkerAsync: id, bitmap, contours, angle, reflect flag, date.
                        // Changing one side without the other throws an InvalidCastException,
                        // which is logged.
                        if (args.Argument is object[] parameters)
                        {
                            var parameterCameraId = (long)parameters[0];
                            var parameterBitmapSource = (BitmapSource)parameters[1];
                            var parameterCountors = (IList<Point[]>)parameters[2];
                            var parameterRotateAngle = (float)parameters[3];
                            var parameterIsReflect = (bool)parameters[4];
                            var parameterImageDate = (DateTime)parameters[5];

                            // Camera properties come from the cache. A missing camera abandons the
                            // save after logging, and no file is written.
                            var cameraProperties =
                                CameraProperties.GetInstance(parameterCameraId, useCache: true);
                            if (cameraProperties == null)
                            {
                                Monitoring.Logger.Error(string.Format("CameraProperties not found for cameraId: {0}",
                                    parameterCameraId));
                                return;
                            }

                            // The target folder is derived from the camera's properties and the
                            // image date. A null result abandons the save.
                            var screenShotPath =
                                await MediaUtils.GetEventImagesPathAsync(cameraProperties, parameterImageDate);
                            if (screenShotPath == null)
                            {
                                Monitoring.Logger.Error(string.Format("screenShotPath is null for cameraId: {0}, {1}",
                                    parameterCameraId, parameterImageDate));
                                return;
                            }

                            // The bitmap is encoded with the contours drawn on it and with the
                            // camera's rotation and reflection applied. Null or empty bytes stop
                            // the save here.
                            var bytesJpeg = MediaUtils.CreateEventJpegBytes(parameterBitmapSource, parameterCountors,
                                parameterRotateAngle,
                                parameterIsReflect);
                            if (bytesJpeg == null || bytesJpeg.Length == 0)
                            {
                                Monitoring.Logger.Error(string.Format("bytesJpeg is null or empty for cameraId: {0}",
                                    parameterCameraId));
                                return;
                            }

                            if (bytesJpeg != null)
                            {
                                // The file name is the image date formatted with
                                // Const.MEDIA_FILE_FORMAT plus ".jpg", inside the folder found
                                // above. Two events whose dates format to the same text target the
                                // same file.
                                var filePath =
                                    screenShotPath.FullName + System.IO.Path.DirectorySeparatorChar +
                                    parameterImageDate.ToString(Const.MEDIA_FILE_FORMAT)
                                    + ".jpg";
                                // FileMode.Create makes a new file or truncates an existing one. A
                                // second event with the same formatted date therefore replaces the
                                // earlier image.
                                using (var filestream = new FileStream(filePath, FileMode.Create))
                                {
                                    if (filestream.CanWrite)
                                    {
                                        filestream.Write(bytesJpeg, 0, bytesJpeg.Length);
                                        filestream.Flush();
                                        filestream.Close();
                                        filestream.Dispose();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Monitoring.Logger.Error(exc);
                    }
                };

                backgroundWorker.RunWorkerCompleted += (obj, args) => { };
                // The array order here must match the casts inside DoWork.
                backgroundWorker.RunWorkerAsync(new object[]
                    { cameraId, bitmapSource, countors, rotateAngle, isReflect, dateTimeImage });

                // Stamping here, before the worker finishes, means a failed or abandoned write
                // still starts the throttle window for this camera.
                UpdateLastMotionDetectedDate(cameraId);
            }
            catch (Exception exc)
            {
                // The time is also stamped when queueing throws, so repeated failing calls are
                // throttled like successful ones.
                UpdateLastMotionDetectedDate(cameraId);
                Monitoring.Logger.Error(exc);
            }
        }

        /// <summary>
        /// Records the current time as the last event save for the camera. The string key must
        /// match the one GetCameraEventSavedDate is asked for, which is cameraId.ToString().
        /// </summary>
        private void UpdateLastMotionDetectedDate(long cameraId)
        {
            try
            {
                _motionDetectedDates.AddOrUpdate(cameraId.ToString(), DateTime.Now,
                    (key, oldValue) => DateTime.Now);
            }
            catch (Exception exc)
            {
                Monitoring.Logger.Error(exc);
            }
        }

        /// <summary>
        /// Returns the last stamped save time for a camera id string. It returns DateTime.MinValue
        /// when the id has no entry or the lookup throws.
        /// </summary>
        public static DateTime GetCameraEventSavedDate(string cameraId)
        {
            try
            {
                if (_motionDetectedDates.TryGetValue(cameraId, out var value))
                {
                    return value;
                }

                return DateTime.MinValue;
            }
            catch (Exception exc)
            {
                Monitoring.Logger.Error(exc);
            }

            return DateTime.MinValue;
        }

        private void GeneralSettings_Click(object sender, RoutedEventArgs e)
        {
            // Closing the flyout this way fires FlyoutSettings_IsOpenChanged, which saves the
            // settings.
            _flyoutSettings.IsOpen = !_flyoutSettings.IsOpen;
        }

        private void FlyoutSettingsSave_Click(object sender, RoutedEventArgs e)
        {
            FlyoutSettingsSave();
        }

        /// <summary>
        /// Both the Save button and closing the flyout lead here, and this method closes the flyout
        /// itself, which re-enters through the IsOpenChanged handler. The flag makes any nested or
        /// overlapping call return at once until the running save finishes.
        /// </summary>
        private async void FlyoutSettingsSave()
        {
            if (_isFlyoutSettingsSaving) return;
            _isFlyoutSettingsSaving = true;
            try
            {
                // This must be computed before SaveApplicationSettings, because it compares the
                // remote access control with the stored settings, and after saving they match. A
                // reconnect is needed when access is allowed in the control and the instance id,
                // the allow flag, the auth requirement or a non-empty token differs. Example:
                // stored token "a", control token "b", auth needed gives true.
                var needReconnectCloud = _remoteAccessControl.IsRemoteAccessAllowed &&
                                         (App.InstanceId != _remoteAccessControl.InstanceId ||
                                          ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed !=
                                          _remoteAccessControl.IsRemoteAccessAllowed ||
                                          ApplicationProperties.RemoteAccessSettings.IsAuthRequired !=
                                          _remoteAccessControl.IsAuthTokenNeeded ||
                                          (_remoteAccessControl.IsAuthTokenNeeded &&
                                           !string.IsNullOrEmpty(_remoteAccessControl.AuthToken) &&
                                           ApplicationProperties.RemoteAccessSettings.AuthToken !=
                                           _remoteAccessControl.AuthToken));
                // A disconnect is needed only when the control turns access off while the stored
                // setting still has it on.
                var needDisconnectCloud = !_remoteAccessControl.IsRemoteAccessAllowed &&
                                          ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed == true;

                // Closing here fires IsOpenChanged, which calls this method again; the saving flag
                // makes that inner call return immediately.
                _flyoutSettings.IsOpen = false;


                // SaveApplicationSettings reads WPF controls, so it runs through the application
                // dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() => { SaveApplicationSettings(); });

                // This runs after the save, so the stored auth requirement keeps the value it had
                // in the control. The control then drops the requirement when no token was
                // entered, and the next save compares against this adjusted value.
                _remoteAccessControl.IsAuthTokenNeeded = _remoteAccessControl.IsAuthTokenNeeded &&
                                                         !string.IsNullOrEmpty(_remoteAccessControl.AuthToken);

                // The cache is cleared so that later CameraProperties.GetInstance calls load fresh
                // data. The continuation logs any task exception, and awaiting the continuation
                // keeps that exception from reaching this method.
                await Task.Run(() =>
                {
                    CameraProperties.ClearCache();
                }).ContinueWith(t =>
                {
                    if (t.Exception != null) Monitoring.Logger.Error("Task Error: " + t.Exception);
                });

                // A reconnect also requires that the now-saved setting allows access, at least one
                // camera exists and an internet connection is detected.
                if (needReconnectCloud && ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed == true &&
                    Cameras.Count > 0 && MediaUtils.IsConnectedToInternet())
                {
                    TryConnectCloudIfNeeded(true);

                    await Task.Run(() => UpdateRemoteLiveView(true));
                }
                else if (needDisconnectCloud && MediaUtils.IsConnectedToInternet())
                {
                    await Task.Run(() => DisconnectBotCloud());

                    // The list is filled inside Task.Run and read only after the await, so the two
                    // never touch it at the same time.
                    IList<long> cameraIds = new List<long>();

                    await Task.Run(() =>
                    {
                        try
                        {
                            // Each camera that has a remote input gets its input and outputs
                            // cleared and saved, and its id is collected. Cameras without a remote
                            // input are left alone.
                            foreach (var cameraProperty in Cameras)
                            {
                                var camProp = CameraProperties.GetInstance(cameraProperty.Id, useCache: true);
                                if (camProp != null && !string.IsNullOrEmpty(camProp.RemoteInput))
                                {
                                    cameraIds.Add(cameraProperty.Id);
                                    camProp.RemoteInput = null;
                                    camProp.RemoteOutputs.Clear();
                                    camProp.Save();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            Monitoring.Logger.Error(exc);
                        }
                    });

                    // Listeners are told only when at least one camera changed. The list of ids is
                    // passed as the sender.
                    if (cameraIds.Count > 0)
                    {
                        CameraConnectionPropertiesChanged?.Invoke(cameraIds, EventArgs.Empty);
                    }
                }
            }
            finally
            {
                // The flag is reset in finally, so an exception in any step cannot block every
                // later save.
                _isFlyoutSettingsSaving = false;
            }
        }

        /// <summary>
        /// Copies the state of each settings control into ApplicationProperties, then persists
        /// them. If anything throws, values assigned before the failure stay in memory but Save is
        /// not reached, and the error is logged and shown.
        /// </summary>
        private void SaveApplicationSettings()
        {
            try
            {
                // Startup registration changes only on a real transition. A null check state
                // matches neither test. A null stored AutoRun counts as off in the second test.
                if (ApplicationProperties.ApplicationSettings.AutoRun == true && _checkStartOnWindows.IsChecked == false)
                    MediaUtils.UnInstallRunOnStartUp();

                if (ApplicationProperties.ApplicationSettings.AutoRun != true && _checkStartOnWindows.IsChecked == true)
                    MediaUtils.InstallRunOnStartUp();

                ApplicationProperties.ApplicationSettings.AutoRun = _checkStartOnWindows.IsChecked;
                ApplicationProperties.ApplicationSettings.StartInTray = _checkStartInSystemTray.IsChecked;
                ApplicationProperties.WindowSettings.Topmost = _checkTopmost.IsChecked;
                ApplicationProperties.WindowSettings.FullScreen = _checkFullScreen.IsChecked;
                ApplicationProperties.ApplicationSettings.MultipleInstances = _checkMultipleInstances.IsChecked;

                // The view mode is the Tag of the first checked radio button in this order. If
                // none is checked the mode is stored as null.
                if (_radioOneToMany.IsChecked == true)
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = _radioOneToMany.Tag as string;
                else if (_radioVideowall.IsChecked == true)
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = _radioVideowall.Tag as string;
                else if (_radioSlideshow.IsChecked == true)
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = _radioSlideshow.Tag as string;
                else if (_radioExactCamera.IsChecked == true)
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = _radioExactCamera.Tag as string;
                else
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = null;

                // With no camera selected, the previously stored camera id is kept.
                if (_comboCameras.SelectedIndex != -1)
                {
                    ApplicationProperties.SelectedCameraSettings.Id = ((CameraProperties)_comboCameras.SelectedItem).Id;
                }

                int thumbsFontSize;
                // The size comes from the selected item's Tag string. Example: Tag "14" stores 14;
                // a missing selection or a Tag such as "abc" stores the default size.
                if (_comboThumbsFontSize.SelectedItem != null &&
                    int.TryParse(((ComboBoxItem)_comboThumbsFontSize.SelectedItem).Tag as string, out thumbsFontSize))
                {
                    ApplicationProperties.ThumbsSettings.FontSize = thumbsFontSize;
                }
                else
                {
                    ApplicationProperties.ThumbsSettings.FontSize = Const.DEFAULT_TILE_FONT_SIZE;
                }

                if (_comboThumbsFontNames.SelectedItem != null)
                {
                    ApplicationProperties.ThumbsSettings.FontName = ((FontFamily)_comboThumbsFontNames.SelectedItem)
                        .Source;
                }
                else
                {
                    ApplicationProperties.ThumbsSettings.FontName = Const.DEFAULT_TILE_FONT_FAMILY.Source;
                }

                ApplicationProperties.ThumbsSettings.Bold = _toggleThumbBold.IsChecked;
                ApplicationProperties.ThumbsSettings.Italic = _toggleThumbItalic.IsChecked;
                // A missing color falls back to the default. It is stored as WPF's color text, for
                // example "#FFFF0000" for opaque red.
                var thumbsColor = (System.Windows.Media.Color?)_colorPickerThumbs.SelectedColor;
                if (thumbsColor == null)
                {
                    thumbsColor = Const.DEFAULT_TILE_FONT_COLOR;
                }

                ApplicationProperties.ThumbsSettings.ForegroundThumb_asString = thumbsColor.ToString();

                int liveViewFontSize;
                if (_comboLiveViewFontSize.SelectedItem != null &&
                    int.TryParse(((ComboBoxItem)_comboLiveViewFontSize.SelectedItem).Tag as string, out liveViewFontSize)
                )
                {
                    ApplicationProperties.LiveViewSettings.FontSize = liveViewFontSize;
                }
                else
                {
                    ApplicationProperties.LiveViewSettings.FontSize = Const.DEFAULT_LIVE_VIEW_FONT_SIZE;
                }

                if (_comboLiveViewFontNames.SelectedItem != null)
                {
                    ApplicationProperties.LiveViewSettings.FontName =
                        ((FontFamily)_comboLiveViewFontNames.SelectedItem).Source;
                }
                else
                {
                    ApplicationProperties.LiveViewSettings.FontName = Const.DEFAULT_LIVE_VIEW_FONT_FAMILY.Source;
                }

                ApplicationProperties.LiveViewSettings.Bold = _toggleLiveViewBold.IsChecked;
                ApplicationProperties.LiveViewSettings.Italic = _toggleLiveViewItalic.IsChecked;
                var liveViewColor = (System.Windows.Media.Color?)_colorPickerLiveView.SelectedColor;
                if (liveViewColor == null)
                {
                    liveViewColor = Const.DEFAULT_LIVE_VIEW_FONT_COLOR;
                }

                ApplicationProperties.LiveViewSettings.ForegroundLiveView_asString = liveViewColor.ToString();

                // The int casts truncate toward zero, so a value of 2.7 is stored as 2.
                ApplicationProperties.MainScreenSettings.SlideShowDelay = (int)_slideShowDelay.Value;
                ApplicationProperties.MainScreenSettings.TileWidth = (int)_videoWallTileWidth.Value;
                ApplicationProperties.MainScreenSettings.TileHeight = (int)_videoWallTileHeight.Value;
                // A null check state counts as checked here, so only an explicit false turns
                // auto-calculation off.
                ApplicationProperties.MainScreenSettings.TileWidthAutoCalc = _checkTileSizeAutoCalc.IsChecked != false;

                ApplicationProperties.MainScreenSettings.DenyStretch = _checkDenyStretchImage.IsChecked;
                ApplicationProperties.MainScreenSettings.MaintainImageProportions =
                    _checkMaintainProportions.IsChecked;

                ApplicationProperties.AdvancedSettings.VideoConversion = _checkVideoConversion.IsChecked;
                ApplicationProperties.AdvancedSettings.MagnifierArchive = _checkArchiveMagnifier.IsChecked;
                ApplicationProperties.AdvancedSettings.MagnifierLiveView = _checkLiveViewMagnifier.IsChecked;
                ApplicationProperties.AdvancedSettings.MagnifierOneToMany = _checkOneToManyMagnifier.IsChecked;
                ApplicationProperties.AdvancedSettings.SystemTrayOnClose = _checkOnClose.IsChecked;
                ApplicationProperties.AdvancedSettings.VideoDurationMinutes = (int)_numericMovieLength.Value;

                // The language code is the selected item's Tag. With no selection an empty string
                // is stored.
                if (_comboLanguages.SelectedItem != null)
                    ApplicationProperties.AdvancedSettings.UILanguage = (string)((ComboBoxItem)_comboLanguages.SelectedItem).Tag;
                else
                    ApplicationProperties.AdvancedSettings.UILanguage = string.Empty;

                // These are the stored values that FlyoutSettingsSave compares with the control,
                // which is why it reads them before this method runs.
                ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed = _remoteAccessControl.IsRemoteAccessAllowed;
                ApplicationProperties.RemoteAccessSettings.IsAuthRequired = _remoteAccessControl.IsAuthTokenNeeded;
                ApplicationProperties.RemoteAccessSettings.AuthToken = _remoteAccessControl.AuthToken;
                App.InstanceId = _remoteAccessControl.InstanceId;

                // SectionExists is set only after Save returns without throwing.
                ApplicationProperties.Save();

                ApplicationProperties.SectionExists = true;
            }
            catch (Exception exc)
            {
                Monitoring.Logger.Error(exc);
                ShowError("Error saving settings: " + exc.Message);
            }
        }

        private void FlyoutSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            FlyoutSettingsCancel();
        }

        /// <summary>
        /// Discards edits by reloading the controls from the stored settings. When the window is
        /// loaded, the change events are raised so views that previewed the edits revert. Closing
        /// afterwards fires IsOpenChanged, which saves the reloaded values back.
        /// </summary>
        private void FlyoutSettingsCancel()
        {
            LoadSettings();

            if (this.IsLoaded)
            {
                if (AppearanceSettingsChanged != null)
                {
                    AppearanceSettingsChanged(this, EventArgs.Empty);
                }

                if (MainScreenSettingsChanged != null)
                {
                    MainScreenSettingsChanged(this, EventArgs.Empty);
                }
            }

            _flyoutSettings.IsOpen = false;
        }

        /// <summary>
        /// Closing the flyout saves the settings. Opening it checks for updates and closes the
        /// camera settings flyout so both are not open at once. Either way the bar is made solid,
        /// the scroll position resets to the top and listeners are notified.
        /// </summary>
        private void FlyoutSettings_IsOpenChanged(object sender, RoutedEventArgs e)
        {
            if (_flyoutSettings.IsOpen == false)
            {
                FlyoutSettingsSave();
            }
            else
            {
                CheckForUpdates();

                if (_flyoutCameraSettings.IsOpen)
                {
                    _flyoutCameraSettings.IsOpen = false;
                }
            }

            MakeFlyoutBarSolid();
            _scrollViewerGeneralSettings.ScrollToVerticalOffset(0);
            FlyoutsStatusChanged?.Invoke(sender, e);
        }

        public bool IsSettingsFlyoutOpen
        {
            get { return _flyoutSettings.IsOpen; }
        }

        public bool IsCameraSettingsFlyoutOpen
        {
            get { return _flyoutCameraSettings.IsOpen; }
        }

        public int SettingsHeaderFontSize
        {
            get
            {
                // The header size comes from the resource string and falls back to 26 when that
                // string is not a valid integer.
                if (int.TryParse(IpCameraViewer.Properties.Resources.MainWindow_Settings_HeaderFontSize, out int result)) return result;
                else return 26;
            }
        }

        /// <summary>
        /// The IsLoaded check skips change notifications raised while the window is still setting
        /// up its controls.
        /// </summary>
        private void AppearanceSettings_HasChanged(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                if (AppearanceSettingsChanged != null)
                {
                    AppearanceSettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Preselects the stored thumbnail font, or the default family when no name is stored.
        /// </summary>
        private void _comboThumbsFontNames_Loaded(object sender, RoutedEventArgs e)
        {
            FontFamily fontFamily;
            if (!string.IsNullOrEmpty(ApplicationProperties.ThumbsSettings.FontName))
            {
                fontFamily = new FontFamily(ApplicationProperties.ThumbsSettings.FontName);
            }
            else
            {
                fontFamily = Const.DEFAULT_TILE_FONT_FAMILY;
            }

            _comboThumbsFontNames.SelectedItem = fontFamily;
        }

        private void _comboLiveViewFontNames_Loaded(object sender, RoutedEventArgs e)
        {
            FontFamily fontFamily;
            if (!string.IsNullOrEmpty(ApplicationProperties.LiveViewSettings.FontName))
            {
                fontFamily = new FontFamily(ApplicationProperties.LiveViewSettings.FontName);
            }
            else
            {
                fontFamily = Const.DEFAULT_LIVE_VIEW_FONT_FAMILY;
            }

            _comboLiveViewFontNames.SelectedItem = fontFamily;
        }

        private void ColorPicker_SelectedColorChanged(object sender,
            RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
        {
            // A null args value is passed; AppearanceSettings_HasChanged does not read its
            // arguments.
            AppearanceSettings_HasChanged(sender, null);
        }

        /// <summary>
        /// Points all four camera setting controls at the same camera before toggling the flyout,
        /// so that SaveCameraSettings can take the id from any of them. The event handlers are
        /// added on every call.
        /// </summary>
        public void SwitchCameraSettingsFlyout(long cameraId, string selectedTab = null)
        {
            _cameraSettingsControl.CameraId = cameraId;
            _recordingSettingsControl.CameraId = cameraId;
            _archiveSettingsControl.CameraId = cameraId;
            _cloudSettingsControl.CameraId = cameraId;
            _flyoutCameraSettings.IsOpen = !_flyoutCameraSettings.IsOpen;

            _recordingSettingsControl.MotionDetectionSensitivityChanged +=
                _recordingSettingsControl_MotionDetectionSensitivityChanged;
            _recordingSettingsControl.MotionAreaChanged += _recordingSettingsControl_MotionAreaChanged;
            _recordingSettingsControl.RecordModeChanged += _recordingSettingsControl_RecordModeChanged;

            // A tab is chosen only when this call opened the flyout.
            if (_flyoutCameraSettings.IsOpen && selectedTab != null)
                SelectTab(selectedTab);
        }

        /// <summary>
        /// Selects the first tab whose Tag equals the given name. An unknown name leaves the
        /// selection unchanged.
        /// </summary>
        public void SelectTab(string selectedTab)
        {
            foreach (TabItem tabItem in _tabCameraControl.Items)
            {
                if (tabItem.Tag.Equals(selectedTab))
                {
                    _tabCameraControl.SelectedItem = tabItem;
                    break;
                }
            }
        }

        /// <summary>
        /// When the flyout closes, the settings are saved. If any part fails, the flyout is
        /// reopened and the method returns early, so listeners are not notified. Reopening runs
        /// this handler again with IsOpen true, which closes the general settings flyout if it is
        /// open.
        /// </summary>
        private async void FlyoutCameraSettings_IsOpenChanged(object sender, RoutedEventArgs e)
        {
            if (_flyoutCameraSettings.IsOpen == false)
            {
                if (!await SaveCameraSettings())
                {
                    _flyoutCameraSettings.IsOpen = true;
                    return;
                }
            }
            else if (_flyoutSettings.IsOpen)
            {
                _flyoutSettings.IsOpen = false;
            }

            if (MotionSensitiveAdjustModeSwitched != null)
            {
                MotionSensitiveAdjustModeSwitched(sender, e);
            }

            _scrollViewerCameraSettings.ScrollToVerticalOffset(0);
            FlyoutsStatusChanged?.Invoke(sender, e);
        }

        private async void FlyoutCameraSettingsSave_Click(object sender, RoutedEventArgs e)
        {
            await FlyoutCameraSettingsSave();
        }

        /// <summary>
        /// The flyout closes only after every changed part saved; on failure it stays open on the
        /// failing tab.
        /// </summary>
        private async Task FlyoutCameraSettingsSave()
        {
            if (!await SaveCameraSettings()) return;
            _flyoutCameraSettings.IsOpen = false;
        }

        /// <summary>
        /// Saves each changed sub-control in order: camera, storage, recording, then cloud. A
        /// failed save selects its tab; when several fail, the last failing tab stays selected.
        /// Reload flags accumulate with |=; for example, a saved storage change alone reloads the
        /// page but not the decoder. The result is true when no part failed, including when nothing
        /// changed.
        /// </summary>
        private async Task<bool> SaveCameraSettings()
        {
            var needReloadPage = false;
            var needReloadDecoder = false;

            var isWarningOccured = false;
            var cameraSettingsSaved = false;
            long cameraId = 0;
            Tuple<Const.Frames, object> frameToReload = null;
            // The lock covers only the control saves and flag logic. The decoder update and page
            // reload use await, which cannot run inside a lock statement, so they happen after it.
            lock (_lockerSaveSettings)
            {
                if (_cameraSettingsControl.IsDataChanged)
                {
                    if (!_cameraSettingsControl.Save())
                    {
                        isWarningOccured = true;
                        SelectTab("Camera");
                    }
                    else
                    {
                        cameraSettingsSaved = true;
                        needReloadPage |= _cameraSettingsControl.IsStreamSettingsChanged;
                        needReloadDecoder |= _cameraSettingsControl.IsStreamSettingsChanged;
                    }
                }

                if (_archiveSettingsControl.IsDataChanged)
                {
                    if (!_archiveSettingsControl.Save())
                    {
                        isWarningOccured = true;
                        SelectTab("Storage");
                    }
                    else
                    {
                        // Storage changes reload the page but leave the decoder flag as it was.
                        needReloadPage |= true;
                        needReloadDecoder |= false;
                    }
                }

                if (_recordingSettingsControl.IsDataChanged)
                {
                    if (!_recordingSettingsControl.Save())
                    {
                        isWarningOccured = true;
                        SelectTab("Recording");
                    }
                    else
                    {
                        needReloadPage |= true;
                        needReloadDecoder |= true;
                    }
                }

                if (_cloudSettingsControl.IsDataChanged)
                {
                    if (!_cloudSettingsControl.Save())
                    {
                        isWarningOccured = true;
                        SelectTab("Live Streaming");
                    }
                    else
                    {
                        // Cloud settings reload the page only when an address frame is showing.
                        needReloadPage |= _currentFrame?.Item1 == Const.Frames.LiveView || _currentFrame?.Item1 == Const.Frames.LiveView;
                        needReloadDecoder |= true;
                    }
                }

                // The camera id is read from the camera control; SwitchCameraSettingsFlyout gives
                // all four controls the same id.
                cameraId = _cameraSettingsControl.CameraId;

                if (needReloadPage)
                {
                    // Only the Tiles and LiveView frames are reloaded. For any other frame, or no
                    // frame, frameToReload stays null.
                    if (_currentFrame != null && (
                                _currentFrame.Item1 == Const.Frames.Tiles ||
                                _currentFrame.Item1 == Const.Frames.LiveView ||
                                _currentFrame.Item1 == Const.Frames.LiveView))
                    {
                        frameToReload = _currentFrame;
                    }
                }
            }

            if (needReloadDecoder)
            {
                // The decoder is updated off the UI thread. The camera model is looked up by id in
                // ApplicationProperties.Cameras and is null when the list is null or has no match.
                await Task.Run(() =>
                {
                    var cameraModel = ApplicationProperties.Cameras?.FirstOrDefault(p => p.Id == cameraId);
                    DecoderControl.UpdateDecoderByCameraSettings(cameraId, cameraModel);
                });
            }

            if (cameraSettingsSaved)
            {
                // The discovery flag is reset to 0 atomically so that StartWebUiDiscovery runs
                // again. This happens only when the camera control saved.
                Interlocked.Exchange(ref _webUiDiscoveryDone, 0);
                StartWebUiDiscovery();
            }

            if (frameToReload != null)
            {
                // Not awaited, so the save returns before the reload. The 200 ms delay gives the
                // flyout time to close; the page is then made again with the new settings.
                Task.Run(async () =>
                {
                    await Task.Delay(200);

                    // ChangeFrame must run on the UI thread. Its exceptions are logged here,
                    // because the surrounding task is not observed.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ChangeFrame(frameToReload.Item1, frameToReload.Item2);
                        }
                        catch (Exception exc)
                        {
                            Monitoring.Logger.Error(exc);
                        }
                    }));
                });
            }

            return !isWarningOccured;
        }

        private void FlyoutCameraSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            FlyoutCameraSettingsCancel();
        }

        /// <summary>
        /// Reverts every sub-control that has unsaved edits, then closes the flyout. Closing fires
        /// the IsOpenChanged handler, which calls SaveCameraSettings.
        /// </summary>
        private void FlyoutCameraSettingsCancel()
        {
            if (_cameraSettingsControl.IsDataChanged)
            {
                _cameraSettingsControl.Cancel();
            }

            if (_archiveSettingsControl.IsDataChanged)
            {
                _archiveSettingsControl.Cancel();
            }

            if (_recordingSettingsControl.IsDataChanged)
            {
                _recordingSettingsControl.Cancel();
            }

            if (_cloudSettingsControl.IsDataChanged)
            {
                _cloudSettingsControl.Cancel();
            }

            _flyoutCameraSettings.IsOpen = false;
        }

        /// <summary>
        /// True only while the camera flyout is open, the Recording tab is selected and the
        /// recording mode is motion detection. MotionSensitiveAdjustModeSwitched fires on each of
        /// these changes so listeners can read it again.
        /// </summary>
        public bool IsMotionDetectionAdjustMode
        {
            get
            {
                return _flyoutCameraSettings.IsOpen && _tabCameraControl.SelectedItem == _tabRecording &&
                       _recordingSettingsControl.RecordingMode == Const.RecordingMode.MOTION_DETECTION;
            }
        }

        /// <summary>
        /// These pass-through properties expose the recording control's current, possibly unsaved,
        /// motion-detection values.
        /// </summary>
        public float RecordingMotionSensitivity
        {
            get { return _recordingSettingsControl.RecordingMotionSensitivity; }
        }

        public IList<Polygon> MotionAreasList
        {
            get { return _recordingSettingsControl.MotionAreasList; }
        }

        public Size MotionCanvasSize
        {
            get { return _recordingSettingsControl.MotionCanvasSize; }
        }

        public bool IsBeepOnMotion
        {
            get { return _recordingSettingsControl.IsBeepOnMotion; }
        }

        public bool IsBlinkingOnMotion
        {
            get { return _recordingSettingsControl.IsBlinkingOnMotion; }
        }

        public bool IsNotifyRemotlyOnMotion
        {
            get { return _recordingSettingsControl.IsNotifyRemotlyOnMotion; }
        }

        /// <summary>
        /// Switching tabs can enter or leave motion-adjust mode, so listeners are notified.
        /// </summary>
        private void _tabCameraControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MotionSensitiveAdjustModeSwitched != null)
            {
                MotionSensitiveAdjustModeSwitched(sender, e);
            }
        }

        public void _recordingSettingsControl_RecordModeChanged(object sender, EventArgs e)
        {
            if (MotionSensitiveAdjustModeSwitched != null)
            {
                MotionSensitiveAdjustModeSwitched(sender, e);
            }
        }

        private void _recordingSettingsControl_MotionDetectionSensitivityChanged(object sender, EventArgs e)
        {
            if (MotionSensitiveValueChanged != null) MotionSensitiveValueChanged(sender, e);
        }

        private void _recordingSettingsControl_MotionAreaChanged(object sender, EventArgs e)
        {
            if (MotionAreaChanged != null) MotionAreaChanged(sender, e);
        }

        /// <summary>
        /// The sender carries the closed video's full path. Only the file name is added to the
        /// list; for example, a path ending in "clip.mp4" adds "clip.mp4". Dispatcher.Invoke is
        /// synchronous, so the recorder's thread waits until the UI thread has added the name.
        /// </summary>
        public void Recorder_VideoClosed(object sender, EventArgs e)
        {
            try
            {
                if (sender is string filePath && System.Windows.Application.Current != null &&
                    System.Windows.Application.Current.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (_listVideoClosed != null)
                        {
                            _listVideoClosed.Add(new System.IO.FileInfo(filePath).Name);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception exc)
            {
                Monitoring.Logger.Error(exc);
            }
        }

        /// <summary>
        /// A slideshow delay change is treated as a main-screen setting change, and the flyout bar
        /// is redrawn.
        /// </summary>
        private void _slideShowDelay_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double?> e)
        {
            MainScreenSettings_HasChanged(sender, e);
            MakeFlyoutBarSolid();
        }
    }
}
