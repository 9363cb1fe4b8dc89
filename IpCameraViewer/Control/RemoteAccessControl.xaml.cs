/*
 * Backs the remote access settings panel, reading every value straight from the named XAML
 * elements (check boxes, the id box and a token held in either a password box or a plain text
 * box), so the control keeps no fields of its own. Each click or edit raises PropertyChanged for
 * the property it touches and for the values derived from it (opacity, QR image, unsaved-changes
 * hint), so bindings re-read them. Hosting code fills the panel through the public setters,
 * listens to NewGuidRequested and RemoteAccessAllowedChanged, and can call AnimateGuidRefreshing
 * to flash the id box after supplying a new id.
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using MahApps.Metro.IconPacks;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Windows.Media;
using System.Windows.Controls;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for RemoteAccessControl.xaml
    /// </summary>
    public partial class RemoteAccessControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by the refresh button; the control creates no id itself, so any new value has to
        /// arrive through the InstanceId setter.
        /// </summary>
        public event EventHandler NewGuidRequested;
        /// <summary>
        /// Raised both after a user click on the check box and from the IsRemoteAccessAllowed
        /// setter when the value really changes.
        /// </summary>
        public event EventHandler RemoteAccessAllowedChanged;


        public RemoteAccessControl()
        {
            InitializeComponent();
        }

        private void RemoteAccessControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void BotHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution lets the system open the URL with its default handler; a failure
                // is logged instead of escaping the click handler.
                Process.Start(new ProcessStartInfo(Const.TELEGRAM_BOT_WEB_URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }

        }

        private void buttonRefreshGuid_Click(object sender, RoutedEventArgs e)
        {
            if (NewGuidRequested != null) 
                NewGuidRequested(this, EventArgs.Empty);
        }

        private void buttonCopyGuid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Skips the copy when the id box is empty, so no link with a blank id reaches the
                // clipboard.
                if (!string.IsNullOrEmpty(InstanceId))
                {
                    MediaUtils.AnimateUIElementOpacity(textBoxGuid, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 300));
                    // Copies the full bot link built from the id, not the bare id.
                    Clipboard.SetText(string.Format(Const.TELEGRAM_BOT_DESKTOP_URL, InstanceId));
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void CheckAllowRemoteAccess_Click(object sender, RoutedEventArgs e)
        {
            // The check box has already toggled itself, so only bindings need telling: the checked
            // state, the settings dimming and the save hint all derive from it.
            NotifyPropertyChanged("IsRemoteAccessAllowed");
            NotifyPropertyChanged("SettingsOpacity");
            NotifyPropertyChanged("SaveChangesMessageVisibility");

            if (RemoteAccessAllowedChanged != null)
                RemoteAccessAllowedChanged(this, EventArgs.Empty);
        }

        private void buttonOpenBot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same link as the copy button and the QR code; setting Handled keeps the click
                // from being processed further up.
                string url = string.Format(Const.TELEGRAM_BOT_DESKTOP_URL, InstanceId);
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void CheckNeedPassword_Click(object sender, RoutedEventArgs e)
        {
            NotifyPropertyChanged("IsAuthTokenNeeded");
            NotifyPropertyChanged("AuthOpacity");
            NotifyPropertyChanged("SaveChangesMessageVisibility");
        }

        private void buttonViewPassword_Check(object sender, RoutedEventArgs e)
        {
            // Copies the token into the box that is about to be shown, so text typed in one box is
            // kept when switching views; AuthToken later reads whichever box is visible.
            if (buttonViewPassword.IsChecked.GetValueOrDefault())
            {
                iconEye.Kind = PackIconFontAwesomeKind.EyeSlashSolid;
                textBoxAuthToken.Text = passwordBoxAuthToken.Password;
            }
            else
            {
                iconEye.Kind = PackIconFontAwesomeKind.EyeSolid;
                passwordBoxAuthToken.Password = textBoxAuthToken.Text;
            }
        }

        private void RemoteAccessControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Assigns IsEnabled and branches on that same value: the panel is usable only when
            // online and the bot feature is on, otherwise it is disabled and faded to 0.2.
            if (IsEnabled = MediaUtils.IsConnectedToInternet() && Const.IS_BOT_ENABLED)
            {
                Opacity = 1.0;
            }
            else
            {
                Opacity = 0.2;
            }

            // Every visibility change hides the token again and refreshes the id, QR code and
            // every binding derived from the remote access check box.
            buttonViewPassword.IsChecked = false;
            NotifyPropertyChanged("InstanceId");
            NotifyPropertyChanged("BitmapQr");
            NotifyPropertyChanged("IsRemoteAccessAllowed");
            NotifyPropertyChanged("SettingsOpacity");
            NotifyPropertyChanged("SaveChangesMessageVisibility");
        }

        /// <summary>
        /// Editing the token can change whether unsaved changes exist.
        /// </summary>
        private void passwordBoxAuthToken_PasswordChanged(object sender, RoutedEventArgs e)
        {
            NotifyPropertyChanged("SaveChangesMessageVisibility");
        }

        private void textBoxAuthToken_TextChanged(object sender, TextChangedEventArgs e)
        {
            NotifyPropertyChanged("SaveChangesMessageVisibility");
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void AnimateGuidRefreshing()
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(textBoxGuid, 0.2, 1.0, new TimeSpan(0, 0, 0, 0, 600));
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Encodes the same link as the copy and open buttons and rebuilds the bitmap on every
        /// read, which happens whenever InstanceId is set or the panel's visibility changes.
        /// </summary>
        public ImageSource BitmapQr
        {
            get
            {
                string link = string.Format(Const.TELEGRAM_BOT_DESKTOP_URL, InstanceId);
                Bitmap bitmapQr = MediaUtils.GenerateQr(link);
                return MediaUtils.QrToBitmapSource(bitmapQr);
            }
        }

        public double SettingsOpacity
        {
            get
            {
                if (IsRemoteAccessAllowed)
                {
                    return 1.0;
                }

                return 0.2;
            }
        }

        public bool IsRemoteAccessAllowed
        {
            get
            {
                return checkAllowRemoteAccess.IsChecked.GetValueOrDefault();
            }
            set
            {
                // Acts only on a real change, so setting the current value raises no events; an
                // unset (null) check box compared with false counts as a change.
                if (checkAllowRemoteAccess.IsChecked != value)
                {
                    checkAllowRemoteAccess.IsChecked = value;
                    NotifyPropertyChanged("IsRemoteAccessAllowed");
                    NotifyPropertyChanged("SettingsOpacity");
                    NotifyPropertyChanged("SaveChangesMessageVisibility");

                    if (RemoteAccessAllowedChanged != null)
                        RemoteAccessAllowedChanged(this, EventArgs.Empty);
                }
            }
        }

        public string InstanceId
        {
            get
            {
                // Reads the text box, so an id set here is also what the copy, open and QR code
                // use.
                return textBoxGuid.Text;
            }
            set
            {
                textBoxGuid.Text = value;
                NotifyPropertyChanged("InstanceId");
                NotifyPropertyChanged("BitmapQr");
                NotifyPropertyChanged("SaveChangesMessageVisibility");
            }
        }

        public bool IsAuthTokenNeeded
        {
            get
            {
                return checkNeedPassword.IsChecked.GetValueOrDefault();
            }
            set
            {
                // Unlike IsRemoteAccessAllowed, this setter notifies even when the value is
                // unchanged.
                checkNeedPassword.IsChecked = value;
                NotifyPropertyChanged("IsAuthTokenNeeded");
                NotifyPropertyChanged("AuthOpacity");
                NotifyPropertyChanged("SaveChangesMessageVisibility");
            }
        }

        public string AuthToken
        {
            get
            {
                // Returns the visible box's content, or an empty string if neither is visible; the
                // setter writes both boxes so they agree.
                if (textBoxAuthToken.Visibility == Visibility.Visible)
                    return textBoxAuthToken.Text;
                else if(passwordBoxAuthToken.Visibility == Visibility.Visible)
                    return passwordBoxAuthToken.Password;

                return string.Empty;
            }
            set
            {
                textBoxAuthToken.Text = value;
                passwordBoxAuthToken.Password = value;
                NotifyPropertyChanged("AuthToken");
                NotifyPropertyChanged("SaveChangesMessageVisibility");
            }
        }

        public double AuthOpacity
        {
            get
            {
                if (IsAuthTokenNeeded)
                {
                    return 1.0;
                }

                return 0.2;
            }
        }

        public Visibility SaveChangesMessageVisibility
        {
            get
            {
                // Compares what is on screen with the saved settings and App.InstanceId. A changed
                // auth check box alone counts only if a token is typed, and the token itself is
                // compared only while access and auth are both on. Example: with both on, typing
                // abc over a saved xyz shows the hint; with access off the same edit does not. A
                // saved access flag that is null always differs from the check box.
                if (IsRemoteAccessAllowed != ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed ||
                    InstanceId != App.InstanceId ||
                    (IsAuthTokenNeeded != ApplicationProperties.RemoteAccessSettings.IsAuthRequired && !string.IsNullOrEmpty(AuthToken)) ||
                    (IsRemoteAccessAllowed && IsAuthTokenNeeded && AuthToken != ApplicationProperties.RemoteAccessSettings.AuthToken))
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }


    }
}
