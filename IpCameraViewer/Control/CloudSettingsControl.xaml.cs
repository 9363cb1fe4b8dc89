/*
 * Edits one camera's cloud streaming settings. Setting CameraId loads its CameraProperties, fills
 * the form and selects the matching combo item. That selection's SelectionChanged handler sets
 * _cloudType and switches the visible panel. Most reads and writes go through ServiceKey,
 * ServiceStreamUrl and ServiceHomePage, which route to the text box for the current _cloudType or
 * fall back to constants, so _cloudType must be set before they are used. Edits raise
 * _isDataChanged only once _isDataLoaded is true. Save validates with CheckDataValid, then copies
 * the values to the matching camera in the main window's list and to CameraProperties; Cancel
 * reloads them.
 */
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using Monitoring;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for CloudSettingsControl.xaml
    /// </summary>
    public partial class CloudSettingsControl : System.Windows.Controls.UserControl
    {
        public CloudSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Settings object for the current camera, fetched in the CameraId setter. It is null until
        /// then; Save returns false and LoadData does nothing while it is null.
        /// </summary>
        private CameraProperties _cameraProperties = null;
        private long _cameraId = 0;

        public long CameraId
        {
            get { return _cameraId; }
            set
            {
                _cameraId = value;
                // Zero is rejected with an exception. Any other id fetches the properties and
                // loads them into the form; if none are found, an error is shown and the form
                // keeps its previous contents.
                if (_cameraId == 0) throw new Exception(IpCameraViewer.Properties.Resources.Archive_CameraId_Error);
                _cameraProperties = CameraProperties.GetInstance(_cameraId, true);
                if (_cameraProperties == null)
                    ParentWindow.ShowError(IpCameraViewer.Properties.Resources.Archive_CameraProperties_Error);
                else
                    LoadData();

            }
        }

        /// <summary>
        /// Current service choice, which decides the text boxes, alert icon and validation rules
        /// the service properties use. LoadData seeds it from the stored properties and
        /// UpdateCloudPropertiesPanel replaces it on each selection.
        /// </summary>
        private Const.CloudType _cloudType = Const.CloudType.NONE;

        /// <summary>
        /// _isDataLoaded stays false while LoadData fills the controls, so the change handlers
        /// raised by those writes do not mark the form dirty; _isDataChanged is what Save and
        /// IsDataChanged check.
        /// </summary>
        private bool _isDataChanged = false;
        private bool _isDataLoaded = false;

        private void LoadData()
        {
            if (_cameraProperties == null) return;
            _isDataLoaded = false;
            try
            {
                CheckStreamAvailable();
                // _cloudType must be set before the service properties below, because they pick
                // their text box from it; for example, with SECOCAM the stream URL goes to the
                // custom-cloud box and the key write is dropped.
                _cloudType = _cameraProperties.CloudType;
                ServiceHomePage = _cameraProperties.CloudPageUrl;
                ServiceStreamUrl = _cameraProperties.CloudUrl;
                ServiceKey = _cameraProperties.CloudKey;
                _name.Text = _cameraProperties.Name;
                _panelKeyUsedWarning_YouTube.Visibility = Visibility.Collapsed;
                _panelKeyUsedWarning_Facebook.Visibility = Visibility.Collapsed;
                _labelKeyUsedWarning_YouTube.Text = string.Empty;
                _labelKeyUsedWarning_Facebook.Text = string.Empty;
                // When SetDefaultCloud changes the selection, SelectionChanged fires while
                // _isDataLoaded is still false, so the panel and fields are rewritten from the
                // stored properties without counting as an edit.
                CheckDataValid();
                SetDefaultCloud();
                _isDataChanged = false;
                _isDataLoaded = true;
            }
            catch (Exception ex)
            {
                // On failure _isDataLoaded stays false, so later edits are not marked as changes
                // until a reload succeeds.
                ParentWindow.ShowError(ex.Message, true);
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Without an internet connection, the whole form is disabled and faded to 10% opacity
        /// under a warning. With one, it is re-enabled, so each LoadData call re-checks the
        /// connection.
        /// </summary>
        private void CheckStreamAvailable()
        {
            bool isOk = true;
            string errorMessage = null;

            if (MediaUtils.IsConnectedToInternet())
            {
                isOk = true;
            }
            else
            {
                errorMessage = IpCameraViewer.Properties.Resources.CloudSettingsControl_NoInternetWarning;
                isOk = false;
            }

            if (isOk)
            {
                _panelInternetWarning.Visibility = Visibility.Collapsed;
                _panelMainForm.IsEnabled = true;
                _panelMainForm.Opacity = 1.0;
            }
            else
            {
                _panelInternetWarning.Visibility = Visibility.Visible;
                _panelMainForm.IsEnabled = false;
                _panelMainForm.Opacity = 0.1;
                _labelWarning.Text = errorMessage;
            }
        }

        /// <summary>
        /// Item tags are matched to the CloudType as UpdateCloudPropertiesPanel maps them, e.g. tag
        /// "customcloud" to SECOCAM. With no match, None at index 0 stays selected. Every item
        /// needs a Tag, since a null Tag throws here.
        /// </summary>
        private void SetDefaultCloud()
        {
            _comboCloud.SelectedIndex = 0;//none
            // NONE and any type not listed map to the "none" tag.
            string cloudTag = _cameraProperties.CloudType == Const.CloudType.OLYMPUS ? "youtube"
                : _cameraProperties.CloudType == Const.CloudType.GARMIN ? "facebook"
                : _cameraProperties.CloudType == Const.CloudType.SECOCAM ? "customcloud" : "none";

            foreach (var item in _comboCloud.Items)
            {
                var tabItem = item as System.Windows.Controls.ComboBoxItem;
                if (tabItem != null)
                {
                    if (tabItem.Tag.ToString() == cloudTag)
                    {
                        tabItem.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void _buttonYouTubeKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address with its registered handler
                // instead of starting it as a program; failures are shown and logged.
                Process.Start(new ProcessStartInfo(Const.YOUTUBE_DASHBOARD_PAGE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Shows a modal error with a help option, bracketed by DialogOpened and DialogClosed;
        /// choosing the affirmative button opens a help page in the browser.
        /// </summary>
        private async void ShowAccessDeniedError(string errorMessage)
        {
            ParentWindow.DialogOpened();
            var result = ParentWindow.ShowDialogSync("Error", "The user is not enabled for live streaming. [403]", "View Help", "Close");
            ParentWindow.DialogClosed();
            if (result == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://support.google.com/youtube/answer/2474026") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ParentWindow.ShowError(ex);
                    Logger.Error(ex);
                }
            }
        }

        private void _buttonFacebookKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Const.FACEBOOK_LIVE_EVENTS_PAGE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// After loading, any edit marks the form dirty and hides the key-in-use warnings.
        /// Validation runs on every change, and only a valid key is checked against other cameras.
        /// CheckDataValid writes the trimmed key back, which raises this handler once more when
        /// trimming changed the text.
        /// </summary>
        private void _serviceKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isDataLoaded)
            {
                _isDataChanged = true;
                _panelKeyUsedWarning_YouTube.Visibility = Visibility.Collapsed;
                _panelKeyUsedWarning_Facebook.Visibility = Visibility.Collapsed;
                _panelKeyUsedWarning_CustomCloud.Visibility = Visibility.Collapsed;
            }
            if (CheckDataValid())
            {
                ShowWarningIfKeyIsUsed();
            }
        }

        /// <summary>
        /// Scans the main window's cameras, skipping this one, for another camera with a cloud type
        /// set and the same trimmed key. The first match is named in the Facebook warning for
        /// GARMIN and in the YouTube warning for any other type.
        /// </summary>
        private void ShowWarningIfKeyIsUsed()
        {
            foreach (var cam in ParentWindow.Cameras)
            {
                if (cam.Id == _cameraId) continue;
                if (cam.CloudType != Const.CloudType.NONE && cam.CloudKey == ServiceKey.Trim())
                {
                    if (_cloudType == Const.CloudType.GARMIN)
                    {
                        _labelKeyUsedWarning_Facebook.Text = string.Format(IpCameraViewer.Properties.Resources.CloudSettingsControl_TheKeyIsAlreadyUsedByLabel, cam.Name);
                        _panelKeyUsedWarning_Facebook.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _labelKeyUsedWarning_YouTube.Text = string.Format(IpCameraViewer.Properties.Resources.CloudSettingsControl_TheKeyIsAlreadyUsedByLabel, cam.Name);
                        _panelKeyUsedWarning_YouTube.Visibility = Visibility.Visible;
                    }
                    break;
                }
            }
        }

        private void _comboCloud_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Handles both user choices and the selection made by SetDefaultCloud; only user choices
        /// count as a change, because _isDataLoaded is false during loading.
        /// </summary>
        private void _comboCloud_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isDataLoaded)
            {
                _isDataChanged = true;
            }

            UpdateCloudPropertiesPanel();
            CheckDataValid();
        }

        private void UpdateCloudPropertiesPanel()
        {
            if (_comboCloud.SelectedItem != null)
            {
                // An item without a string Tag yields null here and takes the default branch.
                var tag = (((ComboBoxItem)_comboCloud.SelectedItem).Tag) as string;
                switch (tag)
                {
                    // Each branch sets _cloudType before writing the service properties, so the
                    // writes land in that service's boxes. Writes to a property whose box is null
                    // for the type are dropped.
                    case "youtube":
                        _panelYoutube.Visibility = Visibility.Visible;
                        _panelCustomCloud.Visibility = Visibility.Collapsed;
                        _panelFacebook.Visibility = Visibility.Collapsed;
                        _cloudType = Const.CloudType.OLYMPUS;
                        ServiceKey = string.Empty;
                        ServiceHomePage = Const.YOUTUBE_DASHBOARD_PAGE;
                        ServiceStreamUrl = Const.YOUTUBE_STREAM_URL;
                        break;
                    case "facebook":
                        _panelYoutube.Visibility = Visibility.Collapsed;
                        _panelFacebook.Visibility = Visibility.Visible;
                        _panelCustomCloud.Visibility = Visibility.Collapsed;
                        _cloudType = Const.CloudType.GARMIN;
                        ServiceKey = string.Empty;
                        ServiceHomePage = Const.FACEBOOK_DASHBOARD_PAGE;
                        ServiceStreamUrl = Const.FACEBOOK_STREAM_URL;
                        break;
                    case "customcloud":
                        _panelYoutube.Visibility = Visibility.Collapsed;
                        _panelFacebook.Visibility = Visibility.Collapsed;
                        _panelCustomCloud.Visibility = Visibility.Visible;
                        _cloudType = Const.CloudType.SECOCAM;
                        ServiceKey = string.Empty;
                        ServiceHomePage = string.Empty;
                        ServiceStreamUrl = string.Empty;
                        break;
                    case "none":
                    default:
                        _panelYoutube.Visibility = Visibility.Collapsed;
                        _panelCustomCloud.Visibility = Visibility.Collapsed;
                        _panelFacebook.Visibility = Visibility.Collapsed;
                        _cloudType = Const.CloudType.NONE;
                        ServiceKey = string.Empty;
                        ServiceHomePage = string.Empty;
                        ServiceStreamUrl = string.Empty;
                        break;
                }

                // Switching back to the stored type restores the saved values instead of the
                // cleared ones. For example, with OLYMPUS stored with key k, choosing facebook and
                // then youtube shows k in the key box again.
                if (_cameraProperties != null && _cloudType == _cameraProperties.CloudType)
                {
                    ServiceKey = _cameraProperties.CloudKey;
                    ServiceHomePage = _cameraProperties.CloudPageUrl;
                    ServiceStreamUrl = _cameraProperties.CloudUrl;
                }
            }
        }

        /// <summary>
        /// Returns false when nothing is loaded, nothing changed, the input is invalid or saving
        /// throws; invalid input also shows the warning. The key is saved trimmed, because
        /// CheckDataValid trims it in place.
        /// </summary>
        public bool Save()
        {
            if (_cameraProperties == null) return false;
            if (!IsDataChanged) return false;

            try
            {
                if (!CheckDataValid())
                {
                    return false;
                }

                // Updates the in-memory entry in the main window's list, so ShowWarningIfKeyIsUsed
                // compares against the new key without a reload.
                foreach (var cam in ParentWindow.Cameras)
                {
                    if (cam.Id == _cameraId)
                    {
                        cam.CloudType = _cloudType;
                        cam.CloudKey = ServiceKey;
                        cam.CloudPageUrl = ServiceHomePage;
                        cam.CloudUrl = ServiceStreamUrl;
                    }
                }

                _cameraProperties.CloudKey = ServiceKey;
                _cameraProperties.CloudPageUrl = ServiceHomePage;
                _cameraProperties.CloudType = _cloudType;
                _cameraProperties.CloudUrl = ServiceStreamUrl;
                _cameraProperties.Save();

                // Cleared only after CameraProperties.Save returns, so a save that throws leaves
                // IsDataChanged true.
                _isDataChanged = false;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Logger.Error(ex);
                return false;
            }
            return true;
        }

        public void Cancel()
        {
            // Discards edits by reloading from _cameraProperties, which holds the last saved
            // values because edits never write to it; this does nothing before CameraId is set.
            LoadData();
        }

        public bool IsDataChanged
        {
            get
            {
                return _isDataChanged;
            }
        }

        private MainWindow ParentWindow
        {
            get
            {
                // Casts the application's main window, so it throws InvalidCastException if that
                // window is not a MainWindow.
                return (MainWindow)System.Windows.Application.Current.MainWindow;
            }
        }

        /// <summary>
        /// Key rules apply to OLYMPUS and GARMIN, URL rules to SECOCAM, and none to NONE.
        /// isValidKey starts true and becomes false only on a failed format check, which separates
        /// an empty value from a malformed one. For example, key "abc" failing IsKeyValid shows the
        /// incorrect-key text. Focus moves to the offending box.
        /// </summary>
        private bool CheckDataValid()
        {
            var isOk = true;

            if (ServiceKey != null)
            {
                ServiceKey = ServiceKey.Trim();
            }
            var isValidKey = true;
            if ((_cloudType == Const.CloudType.OLYMPUS || _cloudType == Const.CloudType.GARMIN) && (string.IsNullOrEmpty(ServiceKey) || !(isValidKey = IsKeyValid(ServiceKey))))
            {
                _panelTabWarning.Visibility = Visibility.Visible;
                _labelTabWarning.Text = isValidKey ? IpCameraViewer.Properties.Resources.CameraSettingsControl_EmptyKeyWarning : IpCameraViewer.Properties.Resources.CameraSettingsControl_IncorrectKeyWarning;
                AlertIcon.Visibility = Visibility.Visible;
                ServiceKeyTextBox.Focus();
                isOk = false;
            }
            else if ((_cloudType == Const.CloudType.SECOCAM) && (string.IsNullOrEmpty(ServiceStreamUrl) || !(isValidKey = MediaUtils.IsValidUrlAddress(ServiceStreamUrl))))
            {
                _panelTabWarning.Visibility = Visibility.Visible;
                _labelTabWarning.Text = isValidKey ? IpCameraViewer.Properties.Resources.CameraSettingsControl_ConnectionStringNotSpecified : IpCameraViewer.Properties.Resources.CameraSettingsControl_ConnectionStringInvalid;
                AlertIcon.Visibility = Visibility.Visible;
                ServiceStreamUrlTextBox.Focus();
                isOk = false;
            }
            else
            {
                // AlertIcon is null for NONE, which reaches this branch, so it must be checked
                // here. The invalid branches only run for types that have an icon.
                if (AlertIcon != null)
                {
                    AlertIcon.Visibility = Visibility.Collapsed;
                }
            }

            if (isOk)
            {
                HideKeyValidationWarning();
            }

            return isOk;
        }

        private void HideKeyValidationWarning()
        {
            // Hidden rather than Collapsed keeps the panel's layout space, so the form does not
            // shift when the warning appears and disappears.
            _panelTabWarning.Visibility = Visibility.Hidden;
            _labelTabWarning.Text = string.Empty;
        }

        /// <summary>
        /// Reads the key box for the current type (_serviceKeyFB for GARMIN, _serviceKeyYT for
        /// OLYMPUS) and yields "" when there is none, as for SECOCAM and NONE; writes with no box
        /// are ignored.
        /// </summary>
        private string ServiceKey
        {
            get
            {
                if (ServiceKeyTextBox != null)
                {
                    return ServiceKeyTextBox.Text;
                }
                else
                    return string.Empty;
            }
            set
            {
                if (ServiceKeyTextBox != null)
                {
                    ServiceKeyTextBox.Text = value;
                }
            }
        }

        private TextBox ServiceKeyTextBox
        {
            get
            {
                if (_cloudType == Const.CloudType.GARMIN)
                {
                    return _serviceKeyFB;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return _serviceKeyYT;
                }
                else if (_cloudType == Const.CloudType.SECOCAM)
                {
                    return null;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Only SECOCAM has an editable URL box. OLYMPUS and GARMIN return fixed stream-URL
        /// constants, so Save stores those even though the setter drops writes for them.
        /// </summary>
        private string ServiceStreamUrl
        {
            get
            {
                if (ServiceStreamUrlTextBox != null)
                {
                    return ServiceStreamUrlTextBox.Text;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return Const.YOUTUBE_STREAM_URL;
                }
                else if (_cloudType == Const.CloudType.GARMIN)
                {
                    return Const.FACEBOOK_STREAM_URL;
                }
                else
                    return string.Empty;
            }
            set
            {
                if (ServiceStreamUrlTextBox != null)
                {
                    ServiceStreamUrlTextBox.Text = value;
                }
            }
        }

        private TextBox ServiceStreamUrlTextBox
        {
            get
            {
                if (_cloudType == Const.CloudType.GARMIN)
                {
                    return null;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return null;
                }
                else if (_cloudType == Const.CloudType.SECOCAM)
                {
                    return _serviceUrlCustomCloud;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// ServiceHomePageTextBox returns null for every type, so this returns the dashboard
        /// constant for OLYMPUS and GARMIN and "" otherwise, and the setter never writes anything.
        /// </summary>
        private string ServiceHomePage
        {
            get
            {
                if (ServiceHomePageTextBox != null)
                {
                    return ServiceHomePageTextBox.Text;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return Const.YOUTUBE_DASHBOARD_PAGE;
                }
                else if (_cloudType == Const.CloudType.GARMIN)
                {
                    return Const.FACEBOOK_DASHBOARD_PAGE;
                }
                else
                    return string.Empty;
            }
            set
            {
                if (ServiceHomePageTextBox != null)
                {
                    ServiceHomePageTextBox.Text = value;
                }
            }
        }

        private TextBox ServiceHomePageTextBox
        {
            get
            {
                if (_cloudType == Const.CloudType.GARMIN)
                {
                    return null;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return null;
                }
                else if (_cloudType == Const.CloudType.SECOCAM)
                {
                    return null;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Alert rectangle beside the field validated for the current type; it is null for NONE, so
        /// callers must check it.
        /// </summary>
        private Rectangle AlertIcon
        {
            get
            {
                if (_cloudType == Const.CloudType.GARMIN)
                {
                    return _serviceKeyAlertIcon_FB;
                }
                else if (_cloudType == Const.CloudType.OLYMPUS)
                {
                    return _serviceKeyAlertIcon_YT;
                }
                else if (_cloudType == Const.CloudType.SECOCAM)
                {
                    return _serviceKeyAlertIcon_CC;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Checks ServiceKey rather than the key argument; the one caller passes ServiceKey, so
        /// both hold the same text. Types without a key format count as valid.
        /// </summary>
        private bool IsKeyValid(string key)
        {
            if (_cloudType == Const.CloudType.OLYMPUS)
            {
                return MediaUtils.IsYoutubeKeyValid(ServiceKey);
            }
            else if (_cloudType == Const.CloudType.GARMIN)
            {
                return MediaUtils.IsFacebookKeyValid(ServiceKey);
            }
            else
                return true;
        }
    }
}
