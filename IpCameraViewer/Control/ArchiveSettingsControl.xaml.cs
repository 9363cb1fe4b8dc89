/*
 * Edits one camera's archive settings: the archive path, login, password, screenshot path and
 * archive size, with the name shown alongside. Setting CameraId looks up the camera's properties
 * and fills the fields through LoadData. Text edits, folder dialogs and size selection then set a
 * change flag and re-run validation, which drives the alert icons and the tab warning. Save
 * validates again and writes the two paths and the size back before persisting, and Cancel reloads
 * the stored values. The _isDataLoaded flag keeps the change handlers idle while the fields are
 * being filled.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Media;
using IpCameraViewer.Tools;
using MahApps.Metro.Controls;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for ArchiveSettingsControl.xaml
    /// </summary>
    public partial class ArchiveSettingsControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until CameraId is set, or when the lookup fails; LoadData, Save and the size
        /// estimate all check for that.
        /// </summary>
        private CameraProperties _cameraProperties;
        private long _cameraId;
        /// <summary>
        /// Set by any edit made after loading, and cleared by a load or a successful save; Save
        /// does nothing while it is false.
        /// </summary>
        private bool _isDataChanged;
        /// <summary>
        /// False while LoadData fills the fields, so the TextChanged and SelectionChanged handlers
        /// ignore those programmatic changes instead of counting them as edits.
        /// </summary>
        private bool _isDataLoaded;

        public event PropertyChangedEventHandler PropertyChanged;

        public ArchiveSettingsControl()
        {
            InitializeComponent();
        }

        public long CameraId
        {
            get { return _cameraId; }
            set
            {
                // Zero is rejected with an exception only after it has been stored. Any other id
                // loads properties through GetInstance, and an error is shown instead when none
                // are found.
                _cameraId = value;

                if (_cameraId == 0)
                {
                    throw new Exception(Properties.Resources.Archive_CameraId_Error);
                }

                _cameraProperties = CameraProperties.GetInstance(_cameraId, true);

                if (_cameraProperties == null)
                {
                    ParentWindow.ShowError(Properties.Resources.Archive_CameraProperties_Error);
                }
                else
                    LoadData();
            }
        }

        private void LoadData()
        {
            if (_cameraProperties == null) return;
            // Cleared first so the assignments below are not counted as edits. If any step throws,
            // the flag stays false, and later edits set no change flag until a load succeeds.
            _isDataLoaded = false;

            try
            {
                _name.Text = _cameraProperties.Name;
                _path.Text = _cameraProperties.ArchivePath;
                _login.Text = _cameraProperties.ArchiveLogin;
                _password.Password = _cameraProperties.ArchivePassword;
                _pathScreenshots.Text = _cameraProperties.ScreenshotsPath;

                SetDefaultArchiveSize();
                DisableComboArchiveItems();

                // Validating during the load makes the alert icons and the tab warning match the
                // stored values as soon as they appear.
                CheckDataValid();

                _isDataChanged = false;
                _isDataLoaded = true;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex.Message, true);
                Monitoring.Logger.Error(ex);
            }
        }

        private void SetDefaultArchiveSize()
        {
            // Selects the first item whose numeric Tag equals the stored ArchiveSize and leaves
            // the selection alone when none match. A Tag that does not parse throws, and LoadData
            // catches it.
            foreach (var item in _comboArchiveSize.Items)
            {
                if (item is ComboBoxItem comboItem)
                {
                    if (int.Parse(comboItem.Tag.ToString()) == _cameraProperties.ArchiveSize)
                    {
                        comboItem.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void DisableComboArchiveItems()
        {
            // In the Free edition, every size except ARCHIVE_FREE_SIZE is greyed. Those items stay
            // selectable, and CheckDataValid flags it when one is picked. Other editions reset all
            // items to white.
            if (MainWindow.LicenseEdition == Tools.Static.Const.LicenseEdition.Free)
            {
                foreach (var item in _comboArchiveSize.Items)
                {
                    if (item is ComboBoxItem comboItem)
                    {
                        if (int.Parse(comboItem.Tag.ToString()) != Tools.Static.Const.ARCHIVE_FREE_SIZE)
                        {
                            comboItem.Foreground = Brushes.Gray;
                        }
                    }
                }
            }
            else
            {
                foreach (var item in _comboArchiveSize.Items)
                {
                    if (item is ComboBoxItem comboItem)
                    {
                        comboItem.Foreground = Brushes.White;
                    }
                }
            }
        }

        public bool Save()
        {
            if (_cameraProperties == null) return false;
            // False is returned for "nothing changed" as well as for a validation or save failure.
            if (!IsDataChanged) return false;

            try
            {
                if (!CheckDataValid())
                {
                    return false;
                }

                _cameraProperties.ArchivePath = _path.Text;
                _cameraProperties.ScreenshotsPath = _pathScreenshots.Text;

                // Starts from the edition's default size so that a missing selection or an
                // unparsable Tag falls back to it. For example, with no selected item, reading Tag
                // throws inside the try, the exception is logged, and the default is saved.
                int archiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition);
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

                // Reached only after the properties have been persisted, so a failed save keeps
                // the data marked as changed.
                _isDataChanged = false;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Monitoring.Logger.Error(ex);
                return false;
            }
            return true;
        }

        public void Cancel()
        {
            LoadData();
        }

        /// <summary>
        /// The cast throws if the application's main window is not a MainWindow.
        /// </summary>
        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private void _buttonFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = false,
                SelectedPath = _path.Text
            };
            var result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // Choosing the same folder again leaves the change flag as it was.
                _isDataChanged = _isDataChanged || (_path.Text != dlg.SelectedPath);
                _path.Text = dlg.SelectedPath;
            }
        }

        private void _buttonScreenshotsFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = false,
                SelectedPath = _pathScreenshots.Text
            };
            var result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _isDataChanged = _isDataChanged || (_pathScreenshots.Text != dlg.SelectedPath);
                _pathScreenshots.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Runs as each size item loads. It re-enables the item, selects it when needed, and then
        /// fills the item's MemoryVolume_&lt;Tag&gt; text block with an estimated disk size.
        /// </summary>
        private void ComboBoxItem_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBoxItem comboBase = (ComboBoxItem)sender;
            comboBase.Opacity = 1;
            comboBase.IsEnabled = true;

            // Takes the selection when the combo has none or its selected item is disabled.
            // Because each item enables itself above, the first item to load wins when nothing was
            // selected.
            if ((comboBase.Parent as ComboBox).SelectedIndex == -1 ||
                !((comboBase.Parent as ComboBox).SelectedItem as ComboBoxItem).IsEnabled)
            {
                comboBase.IsSelected = true;
            }

            int hours = 0;
            TextBlock textBlock;
            if (int.TryParse(comboBase.Tag as string, out hours) && hours > 0 &&
                (textBlock = comboBase.FindChild<TextBlock>("MemoryVolume_" + comboBase.Tag?.ToString())) != null)
            {
                if (_cameraProperties != null && _cameraProperties.RecordByteRatePerHour > 0.0)
                {
                    // The estimate is hours times bytes per hour, truncated to long. For example,
                    // Tag "24" at 1.5e9 bytes per hour gives 36,000,000,000 bytes, which is
                    // formatted by FileSizeFormat and wrapped as "(~…)".
                    textBlock.Text = "(~" + MediaUtils.FileSizeFormat((long)(hours * _cameraProperties.RecordByteRatePerHour)) + ")";
                }
                else
                {
                    // Without a known byte rate, the estimate is blanked rather than shown as
                    // zero.
                    textBlock.Text = string.Empty;
                }
            }
        }

        private void _comboArchiveSize_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made during loading are ignored so that they do not mark the data
            // changed.
            if (_isDataLoaded)
            {
                _isDataChanged = true;
                CheckDataValid();
            }
        }

        public double SliderValue => 100;

        public bool IsDataChanged => _isDataChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void TextBox_OnTextChanged(object sender, EventArgs e)
        {
            // Passing the edited box as sender means only that box takes focus when it is invalid,
            // and the path is not trimmed while the user is typing in it.
            if (_isDataLoaded)
            {
                _isDataChanged = true;
                CheckDataValid(sender as TextBox);
            }
        }

        /// <summary>
        /// A null sender requests a full check: the path is trimmed, and whichever path is invalid
        /// takes focus.
        /// </summary>
        private bool CheckDataValid() => CheckDataValid(null);

        private bool CheckDataValid(TextBox sender)
        {
            bool valid = true;
            // Skipped while the path itself is being typed; writing the trimmed text raises
            // TextChanged once, and that pass comes from the path box, so it ends there.
            if (sender != _path)
            {
                _path.Text = _path.Text.Trim();
            }

            string message = string.Empty;

            // An empty path is accepted. A path starting with a backslash, such as a UNC share,
            // skips the existence check.
            if (!string.IsNullOrEmpty(_path.Text)
                && !_path.Text.Trim().StartsWith(@"\")
                && !new DirectoryInfo(_path.Text).Exists)
            {
                message = Properties.Resources.EditArchive_PathNotExists_Message;
                if (sender == null || sender == _path)
                {
                    _path.Focus();
                }
                _pathAlertIcon.Visibility = Visibility.Visible;
                valid = false;
            }
            else
            {
                _pathAlertIcon.Visibility = Visibility.Collapsed;
            }

            _archiveSizeAlertIcon.Visibility = Visibility.Collapsed;
            // Checked only in the Free edition and only when the path passed. The selected size
            // must equal the edition's default, and a missing or unparsable selection also counts
            // as invalid.
            if (valid && MainWindow.LicenseEdition == Tools.Static.Const.LicenseEdition.Free)
            {
                try
                {
                    valid = int.Parse((string)((ComboBoxItem)_comboArchiveSize.SelectedItem).Tag)
                            == MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition);
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                    valid = false;
                }

                if (!valid)
                {
                    message = Properties.Resources.EditArchive_FreeArchiveSizeWarning_Message;
                    _archiveSizeAlertIcon.Visibility = Visibility.Visible;
                }
            }

            // ScreenshotsPath
            if (!string.IsNullOrEmpty(_pathScreenshots.Text) && !new DirectoryInfo(_pathScreenshots.Text).Exists)
            {
                message = Properties.Resources.EditArchive_PathNotExists_Message;
                if (sender == null || sender == _pathScreenshots)
                {
                    _pathScreenshots.Focus();
                }
                _pathScreenshotsAlertIcon.Visibility = Visibility.Visible;
                valid = false;
            }
            else
            {
                _pathScreenshotsAlertIcon.Visibility = Visibility.Collapsed;
            }

            if (valid)
            {
                // Hidden rather than Collapsed keeps the warning panel's space in the layout, so
                // the surrounding controls do not shift.
                _panelTabWarning.Visibility = Visibility.Hidden;
                _labelTabWarning.Text = string.Empty;
            }
            else
            {
                _panelTabWarning.Visibility = Visibility.Visible;
                _labelTabWarning.Text = message;
            }

            return valid;
        }
    }
}
