/*
 * Panel pointing the user to a mobile app: the open tile launches the Google Play link through the
 * shell, the copy tile puts the application's instance id on the clipboard, and each click fades
 * an element as feedback. Bound properties expose the instance id, a QR code of the same store
 * link, and a thumbnail for the camera chosen through CameraId, whose setter loads that camera's
 * properties and re-raises the dependent notifications.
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
    /// Interaction logic for RemoteViewAndroidControl.xaml
    /// </summary>
    public partial class RemoteViewAndroidControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private CameraProperties _cameraProperties;
        public RemoteViewAndroidControl()
        {
            InitializeComponent();
        }

        private void OpenBot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AnimateControl(sender as FrameworkElement);

            LaunchGooglePlay(Const.GOOGLE_PLAY_RENTEFEN);
        }

        private void LaunchGooglePlay(string link)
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
                // ThumbPath depends on the loaded camera, so its binding is refreshed as well.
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
                    // The file name is built from the camera id; when that file does not exist the
                    // getter returns null instead of a path.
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
                // The link is fixed, so the image is the same on every read, though it is
                // regenerated each time.
                Bitmap bitmapQr = MediaUtils.GenerateQr(Const.GOOGLE_PLAY_RENTEFEN);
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
