/*
 * Handles the settings flyout, tray icon, remote-access dialogs, disk-space checks and stored
 * cloud token and license code for the main window. Control handlers route their changes through
 * two gates, MainScreenSettings_HasChanged and AdvancedSettings_HasChanged. Each gate raises its
 * event only after the window has loaded, and NotifyPropertyChanged refreshes computed flags such
 * as IsLanguageChanged and IsOnCloseChanged. Secrets are kept in user-scope Settings and mirrored
 * into the exe config under machine scope. Disk checks run on a background task and marshal their
 * warnings back through the Dispatcher. The tray icon must be built by InitNotifyIcon before
 * ShowNotifyIconMessage is called, because that method uses _notifyIcon directly.
 */
using AutoUpdaterDotNET;
using SelleZa.Bridge.Client.Authentication;
using IpCameraViewer.Control;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using static IpCameraViewer.Tools.Static.Const;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Monitoring;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using System.Threading.Tasks;
using Point = System.Windows.Point;
using System.Windows.Forms;
using System.Security.Cryptography;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using RadioButton = System.Windows.Controls.RadioButton;

using System.Windows.Input;

namespace IpCameraViewer
{
    public partial class MainWindow
    {

        #region SettingsChanged Events

        private void _videoWallTileSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            MainScreenSettings_HasChanged(sender, e);
            // Dims the flyout after the tile size changes, but only while the tile frame is
            // showing.
            MakeFlyoutBarTransparent();
        }

        private void _checkTileWidthAutoCalc_Click(object sender, RoutedEventArgs e)
        {
            // Updates the enabled state of the manual tile-size panel before the change is
            // announced, so listeners see a consistent panel.
            CheckTileSizeOpacity();
            MainScreenSettings_HasChanged(sender, e);
            MakeFlyoutBarTransparent();
        }

        private void _checkDenyStretchImage_Click(object sender, RoutedEventArgs e)
        {
            MainScreenSettings_HasChanged(sender, e);
            MakeFlyoutBarTransparent();
        }

        private void _checkMaintainProportions_Click(object sender, RoutedEventArgs e)
        {
            MainScreenSettings_HasChanged(sender, e);
            MakeFlyoutBarTransparent();
        }

        private void _checkDenyStretchImage_Checked(object sender, RoutedEventArgs e)
        {
            // Turning on deny-stretch forces maintain-proportions on and locks it at 0.2 opacity.
            // Turning it off only unlocks that box and keeps whatever checked state it had.
            if (_checkDenyStretchImage.IsChecked.GetValueOrDefault())
            {
                _checkMaintainProportions.IsEnabled = false;
                _checkMaintainProportions.IsChecked = true;
                _checkMaintainProportions.Opacity = 0.2;
            }
            else
            {
                _checkMaintainProportions.IsEnabled = true;
                _checkMaintainProportions.Opacity = 1;
            }
        }

        private void MainScreenSettings_HasChanged(object sender, RoutedEventArgs e)
        {
            // Controls can raise click or value events while the XAML is still initializing, and
            // this check ignores those so only user edits after load count as changes.
            if (IsLoaded)
            {
                if (MainScreenSettingsChanged != null)
                {
                    MainScreenSettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        private void MakeFlyoutBarTransparent()
        {
            // Animates opacity from 1 to 0.8 over 400 ms, and only when the tiles frame is
            // current. The exact check against 1 keeps a running or already finished dim from
            // restarting.
            if (_currentFrame != null && _currentFrame.Item1 == Frames.Tiles && _flyoutSettings.Opacity == 1D)
            {
                MediaUtils.AnimateUIElementOpacity(_flyoutSettings, 1D, 0.8, TimeSpan.FromMilliseconds(400));
            }
        }

        private void MakeFlyoutBarSolid()
        {
            // Any opacity below 1, whether fully dimmed or partway through an animation, is
            // animated back from 0.8 to fully opaque.
            if (_flyoutSettings.Opacity < 1D)
            {
                MediaUtils.AnimateUIElementOpacity(_flyoutSettings, 0.8, 1D, TimeSpan.FromMilliseconds(400));
            }
        }

        private void CheckTileSizeOpacity()
        {
            if (_checkTileSizeAutoCalc.IsChecked.GetValueOrDefault())
            {
                _panelTileSize.IsEnabled = false;
                _panelTileSize.Opacity = 0.2;
            }
            else
            {
                _panelTileSize.IsEnabled = true;
                _panelTileSize.Opacity = 1D;
            }
        }
        #endregion

        public Task RemoveCameraFromSettingsAsync(long id)
        {
            // RemoveCameraFromSettings catches and logs its own exceptions, so the returned task
            // completes normally even when cleanup fails.
            return Task.Run(() => RemoveCameraFromSettings(id));
        }

        public void RemoveCameraFromSettings(long id)
        {
            try
            {
                // Collects whether any user setting was cleared so Settings.Default.Save runs at
                // most once, and not at all when the camera was not referenced.
                bool setSettings = false;

                if (MediaUtils.IsRecordedCamera(id))
                {
                    MediaUtils.RemoveRecordedCamera(id);
                    setSettings = true;
                }

                if (Properties.Settings.Default.CameraId == id)
                {
                    Properties.Settings.Default.CameraId = 0;
                    setSettings = true;
                }

                if (Properties.Settings.Default.SelectedCameraId == id)
                {
                    Properties.Settings.Default.SelectedCameraId = 0;
                    setSettings = true;
                }

                if (setSettings)
                {
                    Properties.Settings.Default.Save();
                }

                // If the removed camera was the selected one, the selection is cleared and the
                // view falls back to the video wall, so the UI is not left pointing at a missing
                // camera.
                if (ApplicationProperties.SelectedCameraSettings.Id == id)
                {
                    ApplicationProperties.SelectedCameraSettings.Id = null;
                    ApplicationProperties.ThumbsSettings.ViewMode_asString = UIMode.VideoWall.ToString();
                    ApplicationProperties.Save();
                }

                // The thumbnail path is built from Const.ThumbNailFileMask with the id, and the
                // file is deleted only if it exists. An exception in any earlier step skips this
                // deletion.
                var filePath = string.Format(Const.ThumbNailFileMask, id);
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #region Tabs Event Handlers

        private void _tabControlAppSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching tabs restores full flyout opacity, undoing any dimming from a tile-size
            // edit.
            MakeFlyoutBarSolid();
        }

        private void _checkVideoConversion_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSettings_HasChanged(sender, e);
        }

        private void AdvancedSettings_HasChanged(object sender, RoutedEventArgs e)
        {
            if (IsLoaded)
            {
                if (AdvancedSettingsChanged != null)
                {
                    AdvancedSettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        private void _checkArchiveMagnifier_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSettings_HasChanged(sender, e);
        }

        private void _checkLiveViewMagnifier_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSettings_HasChanged(sender, e);
        }

        private void _checkOneToManyMagnifier_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSettings_HasChanged(sender, e);
        }

        private void _checkOnClose_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSettings_HasChanged(sender, e);
            // The computed IsOnCloseChanged has no backing field, so bindings learn of the new
            // value only through this notification.
            NotifyPropertyChanged("IsOnCloseChanged");
        }

        private void _checkStartInSystemTray_Click(object sender, RoutedEventArgs e)
        {
            // Checking start-in-tray forces close-to-tray on as well. Unchecking it leaves
            // close-to-tray untouched and raises no change.
            if (_checkStartInSystemTray.IsChecked.GetValueOrDefault())
            {
                _checkOnClose.IsChecked = true;
                AdvancedSettings_HasChanged(sender, e);
                NotifyPropertyChanged("IsOnCloseChanged");
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool IsLanguageChanged
        {
            get
            {
                // With no stored language, selecting the language the app already runs in does not
                // count as a change. That covers a null selection, the default tag when the
                // current culture is not listed, or a tag equal to the current culture's
                // two-letter or full name. For example, under culture de-DE a selected tag "de"
                // returns false here.
                if (string.IsNullOrEmpty(ApplicationProperties.AdvancedSettings.UILanguage)
                    && (!(_comboLanguages.SelectedItem != null
                        && ((string)((ComboBoxItem)_comboLanguages.SelectedItem).Tag != Const.DEFAULT_UI_LANGUAGE
                            || IsKnownLanguage(System.Globalization.CultureInfo.CurrentUICulture))
                        && !((ComboBoxItem)_comboLanguages.SelectedItem).Tag.ToString().Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName))
                    || ((ComboBoxItem)_comboLanguages.SelectedItem).Tag.ToString().Equals(System.Globalization.CultureInfo.CurrentUICulture.Name)))
                {
                    return false;
                }

                // Otherwise it is a change when the combo is initialized with a selection and the
                // stored UILanguage is null or differs from the selected tag.
                return _comboLanguages != null && _comboLanguages.IsInitialized && _comboLanguages.SelectedItem != null && (ApplicationProperties.AdvancedSettings.UILanguage == null 
                    || !ApplicationProperties.AdvancedSettings.UILanguage.Equals(((ComboBoxItem)_comboLanguages.SelectedItem).Tag.ToString()));
            }
        }

        public bool IsKnownLanguage(System.Globalization.CultureInfo cultureInfo)
        {
            foreach (var item in _comboLanguages.Items)
            {
                // A culture counts as known if any item's tag equals its two-letter code or its
                // full name. For example, pt-BR matches a tag of either "pt" or "pt-BR".
                if (((ComboBoxItem)item).Tag.ToString().Equals(cultureInfo.TwoLetterISOLanguageName) || ((ComboBoxItem)item).Tag.ToString().Equals(cultureInfo.Name))
                {
                    return true;
                }
            }

            return false;
        }

        private void _comboLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting Properties.Resources.Culture makes resource lookups return strings for the
            // new culture. The stored UILanguage is not updated here, so IsLanguageChanged keeps
            // comparing this pending choice with the saved one.
            string countryCode = ((ComboBoxItem)_comboLanguages.SelectedItem).Tag.ToString();
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(countryCode);
            Properties.Resources.Culture = culture;

            UpdateLayout();

            NotifyPropertyChanged("IsLanguageChanged");

            if (IsLoaded)
            {
                if (AdvancedSettingsChanged != null)
                {
                    AdvancedSettingsChanged(this, EventArgs.Empty);
                }
            }
        }

        public bool IsOnCloseChanged
        {
            get
            {
                // A null stored value counts as off. With nothing stored, only a checked box is a
                // change, while a stored true or false must differ from IsChecked.
                if (_checkOnClose != null 
                    && ((ApplicationProperties.AdvancedSettings.SystemTrayOnClose == null && _checkOnClose.IsChecked.GetValueOrDefault()) 
                    || (ApplicationProperties.AdvancedSettings.SystemTrayOnClose != null && ApplicationProperties.AdvancedSettings.SystemTrayOnClose 
                    != _checkOnClose.IsChecked)))
                {
                    return true;
                }

                return false;
            }
        }

        public DateTime IdleSinceDateTime { get; set; }

        public bool IsFirstTimeLaunched
        {
            get
            {
                try 
                {
                    var fileInfoConfig = new FileInfo(Const.ConfigFilePath);
                    var fileInfoSettings = new FileInfo(Const.SettingsFilePath);

                    // Returns true only when neither the config file nor the settings file exists
                    // yet. If the file check throws, the error is logged and false is returned.
                    return !fileInfoConfig.Exists && !fileInfoSettings.Exists;
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }

                return false;
            }
        }

        #endregion

        #region Event Handlers

        private void _mainWindow_Activated(object sender, EventArgs e)
        {
            ShowTitle(true, true);
        }

        private void _buttonDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The app shuts down only when DownloadUpdate returns true, and it keeps running when
            // no update info was received or the download call returns false.
            if (_argsUpdateInfoEvent != null && AutoUpdater.DownloadUpdate(_argsUpdateInfoEvent))
            {
                Application.Current.Shutdown();
            }
        }

        #endregion

        #region NotifyIcon Support

        private void InitNotifyIcon()
        {
            try
            {
                _notifyIcon = new NotifyIcon();
                // Loads the tray icon from the packaged logo_app.ico resource stream.
                var iconStream = App.GetResourceStream(new Uri(MediaUtils.GetImageResourcePath("logo_app.ico"))).Stream;
                System.Drawing.Icon icon = new System.Drawing.Icon(iconStream);
                _notifyIcon.Icon = icon;
                int instancesCounter = MediaUtils.GetInstancesCounter();
                _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
                // When the instance counter is positive, the Open item is suffixed with its
                // number. For example, a counter of 2 gives " #2", and a counter of 0 adds
                // nothing.
                _notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.MainWindow_OpenAnycam_Command + 
                    ((instancesCounter > 0) ? " #" + instancesCounter.ToString() : ""), null, _notifyIcon_MenuOpen_Click);
                _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                _notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.MainWindow_Exit_Command, null, _notifyIcon_MenuExit_Click);

                // A left click opens the window, while the right button is left to the context
                // menu strip.
                _notifyIcon.MouseClick += _notifyIcon_MouseClick;


            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void _notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                OpenAppFromNotify();
            }
        }

        private void _notifyIcon_MenuOpen_Click(object sender, EventArgs e)
        {
            OpenAppFromNotify();
        }

        private void OpenAppFromNotify()
        {
            try
            {
                // Reopening is ignored once closing has started, so the tray cannot bring a
                // closing window back.
                if (_isClosing) return;
                Show();
                // A window that was minimized before hiding comes back as Normal. Any other
                // previous state is restored as it was, and Activate then brings it to the front.
                if (_previousWindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                else
                {
                    WindowState = _previousWindowState;
                }
                Activate();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ShowNotifyIconMessage(string message)
        {
            ShowNotifyIconMessage(Const.APPLICATION_TITLE, message);
        }

        private void ShowNotifyIconMessage(string title, string message)
        {
            // The 5000 ms value is the balloon timeout, and the icon is always the info icon.
            _notifyIcon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
        }

        private void _notifyIcon_MenuExit_Click(object sender, EventArgs e)
        {
            // The flag is set before Close so it is already true while the close runs.
            IsClosedFromSystemTray = true;
            Close();
        }

        public bool IsClosedFromSystemTray { get; set; }

        #endregion

        public static bool IsEditableControl(object source)
        {
            // Only text and password boxes count as editable.
            return source is TextBox || source is PasswordBox;

        }

        public static bool IsButtonlikeControl(object source)
        {
            return source is Button || source is CheckBox || source is RadioButton || source is ToggleButton;
        }

        public static DateTime SessionSwitchTime { get; set; }

        private async void RemoteAccessControl_NewGuidRequested(object sender, EventArgs e)
        {
            MessageDialogResult result = MessageDialogResult.Affirmative;
            // Asks for confirmation only while remote access is enabled, since a new id then
            // affects an active setup. When access is disabled, the id is regenerated straight
            // away.
            if (ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault())
            {
                result = await ShowDialog(Properties.Resources.RemoteAccessControl_NewGuidDialog_Title, Properties.Resources.RemoteAccessControl_NewGuidDialog_Message);
            }
            if (result == MessageDialogResult.Affirmative)
            {
                _remoteAccessControl.InstanceId = MediaUtils.GenerateUuid(Const.UUID_LENGTH);
                _remoteAccessControl.AnimateGuidRefreshing();
            }
            // Runs whether or not a dialog was shown or confirmed.
            DialogClosed();
        }

        public async void RemoteAccessNeeded_ShowDialog()
        {
            MessageDialogResult result = await ShowDialog(Properties.Resources.RemoteAccessControl_EnableRemoteAccessDialog_Title, Properties.Resources.RemoteAccessControl_EnableRemoteAccessDialog_Message);
            if (result == MessageDialogResult.Affirmative)
            {
                // On confirmation, opens the settings flyout directly on the remote-access tab.
                _flyoutSettings.IsOpen = true;
                _tabControlAppSettings.SelectedItem = _tabRemoteAccess;
            }
            DialogClosed();
        }

        public void CheckHddMemoryState(long cameraId)
        {
            try
            {
                IList<string> driveNames = new List<string>();
                if (_listCameras != null)
                {
                    foreach (var f in _listCameras)
                    {
                        // A camera qualifies when it has an archive path, its recording mode is
                        // NONE or CONTINUE, a schedule is set, or it uses motion detection and is
                        // in the recorded list. A cameraId of -1 selects every qualifying camera,
                        // and any other value selects only that id.
                        if (!string.IsNullOrEmpty(f.ArchivePath) && (f.RecordingMode == RecordingMode.NONE || f.RecordingMode == RecordingMode.CONTINUE || f.IsRecordingScheduleSet || (f.RecordingMode == RecordingMode.MOTION_DETECTION && MediaUtils.IsRecordedCamera(f.Id))) && (cameraId == f.Id || cameraId == -1))
                        {
                            // For example, an archive path of D:\Archive has root D:\, which
                            // becomes "D". Drive C is added for every qualifying camera, so it is
                            // always checked whenever at least one camera qualifies.
                            var pathRoot = Path.GetPathRoot(f.ArchivePath);
                            driveNames.Add(pathRoot.Replace(":\\", String.Empty));
                            driveNames.Add("C");
                        }
                    }
                }
                // Removes duplicates so each drive is queried and reported once per call, and
                // sorts so the messages appear in drive-letter order.
                var drives = driveNames.Distinct().OrderBy(v => v.ToString()).ToList();
                Task.Run(() =>
                {
                    try
                    {
                        foreach (var d in drives)
                        {
                            var percFreeSpace = MediaUtils.PercentageFreeSpace(d);
                            // Non-positive results are skipped and no message is shown for that
                            // drive.
                            if (percFreeSpace <= 0)
                            {
                                continue;
                            }

                            // Captures this iteration's drive in a local for the dispatched
                            // lambda.
                            var driveName = d;

                            // Free-space queries run on the thread pool, but the dialogs must be
                            // raised on the UI thread. When there is no current Application, no
                            // message is queued.
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // Below the error threshold an error is shown on every check.
                                    // Between the error and warning thresholds, a warning is shown
                                    // only once per drive, tracked in _listOfDrivesWarningShown,
                                    // which this code never clears.
                                    if (percFreeSpace <= Const.HDD_PERCENT_FREE_VOLUME_ERROR)
                                    {
                                        ShowError(string.Format(Properties.Resources.MainWindow_LowDiskSpace_Warning, driveName, percFreeSpace));
                                    }
                                    else if (percFreeSpace <= Const.HDD_PERCENT_FREE_VOLUME_WARNING)
                                    {
                                        if (!_listOfDrivesWarningShown.Contains(driveName))
                                        {
                                            _listOfDrivesWarningShown.Add(driveName);
                                            ShowWarning(string.Format(Properties.Resources.MainWindow_LowDiskSpace_Warning, driveName, percFreeSpace));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Monitoring.Logger.Error(ex);
                                }
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private string GetCloudToken(bool needGenerateNewToken = false)
        {
            string token = null;

            try
            {
                // A new token is created when one is forced or none is stored. Otherwise the
                // stored copy is read back with the same CurrentUser scope it was saved under.
                if (needGenerateNewToken || string.IsNullOrEmpty(Properties.Settings.Default.CloudToken))
                {
                    TokenFactory factory = new TokenFactory();

                    // The ClientId claim carries the app instance id, which is also passed to the
                    // factory.
                    var extraClaims = new Dictionary<string, string>()
                    {
                        { "ClientId", App.InstanceId.ToString() }
                    };

                    // The token is assigned before it is stored, so a failure while saving still
                    // returns the new token. A failure in creation or in reading the stored copy
                    // returns null.
                    token = factory.Create(App.InstanceId, extraClaims);
                    Properties.Settings.Default.CloudToken = MediaUtils.Obfuscate(token, DataProtectionScope.CurrentUser);
                    Properties.Settings.Default.Save();
                }
                else
                {
                    token = MediaUtils.Decrypt(Properties.Settings.Default.CloudToken, DataProtectionScope.CurrentUser);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return token;
        }

        private static string LicenseCode
        {
            get
            {
                string licenseCode = null;

                try
                {
                    // The user-scope stored code is read first. If reading fails, the error is
                    // logged and licenseCode stays null, so the exe config fallback below still
                    // runs.
                    licenseCode = MediaUtils.Decrypt(Properties.Settings.Default.LicenseCode, DataProtectionScope.CurrentUser);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                try
                {

                    var exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var settings = exeConfig.AppSettings.Settings;

                    KeyValueConfigurationElement element = settings["LicenseKey"];

                    // With no user-scope code, the LicenseKey from the exe config is read back
                    // under LocalMachine scope. If that key is absent too, the result stays null.
                    if (string.IsNullOrEmpty(licenseCode))
                    {
                        if (element != null)
                        {
                            licenseCode = MediaUtils.Decrypt(element.Value, DataProtectionScope.LocalMachine);
                        }
                    }
                    else if (element == null)
                    {
                        // If the user has a code but the exe config has no key, the code is copied
                        // into the config so it is machine-wide. This copy happens only when
                        // running as administrator, since that is when the write runs.
                        if (MediaUtils.IsRunningAsAdministrator())
                        {
                            settings.Add("LicenseKey", MediaUtils.Obfuscate(licenseCode, DataProtectionScope.LocalMachine));
                            exeConfig.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(exeConfig.AppSettings.SectionInformation.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return licenseCode;
            }
            set
            {
                try
                {
                    // Writes the user-scope copy first. Its failure is logged and does not stop
                    // the exe config write below.
                    Properties.Settings.Default.LicenseCode = MediaUtils.Obfuscate(value, DataProtectionScope.CurrentUser);
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                try
                {
                    var exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    var settings = exeConfig.AppSettings.Settings;

                    KeyValueConfigurationElement element = settings["LicenseKey"];

                    // Adds LicenseKey if it is absent or overwrites it if present, saving only
                    // modified sections in either case.
                    if (element == null)
                    {
                        settings.Add("LicenseKey", MediaUtils.Obfuscate(value, DataProtectionScope.LocalMachine));
                        exeConfig.Save(ConfigurationSaveMode.Modified);
                    }
                    else
                    {
                        settings["LicenseKey"].Value = MediaUtils.Obfuscate(value, DataProtectionScope.LocalMachine);
                        exeConfig.Save(ConfigurationSaveMode.Modified);
                    }
                    // Refreshing the section makes later ConfigurationManager reads in this
                    // process see the new value.
                    ConfigurationManager.RefreshSection(exeConfig.AppSettings.SectionInformation.Name);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        public bool IsFreeVersion
        {
            get
            {
                // Compares the current license edition with Free.
                return LicenseEdition == LicenseEdition.Free;
            }
        }
        public bool IsRemoteAccessAllowed
        {
            get
            {
                // A null setting counts as not allowed.
                return ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault();
            }
        }
        private void RemoteAccessControl_RemoteAccessAllowedChanged(object sender, EventArgs e)
        {
            // Ignores changes made while the settings flyout is closed, so only edits made in the
            // flyout connect or disconnect.
            if (!_flyoutSettings.IsOpen) return;

            if (_remoteAccessControl.IsRemoteAccessAllowed)
            {
                TryConnectCloudIfNeeded(true);
            }
            else
            {
                // Disconnecting runs on a background task and is not awaited, so the handler
                // returns at once.
                Task.Run(() => DisconnectBotCloud());
            }
        }

        public bool IsClosing
        {
            // Exposes the _isClosing flag read-only, the same flag OpenAppFromNotify checks.
            get { return _isClosing; }
        }
    }
}
