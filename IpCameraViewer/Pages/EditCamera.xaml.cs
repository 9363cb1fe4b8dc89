using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.IO;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// Interaction logic for EditCamera.xaml
    /// </summary>
    public partial class EditCamera : Page
    {
        CameraProperties cameraProperties;

        long _cameraId;

        /// <summary>
        /// Id 0 marks a camera that was never saved (CameraProperties.Save assigns a real Id then),
        /// so this page needs a stored Id; Page_Loaded rejects 0.
        /// </summary>
        public EditCamera(long cameraId)
        {
            InitializeComponent();

            _cameraId = cameraId;
        }

        /// <summary>
        /// Any failure here, including a missing config file or Id, shows the error and returns to
        /// the main screen instead of leaving an empty form.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_cameraId == 0)
                {
                    throw new Exception("cameraId parameter is not set");
                }

                cameraProperties = CameraProperties.GetInstance(_cameraId);
                if (cameraProperties == null)
                {
                    this.ParentWindow.ShowError("Camera properties are not found.");
                    return;
                }

                _name.Text = cameraProperties.Name;
                _path.Text = cameraProperties.Path;
                _login.Text = cameraProperties.AuthLogin;
                _password.Password = cameraProperties.AuthPassword;
            }
            catch (Exception ex)
            {
                this.ParentWindow.ShowError(ex.Message, goToMain: true);
            }
        }

        private void _buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Values are copied back as typed; Save encrypts the login and password for the
                // current Windows user.
                cameraProperties.Name = _name.Text;
                cameraProperties.Path = _path.Text;
                cameraProperties.AuthLogin = _login.Text;
                cameraProperties.AuthPassword = _password.Password;
                cameraProperties.Save();
            }
            catch (Exception ex)
            {
                this.ParentWindow.ShowError(ex);
                return;
            }

            (Application.Current.MainWindow as MainWindow).ChangeFrame(Const.Frames.LiveView, _cameraId);
        }

        /// <summary>
        /// Leaves without calling Save, so edits are discarded.
        /// </summary>
        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).ChangeFrame(Const.Frames.Tiles);
        }

        MainWindow ParentWindow
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }
    }
}
