/*
 * Panel pointing the user to the Telegram bot: the bot link is the bot URL format filled with the
 * application's instance id, used both by the open tile and for the QR code. The copy tile puts
 * the bare id on the clipboard, and clicks fade an element as feedback. CameraId's setter loads
 * the camera's properties and refreshes the thumbnail binding.
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for RemoteViewTelegramControl.xaml
    /// </summary>
    public partial class RemoteViewTelegramControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private CameraProperties _cameraProperties;
        public RemoteViewTelegramControl()
        {
            InitializeComponent();
        }

        private void OpenBot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AnimateControl(sender as FrameworkElement);

            // Uses App.InstanceId, which can differ from an unsaved id typed into the settings
            // panel.
            LaunchBot(string.Format(Const.TELEGRAM_BOT_DESKTOP_URL, ApplicationId));
        }

        private void LaunchBot(string link)
        {
            try
            {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void Copy_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Copies the bare id, whereas the settings panel copies the full bot link.
            Clipboard.SetText(ApplicationId);
            AnimateControl(labelAppId);
        }

        public void AnimateControl(FrameworkElement control)
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(control, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 600));
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        public string ApplicationId
        {
            get
            {
                return App.InstanceId;
            }
        }

        public long CameraId
        {
            get
            {
                // -1 means no camera has been assigned yet.
                if (_cameraProperties != null)
                    return _cameraProperties.Id;

                return -1;
            }
            set
            {
                _cameraProperties = CameraProperties.GetInstance(value, true);
                NotifyPropertyChanged("CameraId");
                NotifyPropertyChanged("ThumbPath");
            }
        }

        public string ThumbPath
        {
            get
            {
                if (_cameraProperties != null)
                {
                    // The file name is built from the camera id; a missing file gives null instead
                    // of a path.
                    FileInfo destFileInfo = new FileInfo(string.Format(Const.ThumbNailFileMask, _cameraProperties.Id));
                    if (destFileInfo.Exists)
                    {
                        return destFileInfo.FullName;
                    }
                }

                return null;
            }
        }

        public ImageSource BitmapQr
        {
            get
            {
                // Rebuilt on each read, but this control never raises a notification for BitmapQr,
                // so a later id change is not announced to its binding.
                string url = string.Format(Const.TELEGRAM_BOT_DESKTOP_URL, ApplicationId);
                Bitmap bitmapQr = MediaUtils.GenerateQr(url);
                return MediaUtils.QrToBitmapSource(bitmapQr);
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
