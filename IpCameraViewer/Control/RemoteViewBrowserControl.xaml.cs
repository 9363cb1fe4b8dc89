/*
 * Panel offering a browser link to watch the selected camera remotely. RemoteLink is built from
 * the camera set through CameraId, but only while remote access is allowed in the saved settings;
 * otherwise, and on any error, it is null. One tile copies the link, one opens it in the default
 * browser and one opens the browser without a camera link, each fading its own panel as click
 * feedback. CameraId's setter reloads the camera properties and refreshes the RemoteLink and
 * ThumbPath bindings.
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for RemoteViewBrowserControl.xaml
    /// </summary>
    public partial class RemoteViewBrowserControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private CameraProperties _cameraProperties;
        public RemoteViewBrowserControl()
        {
            InitializeComponent();
        }

        private void Copy_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string link = RemoteLink;
            // With no link the clipboard is left untouched, but the fade still plays.
            if (!string.IsNullOrEmpty(link))
                Clipboard.SetText(link);
            AnimateCopy();
        }

        private void BlankBrowser_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AnimateBlankBrowser();
            // Called without an argument, so LaunchBrowser uses its default link.
            LaunchBrowser();
        }

        private void Browser_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AnimateBrowser();
            LaunchBrowser(RemoteLink);
        }

        public void AnimateCopy()
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(panelLink, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 600));
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        public void AnimateBlankBrowser()
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(panelBlankBrowser, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 600));
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        public void AnimateBrowser()
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(panelBrowser, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 600));
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Browser_MouseDown passes RemoteLink, which can be null. Process.Start throws on that, and
        /// the catch only logs it.
        /// </summary>
        private void LaunchBrowser(string link = "http:")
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

        public string RemoteLink
        {
            get
            {
                try
                {
                    if (_cameraProperties != null)
                    {
                        // Reads the saved setting, not the unsaved check box of the settings
                        // panel; a null setting counts as not allowed.
                        if(ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault())
                        {
                            return MediaUtils.GetRemoteViewLink(_cameraProperties);
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Errors while building the link are logged and become a null link rather than
                    // propagating to the binding.
                    Monitoring.Logger.Error(ex);
                }

                return null;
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
                // RemoteLink also depends on the camera, so three notifications are raised here,
                // one more than in the Android and Telegram panels.
                _cameraProperties = CameraProperties.GetInstance(value, true);
                NotifyPropertyChanged("CameraId");
                NotifyPropertyChanged("RemoteLink");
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

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
