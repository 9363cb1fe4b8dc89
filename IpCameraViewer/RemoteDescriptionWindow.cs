/*
 * Shows the remote-view settings for one camera and is reused by hiding it rather than closing it.
 * Setting Camera updates the title, passes the camera id to the browser, Telegram and Android
 * child controls and raises change notifications. Enter, Escape, OK, the options item and a close
 * request all go through Exit, which hides the window and scrolls each child's settings back to
 * the top.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using IpCameraViewer.Tools;


namespace IpCameraViewer
{
    public partial class RemoteDescriptionWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Camera is assigned; CameraId derives from it.
        /// </summary>
        private CameraProperties _cameraProperties;

        public event PropertyChangedEventHandler PropertyChanged;

        public RemoteDescriptionWindow()
        {
            InitializeComponent();
        }

        #region events

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                Exit();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Exit();
        }

        private void HamburgerMenuControl_OnItemInvoked(object sender, HamburgerMenuItemInvokedEventArgs e)
        {
            // The invoked menu item becomes the content shown by the menu control.
            HamburgerMenuControl.Content = e.InvokedItem;
            if (!e.IsItemOptions && HamburgerMenuControl.IsPaneOpen)
            {
            }
        }

        private void HamburgerMenuControl_OptionsItemClick(object sender, ItemClickEventArgs e)
        {
            Exit();
        }

        #endregion

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region public properties

        public CameraProperties Camera
        {
            get => _cameraProperties;
            set
            {
                _cameraProperties = value;
                // Assigning null only clears the field: the title, the children's ids and the
                // notifications are left as they were, while CameraId starts returning -1.
                if (_cameraProperties != null)
                {
                    Title = _cameraProperties.Name + ", " + IpCameraViewer.Properties.Resources.RemoteView_Settings;
                    // CameraId reads the field assigned just above, so each child receives the new
                    // camera's id.
                    _remoteViewBrowserControl.CameraId = CameraId;
                    _remoteViewTelegramControl.CameraId = CameraId;
                    _remoteViewAndroidControl.CameraId = CameraId;

                    NotifyPropertyChanged(nameof(Camera));
                    NotifyPropertyChanged(nameof(CameraId));
                }
            }
        }

        /// <summary>
        /// Returns -1 when no camera has been set.
        /// </summary>
        public long CameraId => _cameraProperties?.Id ?? -1;
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region public methods

        /// <summary>
        /// Hide current window
        /// </summary>
        public void Exit()
        {
            Hide();

            // Resetting the scroll position means the window opens at the top of each settings
            // page the next time it is shown.
            _remoteViewBrowserControl._scrollViewerGeneralSettings.ScrollToHome();
            _remoteViewTelegramControl._scrollViewerGeneralSettings.ScrollToHome();
            _remoteViewAndroidControl._scrollViewerGeneralSettings.ScrollToHome();
        }

        #endregion

        /// <summary>
        /// Keeps the window alive: closing is cancelled and the window is hidden instead.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // The base handler runs before the cancel flag is set, so handlers of the Closing
            // event still see the request as not cancelled.
            base.OnClosing(e);
            e.Cancel = true; // cancels the window close
            Exit(); // and makes the window invisible.
        }
    }
}
