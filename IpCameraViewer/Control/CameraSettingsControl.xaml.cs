/*
 * Edits one camera's stored settings through WPF controls and tracks whether anything was changed.
 * Setting CameraId fetches the camera's properties object and runs LoadData, which fills the
 * controls while change tracking is off; after that, edits, toggles and combo changes set a dirty
 * flag and re-run validation. Save validates the input, copies the control values onto the
 * properties object, persists it and records whether stream-related settings differ from before;
 * Cancel re-fetches and reloads. Rotation angle and viewing quality are written to the properties
 * object as soon as they change, not in Save. Derived values such as reflect factors, gauge colour
 * and icon are exposed for binding and refreshed through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using IPCameraViewer.Tools;
using MediaStreamProcessor;
using Monitoring;
using System.Diagnostics;
using System.Windows.Shapes;

namespace IpCameraViewer.Control
{
    public partial class CameraSettingsControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by user edits only while _isDataLoaded is true; it is what makes Save do any work,
        /// and LoadData and a successful Save clear it.
        /// </summary>
        private bool _isDataChanged = false;
        /// <summary>
        /// False while LoadData writes the controls, so the change events that this triggers do not
        /// count as user edits; it stays false if LoadData fails.
        /// </summary>
        private bool _isDataLoaded = false;
        /// <summary>
        /// Computed only by Save, by comparing values before and after applying the edits, and
        /// cleared by LoadData.
        /// </summary>
        private bool _isStreamSettingsChanged = false;

        /// <summary>
        /// Null until CameraId finds a camera; most members check for null and then do nothing or
        /// return defaults.
        /// </summary>
        private IpCameraViewer.Tools.CameraProperties _cameraProperties;
        private long _cameraId;
                
        public CameraSettingsControl()
        {
            this.InitializeComponent();
        }

        #region [INotifyPropertyChanged]
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        /// <summary>
        /// Assigning a camera id is what loads the control, so it must be set before Save, Cancel
        /// or the buttons do anything.
        /// </summary>
        public long CameraId
        {
            get => _cameraId;
            set
            {
                _cameraId = value;
                // The field is assigned before this check, so an id of 0 is stored even though the
                // setter throws.
                if (_cameraId == 0)
                    throw new Exception(IpCameraViewer.Properties.Resources.Archive_CameraId_Error);
                _cameraProperties = IpCameraViewer.Tools.CameraProperties.GetInstance(_cameraId, true);
                // When no properties are found, the error is shown and the controls keep their
                // previous contents.
                if (_cameraProperties == null)
                    ParentWindow.ShowError(IpCameraViewer.Properties.Resources.Archive_CameraProperties_Error);
                else
                {
                    LoadData();
                    // The visibility and quality bindings depend on the camera's StreamMode, so
                    // they are raised again once a new camera is loaded.
                    NotifyPropertyChanged(nameof(IsViewingQualityEnabled));
                    NotifyPropertyChanged(nameof(ViewingQualityOpacity));
                    NotifyPropertyChanged(nameof(SoundSourceVisibility));
                    NotifyPropertyChanged(nameof(LoginPasswordVisibility));
                    NotifyPropertyChanged(nameof(ProtocolVisibility));
                }
            }
        }

        /// <summary>
        /// Copies the properties object into the controls and resets all three flags, making the
        /// loaded state the baseline for change detection.
        /// </summary>
        private void LoadData()
        {
            if (_cameraProperties == null) return;

            _isDataLoaded = false;

            try
            {
                _name.Text = _cameraProperties.Name;
                // When a login or password is stored, ClearPath is shown rather than Path, and the
                // credentials appear in their own fields.
                _path.Text = string.IsNullOrEmpty(_cameraProperties.AuthPassword) && string.IsNullOrEmpty(_cameraProperties.AuthLogin) ? _cameraProperties.Path : _cameraProperties.ClearPath;
                _login.Text = _cameraProperties.AuthLogin;
                _password.Password = _cameraProperties.AuthPassword;
                _textBoxID.Text = _cameraProperties.Id.ToString();

                _webUi.Text = _cameraProperties.WebUi ?? string.Empty;
                UpdateWebUiButtonState();

                _toggleSwitchConnect.IsChecked = _cameraProperties.IsEnabled;
                _toggleSwitchFisheye.IsChecked = _cameraProperties.IsFisheye;
                _toggleSwitchReflect.IsChecked = _cameraProperties.IsReflect;
                CameraRotateAngle = _cameraProperties.RotateAngle; 
                ViewingQualityLevel = _cameraProperties.ViewingQualityLevel;
                
                // Run during loading so that a stored invalid address or name shows its warning
                // straight away; it may also rewrite the path text, which does not mark the data
                // as changed here.
                CheckDataValid();

                // The thumbnail file name comes from a format mask filled with the camera id; when
                // no file exists, the image is hidden instead of showing an old one.
                FileInfo tfinfo = new FileInfo(string.Format(Const.ThumbNailFileMask, _cameraId));
                if (tfinfo.Exists)
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit so the file is not kept open
                    // afterwards, and IgnoreImageCache makes a rewritten thumbnail at the same
                    // path load again instead of coming from WPF's image cache.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(tfinfo.FullName);
                    bmp.EndInit();
                    _imageThumb.Source = bmp;
                    _imageThumb.Visibility = Visibility.Visible;
                }
                else
                {
                    _imageThumb.Visibility = Visibility.Collapsed;
                }

                if (SoundSourceVisibility == Visibility.Visible)
                {
                    // The sound source list is filled only for webcam cameras, because the combo
                    // is visible only for them.
                    _comboSoundSources.Items.Clear();
                    try
                    {
                        // An empty first entry leaves room for "no sound source", so the device
                        // entries start at index 1, which is why n starts at 1.
                        _comboSoundSources.Items.Add("");
                        var devs = MediaUtils.GetSoundCaptureDevices();
                        int n = 1;
                        foreach (var dev in devs)
                        {
                            _comboSoundSources.Items.Add(dev.Description);
                            // If several devices share the stored description, the last one is
                            // selected; if none match, no entry is selected.
                            if (_cameraProperties.SoundSource == dev.Description)
                            {
                                _comboSoundSources.SelectedIndex = n;
                            }
                            n++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while listing devices is logged only, and loading goes on
                        // without sound sources.
                        Logger.Error(ex);                        
                    }
                }

                // Filled after the other controls, while _isDataLoaded is still false, so the
                // selection that filling sets does not count as an edit.
                FillComboProtocol();

                _isDataChanged = false;
                _isStreamSettingsChanged = false;
                _isDataLoaded = true;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex.Message, true);
                Logger.Error(ex);
            }            
        }
        
        /// <summary>
        /// Returns true when there is nothing to save or the save succeeded, and false when there
        /// is no camera, the input is invalid or persisting threw.
        /// </summary>
        public bool Save()
        {
            if (_cameraProperties == null)
                return false;
            if (!IsDataChanged)
                return true;
            if (!CheckDataValid())
            {                
                return false;
            }

            try
            {
                // The host of the stored path is taken before Path is overwritten, so it can be
                // compared with the host of the edited path.
                string oldTarget = WebUiLocator.TryGetHost(_cameraProperties.Path);
                string newWebUi = (_webUi.Text ?? string.Empty).Trim();
                string oldWebUi = _cameraProperties.WebUi ?? string.Empty;

                // Snapshot of the stream-related values before the edits are applied, used below
                // to set _isStreamSettingsChanged.
                string name = _cameraProperties.Name ?? string.Empty;
                string path = _cameraProperties.Path ?? string.Empty;
                string login = _cameraProperties.AuthLogin ?? string.Empty;
                string pass = _cameraProperties.AuthPassword ?? string.Empty;
                bool enabled = _cameraProperties.IsEnabled;
                bool fisheye = _cameraProperties.IsFisheye;
                bool reflect = _cameraProperties.IsReflect;
                string sound = _cameraProperties.SoundSource ?? string.Empty;
                Const.TransportProtocol transport = _cameraProperties.TransportProtocol;

                _cameraProperties.Name = this._name.Text;
                _cameraProperties.Path = this._path.Text;
                // For webcam cameras the credential fields are hidden and the stored login and
                // password are left unchanged.
                if (LoginPasswordVisibility == Visibility.Visible)
                {
                    _cameraProperties.AuthLogin = this._login.Text;
                    _cameraProperties.AuthPassword = this._password.Password;
                }

                // IsEnabled treats an indeterminate (null) toggle as enabled, while fisheye and
                // reflect count as on only when explicitly checked.
                _cameraProperties.IsEnabled = _toggleSwitchConnect.IsChecked != false;
                _cameraProperties.IsFisheye = _toggleSwitchFisheye.IsChecked == true;
                _cameraProperties.IsReflect = _toggleSwitchReflect.IsChecked == true;

                string newTarget = WebUiLocator.TryGetHost(_path.Text);
                bool targetChanged = !string.Equals(oldTarget, newTarget, StringComparison.OrdinalIgnoreCase);
                bool webUiChanged = !string.Equals(newWebUi, oldWebUi, StringComparison.OrdinalIgnoreCase);

                // For example, if the path moves to another host and the web UI field still holds
                // the old value, the field is cleared along with its probe date; a value typed by
                // the user is kept and stamped with the current time, and a field cleared by the
                // user also clears the date.
                if (targetChanged && !webUiChanged)
                {
                    // Target changed but the field was not edited: reset it.
                    newWebUi = string.Empty;
                    _cameraProperties.WebUiProbeDate = null;
                }
                else if (webUiChanged)
                {
                    if (string.IsNullOrEmpty(newWebUi))
                        _cameraProperties.WebUiProbeDate = null;
                    else
                        _cameraProperties.WebUiProbeDate = DateTime.Now;
                }

                _cameraProperties.WebUi = newWebUi;

                if (SoundSourceVisibility == Visibility.Visible)
                {
                    // The combo's text is stored rather than its index, and the empty first entry
                    // stores an empty string.
                    _cameraProperties.SoundSource = this._comboSoundSources.Text;
                }
                // With nothing selected (an AUTO camera, which the combo doesn't offer), the stored
                // protocol stays.
                if (ProtocolVisibility == Visibility.Visible && comboProtocol.SelectedItem != null)
                {
                    // Each protocol item carries its enum value in Tag, which FillComboProtocol
                    // sets up.
                    Const.TransportProtocol t = (Const.TransportProtocol)((ComboBoxItem)comboProtocol.SelectedItem).Tag;
                    if (t != transport)
                    {
                        // Clear metadata, because there we store the format selected based on protocol.
                        _cameraProperties.MetaData = null;
                    }
                    _cameraProperties.TransportProtocol = t;
                }
                // Rotation angle, viewing quality and web UI are not part of this comparison, so
                // changing only those leaves IsStreamSettingsChanged false.
                this._isStreamSettingsChanged = !string.Equals(name, _cameraProperties.Name ?? string.Empty, StringComparison.Ordinal) ||
                                                  !string.Equals(path, _cameraProperties.Path ?? string.Empty, StringComparison.Ordinal) ||
                                                  !string.Equals(login, _cameraProperties.AuthLogin ?? string.Empty, StringComparison.Ordinal) ||
                                                  !string.Equals(pass, _cameraProperties.AuthPassword ?? string.Empty, StringComparison.Ordinal) ||
                                                  enabled != _cameraProperties.IsEnabled ||
                                                  fisheye != _cameraProperties.IsFisheye ||
                                                  reflect != _cameraProperties.IsReflect ||
                                                  !string.Equals(sound, _cameraProperties.SoundSource ?? string.Empty, StringComparison.Ordinal) ||
                                                  transport != _cameraProperties.TransportProtocol;
                // If persisting throws, the properties object already holds the new values while
                // _isDataChanged stays true.
                _cameraProperties.Save();                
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

        /// <summary>
        /// Checks the path, the name and the web UI address in that order. Each failure shows its
        /// field's alert icon, overwrites the shared warning text and takes focus, so the last
        /// failing field wins; the warning panel is hidden only when all pass.
        /// </summary>
        private bool CheckDataValid()
        {
            bool res = true;

            // Replace back slash to normal slash
            this._path.Text = this._path.Text.Replace('\\', '/');

            // An empty path and one that MediaUtils rejects give the same connection-string
            // warning.
            if (String.IsNullOrEmpty(this._path.Text) || !MediaUtils.IsValidCameraAddress(this._path.Text))
            {
                this._panelTabWarning.Visibility = Visibility.Visible;
                this._labelTabWarning.Text = IpCameraViewer.Properties.Resources.CameraSettingsControl_ConnectionStringWarning;
                this._pathAlertIcon.Visibility = Visibility.Visible;
                this._path.Focus();
                res = false;
            }
            else
            {
                this._pathAlertIcon.Visibility = Visibility.Collapsed;
            }

            if (String.IsNullOrEmpty(this._name.Text))
            {
                this._panelTabWarning.Visibility = Visibility.Visible;
                this._labelTabWarning.Text = IpCameraViewer.Properties.Resources.CameraSettingsControl_EmptyFieldWarning;
                this._nameAlertIcon.Visibility = Visibility.Visible;
                this._name.Focus();
                res = false;
            }
            else
            {
                this._nameAlertIcon.Visibility = Visibility.Collapsed;
            }

            string webUi = (_webUi.Text ?? string.Empty).Trim();
            bool webUiValid = true;
            if (!string.IsNullOrEmpty(webUi))
            {
                if (webUi.Any(char.IsWhiteSpace))
                {
                    webUiValid = false;
                }
                else
                {
                    string uriText = webUi;
                    if (!uriText.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !uriText.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        uriText = "http://" + uriText;
                    }

                    webUiValid = Uri.TryCreate(uriText, UriKind.Absolute, out Uri parsed) &&
                                 !string.IsNullOrEmpty(parsed.Host);
                }
            }

            if (!webUiValid)
            {
                this._panelTabWarning.Visibility = Visibility.Visible;
                this._labelTabWarning.Text = IpCameraViewer.Properties.Resources.CameraSettingsControl_WebUiWarning;
                this._webUiAlertIcon.Visibility = Visibility.Visible;
                this._webUi.Focus();
                res = false;
            }
            else
            {
                this._webUiAlertIcon.Visibility = Visibility.Collapsed;
            }

            if (res)
            {
                this._panelTabWarning.Visibility = Visibility.Hidden;
                this._labelTabWarning.Text = string.Empty;
            }

            return res;
        }
                
        /// <summary>
        /// Discards edits by fetching the properties again and reloading the controls, which also
        /// clears the dirty flags.
        /// </summary>
        public void Cancel()
        {
            _cameraProperties = IpCameraViewer.Tools.CameraProperties.GetInstance(_cameraId, false);
            LoadData();
        }

        private void _buttonCreateShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (_cameraProperties == null)
                return;
            try
            {
                // The confirmation is shown only when CreateShortCut returns true; a false result
                // shows nothing.
                bool creteShortcut = MediaUtils.CreateShortCut(_cameraProperties);
                if (creteShortcut)
                {
                    ParentWindow.ShowMessageAsync(IpCameraViewer.Properties.Resources.EditCamera_Shortcut_Title, string.Format(IpCameraViewer.Properties.Resources.EditCamera_Shortcut_Message, _cameraProperties.Name), false);
                }
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Logger.Error(ex);
            }
        }
        
        /// <summary>
        /// A cast of the application's main window, so it throws if that window is not a
        /// MainWindow.
        /// </summary>
        private MainWindow ParentWindow
        {
            get => (MainWindow)Application.Current.MainWindow;
        }

        /// <summary>
        /// Returns 0 when no camera is loaded; the setter writes to the properties object right
        /// away and marks the data changed only after loading has finished.
        /// </summary>
        public float CameraRotateAngle
        {
            get => _cameraProperties?.RotateAngle ?? 0;
            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }
                    _cameraProperties.RotateAngle = value;
                    NotifyPropertyChanged(nameof(CameraRotateAngle));
                    // The reflect factors depend on the angle, so they are raised together with
                    // it.
                    NotifyPropertyChanged("CameraReflectValueX");
                    NotifyPropertyChanged("CameraReflectValueY");
                }               
            }
        }

        /// <summary>
        /// Both factors are 1 when the reflect toggle is off, missing or indeterminate. When it is
        /// on, X flips (-1) at 0 or 180 degrees, where angle/90 is even, and Y flips at 90 or 270,
        /// where angle/90 is odd; for example 90 gives X=1 and Y=-1.
        /// </summary>
        public float CameraReflectValueX => (_toggleSwitchReflect == null || !_toggleSwitchReflect.IsChecked.HasValue) ? 1 : (_toggleSwitchReflect.IsChecked.Value && (CameraRotateAngle / 90) % 2 == 0 ? -1 : 1);
        public float CameraReflectValueY => (_toggleSwitchReflect == null || !_toggleSwitchReflect.IsChecked.HasValue) ? 1 : (_toggleSwitchReflect.IsChecked.Value && ((CameraRotateAngle / 90) % 2) > 0 ? -1 : 1);

        private void _buttonRotate_OnClick(object sender, RoutedEventArgs e)
        {
            // Steps through 0, 90, 180 and 270, wrapping 270 + 90 = 360 back to 0.
            CameraRotateAngle = (CameraRotateAngle + 90) % 360;
        }

        /// <summary>
        /// Ignored during LoadData; after loading, each change marks the data changed, shows or
        /// clears the warnings and refreshes the web UI button.
        /// </summary>
        private void TextBox_OnTextChanged(object sender, EventArgs e)
        {
            if (_isDataLoaded)
            {
                _isDataChanged = true;
                CheckDataValid();
                UpdateWebUiButtonState();
            }
        }

        private void UpdateWebUiButtonState()
        {
            // The button may not exist yet when this runs, in which case nothing is updated.
            if (_btnOpenWebUi == null)
                return;
            // Whitespace-only text counts as empty and disables the button.
            _btnOpenWebUi.IsEnabled = !string.IsNullOrWhiteSpace(_webUi.Text);
        }

        private void BtnOpenWebUi_Click(object sender, RoutedEventArgs e)
        {
            string raw = (_webUi.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(raw))
                return;
            try
            {
                string target = raw;
                if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    target = "http://" + target;
                }

                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns 0 when no camera is loaded; like CameraRotateAngle, the setter writes straight
        /// to the properties object and marks the data changed only after loading.
        /// </summary>
        public int ViewingQualityLevel
        {
            get => _cameraProperties?.ViewingQualityLevel ?? 0;
            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }
                    _cameraProperties.ViewingQualityLevel = value;
                    NotifyPropertyChanged(nameof(ViewingQualityLevel));
                }
            }
        }

        private void _sliderViewingQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to an int, so 2.7 becomes level 2; the gauge colour
            // and icon are raised because they are derived from this level.
            ViewingQualityLevel = (int)_sliderViewingQuality.Value;
            NotifyPropertyChanged(nameof(CpuColor));
            NotifyPropertyChanged(nameof(CpuIcon));
            NotifyPropertyChanged("ImageQualityColor");
            NotifyPropertyChanged("ImageQualityIcon");
        }

        /// <summary>
        /// Toggle clicks only mark the data changed; their values are read from the controls in
        /// Save.
        /// </summary>
        private void _toggleSwitchConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_cameraProperties != null)
            {
                if(_isDataLoaded)
                {
                    _isDataChanged = true;                    
                }
            }            
        }

        private void _toggleSwitchFisheye_Click(object sender, RoutedEventArgs e)
        {
            if (_cameraProperties != null)
            {
                if (_isDataLoaded)
                {
                    _isDataChanged = true;
                }
            }
        }

        private void _toggleSwitchReflect_Click(object sender, RoutedEventArgs e)
        {
            if (_cameraProperties != null)
            {
                if (_isDataLoaded)
                {
                    _isDataChanged = true;
                    // The reflect factors read the toggle directly, so they are refreshed on every
                    // click.
                    NotifyPropertyChanged(nameof(CameraReflectValueX));
                    NotifyPropertyChanged(nameof(CameraReflectValueY));
                }
            }
        }

        private void _comboSoundSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDataLoaded)
            {
                _isDataChanged = true;
            }
        }
        

        /// <summary>
        /// Adds one item for each transport protocol except AUTO and preselects the stored one; a
        /// camera stored as AUTO ends up with nothing selected, which Save treats as keeping the
        /// stored protocol.
        /// </summary>
        private void FillComboProtocol()
        {
            comboProtocol.Items.Clear();
            if (_cameraProperties != null)
            {
                foreach (var en in (Const.TransportProtocol[])Enum.GetValues(typeof(Const.TransportProtocol)))
                {                    
                    if (en == Const.TransportProtocol.AUTO)
                    {                        
                        continue;
                    }
                    ComboBoxItem cb = new ComboBoxItem();
                    cb.IsSelected = _cameraProperties.TransportProtocol == en;
                    cb.Content = new TextBlock() { Text = en.ToString() };
                    cb.Tag = en;
                    comboProtocol.Items.Add(cb);                    
                }               
            }
        }

        /// <summary>
        /// Re-validates after a protocol change, though none of the checks in CheckDataValid read
        /// the protocol.
        /// </summary>
        private void comboProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDataLoaded)
            {                                     
                _isDataChanged = true;
                CheckDataValid();
            }
        }
        /// <summary>
        /// Levels 0 to 3 each have a colour, and any other value, including negative ones, falls
        /// through to the last; a new brush is created on each read.
        /// </summary>
        public SolidColorBrush CpuColor =>
           new SolidColorBrush((Color)ColorConverter.ConvertFromString(
               ViewingQualityLevel switch
               {
                   0 => "#BBA8FD00",
                   1 => "#FEC34D",
                   2 => "#FF6900",
                   3 => "#f74325",
                   _ => "#F82000",
               }));

        /// <summary>
        /// Maps the level to a gauge resource in the same way as CpuColor; FindResource throws if
        /// the resource key cannot be found.
        /// </summary>
        public Visual CpuIcon
        {
            get
            {
                string iconName = null;
                switch (ViewingQualityLevel)
                {                    
                    case 0:
                        iconName = "appbar_gauge_0";
                        break;
                    case 1:
                        iconName = "appbar_gauge_25";
                        break;
                    case 2:
                        iconName = "appbar_gauge_50";
                        break;
                    case 3:
                        iconName = "appbar_gauge_75";
                        break;
                    default:
                        iconName = "appbar_gauge_100";
                        break;
                }
                Visual icon = (Visual)FindResource(iconName);
                return icon;
            }
        }

        /// <summary>
        /// The highest level is the number of rows in the quality parameter table minus one, so a
        /// table with 5 rows allows levels 0 to 4.
        /// </summary>
        public int ViewingQualityMaxLevel => MediaStreamProcessor.Constants.VIEWING_QUALITY_PARAMS.GetLength(0) - 1;

        /// <summary>
        /// Always true, so ViewingQualityOpacity is always 1.
        /// </summary>
        public bool IsViewingQualityEnabled => true;

        public double ViewingQualityOpacity => IsViewingQualityEnabled ? 1d : 0.2;

        /// <summary>
        /// Sound source is shown only for webcams, credentials for everything except webcams
        /// (including when no camera is loaded), and protocol only for HLS and RTSP streams; Save
        /// uses these same properties to decide which fields to write.
        /// </summary>
        public Visibility SoundSourceVisibility => _cameraProperties != null && _cameraProperties.StreamMode == Const.StreamMode.WEBCAM ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LoginPasswordVisibility => _cameraProperties != null && _cameraProperties.StreamMode == Const.StreamMode.WEBCAM ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ProtocolVisibility => _cameraProperties != null && (_cameraProperties.StreamMode == Const.StreamMode.Hls || _cameraProperties.StreamMode == Const.StreamMode.RTSP) ? Visibility.Visible : Visibility.Collapsed;

       

        /// <summary>
        /// Raises PropertyChanged for bindings; it does nothing when no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Установлен ли признак того, что парамеры изменены 
        /// </summary>
        public bool IsDataChanged { get => _isDataChanged; }        

        /// <summary>
        /// Meaningful only after Save has run for the currently loaded data.
        /// </summary>
        public bool IsStreamSettingsChanged => _isStreamSettingsChanged;

        /// <summary>
        /// Tests the address as currently typed, not the saved one, so unsaved edits can be
        /// checked; the login is trimmed, the password is not, and nothing is stored.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            string path = _path.Text?.Trim();
            if (string.IsNullOrEmpty(path))
            {
                ParentWindow.ShowWarning("Please enter a connection URL first.");
                return;
            }
			
			// Assemble the URL with the credentials before testing
            string login = _login.Text?.Trim();
            string password = _password.Password;
            string fullPath = MediaUtils.ApplyUrlPassword(path, login, password);

            // Shown as a modal dialog owned by this control's window, so this handler waits until
            // the dialog is closed.
            var dialog = new FfprobeResultWindow(fullPath);
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }
    }
}
