/*
 * Edits one camera's archive settings: folder, login, storage cap and recording quality. The
 * constructor loads the camera's properties and preselects the stored archive size. Page_Loaded
 * fills the fields and positions the quality slider, and slider changes write bit rate and frame
 * rate onto the shared properties object at once, raising PropertyChanged. Save stores path and
 * size, calls Save() and opens the camera's archive frame; Cancel navigates away without calling
 * Save().
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaStreamProcessor;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// Interaction logic for EditArchive.xaml
    /// </summary>
    public partial class EditArchive : Page, INotifyPropertyChanged
    {
        private CameraProperties _cameraProperties;

        private readonly long _cameraId;

        public event PropertyChangedEventHandler? PropertyChanged;

        public EditArchive(long cameraId)
        {
            _cameraId = cameraId;
            // Zero is rejected before any lookup; the exception escapes the constructor, so no
            // page is created.
            if (_cameraId == 0)
            {
                throw new Exception(Properties.Resources.Archive_CameraId_Error);
            }
            _cameraProperties = CameraProperties.GetInstance(_cameraId, true);

            // When lookup fails only an error is shown; InitializeComponent is skipped, leaving
            // the named controls unset.
            if (_cameraProperties is null)
            {
                ParentWindow.ShowError(Properties.Resources.Archive_CameraProperties_Error);
            }
            else
            {
                InitializeComponent();
                // Must follow InitializeComponent because it walks the combo box items created
                // there.
                SetDefaultArchiveSize();
                ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Within RDP_EVENT_TIMEOUT milliseconds of a session switch the load is logged and
            // skipped, leaving the fields empty.
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Tools.Static.Const.RDP_EVENT_TIMEOUT)
            {
                Monitoring.Logger.DebugOut("RDP Page_Loaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds.ToString());
                return;
            }
            try
            {
                _name.Text = _cameraProperties.Name;
                _path.Text = _cameraProperties.ArchivePath;
                _login.Text = _cameraProperties.ArchiveLogin;
                _password.Password = _cameraProperties.ArchivePassword;
                // Maps bit rate onto the slider range, so a rate of half RECORDING_BITRATE_HIGH
                // puts the thumb at half of Maximum. Changing Value raises ValueChanged, so
                // RecordQualitySlider_OnValueChanged runs and rewrites both rates.
                _slider.Value = _slider.Maximum / (float)Constants.RECORDING_BITRATE_HIGH * _cameraProperties.RecordingBitRate;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex.Message, true);
                Monitoring.Logger.Error(ex);
            }
        }

        private void _comboArchiveSize_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void SetDefaultArchiveSize()
        {
            // Selects the first item whose numeric Tag equals the stored size; non-ComboBoxItem
            // entries are skipped and no match leaves nothing selected. A non-numeric Tag makes
            // int.Parse throw out of the constructor.
            foreach (var item in _comboArchiveSize.Items)
            {
                var ci = item as ComboBoxItem;
                if (ci != null)
                {
                    if (int.Parse(ci.Tag.ToString()) == _cameraProperties.ArchiveSize)
                    {
                        ci.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch moves a tenth of Maximum, e.g. 10 for a Maximum of 100; WPF coerces
            // the result into the slider's range.
            _slider.Value += ((e.Delta > 0) ? 1 : -1) * (_slider.Maximum / 10);
            _slider.Focus();
        }

        private void _buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _path.Text = _path.Text.Trim();
                // An empty path leaves ArchivePath unchanged; a folder that does not exist only
                // triggers a warning and is still stored.
                if (!string.IsNullOrEmpty(_path.Text))
                {
                    var dirInfo = new DirectoryInfo(_path.Text);
                    if (!dirInfo.Exists)
                    {
                        ParentWindow.ShowWarning(string.Format(Properties.Resources.EditArchive_PathNotExists_Message, _path.Text));
                    }
                    _cameraProperties.ArchivePath = _path.Text;
                }
                // Falls back to unlimited when nothing is selected or the Tag is not a number; the
                // parse error is logged, not shown.
                int archiveSize = IpCameraViewer.Tools.Static.Const.ARCHIVE_SIZE_UNLIMITED;
                try
                {
                    archiveSize = int.Parse((string)((ComboBoxItem)_comboArchiveSize.SelectedItem).Tag);
                }
                catch (Exception ex)  
                {
                    Monitoring.Logger.Error(ex);
                }
                _cameraProperties.ArchiveSize = archiveSize;                
                _cameraProperties.Save();
            }
            catch (Exception ex)
            {
                // The navigation after this block runs whether or not saving succeeded.
                ParentWindow.ShowError(ex);
                Monitoring.Logger.Error(ex);
            }
            ((MainWindow)Application.Current.MainWindow).ChangeFrameAsync(Const.Frames.Archive, _cameraId);
        }

        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            
            // Prefers the navigation history; with none, opens the camera's archive frame as Save
            // does.
            if (ParentWindow.CanGoBack)
            {
                ParentWindow.GoBack();
            }
            else
            {
                ParentWindow.ChangeFrameAsync(Const.Frames.Archive, _cameraId);
            }

        }

        private MainWindow ParentWindow
        {
            get
            {
                // Re-read on every access; the cast throws if the main window is of another type.
                return ((MainWindow)Application.Current.MainWindow);
            }
        }

        private void _buttonFolder_Click(object sender, RoutedEventArgs e)
        {
            // Starts browsing at the current text and overwrites it only when the dialog returns
            // OK.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = false,
                SelectedPath = _path.Text
            };
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _path.Text = dialog.SelectedPath;
            }
        }

        private void ComboBoxItem_Loaded(object sender, RoutedEventArgs e)
        {
            var item = (ComboBoxItem)sender;
            int tag = int.Parse((string)item.Tag);
            item.Opacity = 1;
            item.IsEnabled = true;
            // Re-enables each item as it loads and selects it when the combo has no selection or
            // its selected item is disabled, so the first item to load under those conditions
            // becomes the selection.
            if (((ComboBox)item.Parent).SelectedIndex == -1 || !((ComboBoxItem)((ComboBox)item.Parent).SelectedItem).IsEnabled )
            {
                item.IsSelected = true;
            }
        }

        private void RecordQualitySlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Bit rate scales linearly with position, so the slider at Maximum gives
            // RECORDING_BITRATE_HIGH, and it is floored at RECORDING_BITRATE_LOW.
            RecordingBitRate = (int)(Constants.RECORDING_BITRATE_HIGH * e.NewValue / ((Slider)sender).Maximum);
            RecordingBitRate = RecordingBitRate < Constants.RECORDING_BITRATE_LOW ? Constants.RECORDING_BITRATE_LOW : RecordingBitRate;
            var a = 0.0762;
            var b = 1.0313;
            var c = -1.108;
            var y = e.NewValue;
            // Solves a*x*x + b*x + c = y for x with the positive root of the quadratic formula,
            // where y is the raw slider value, not a fraction of Maximum. For y = 10: det = 1.0636
            // + 0.3048 * 11.108 = 4.449, its root is 2.109, and x = 1.078 / 0.1524 = 7.07, which
            // truncates to 7.
            var det = (Math.Pow(b, 2) - (4 * a * (c - y)));
            var x = (-b + Math.Sqrt(det)) / (2 * a);
            RecordingFrameRate = (int)x;
            RecordingFrameRate = RecordingFrameRate < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : RecordingFrameRate;
        }

        public int RecordingFrameRate
        {
            get
            {
                return _cameraProperties.RecordingFrameRate;
            }
            set
            {
                // Values below RECORDING_FRAMERATE_LOW are raised to it before storing, then
                // bindings are notified.
                _cameraProperties.RecordingFrameRate = value < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : value;
                this.NotifyPropertyChanged(nameof(RecordingFrameRate));
            }
        }

        public int RecordingBitRate
        {
            get
            {
                return _cameraProperties.RecordingBitRate;
            }
            set
            {
                _cameraProperties.RecordingBitRate = value < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : value;
                this.NotifyPropertyChanged(nameof(RecordingBitRate));
            }
        }

        public double SliderValue
        {
            get
            {
                return 100;
            }

        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
