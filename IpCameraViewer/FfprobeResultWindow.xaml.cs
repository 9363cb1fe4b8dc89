/*
 * Runs an ffprobe check against one connection URL when the window loads and shows the outcome.
 * The constructor stores the URL and defers the work to the Loaded event. Both Loaded and the Test
 * Again button call RunFfprobeAsync, which shows a progress ring, runs the probe on a worker
 * thread, re-enables the buttons and then applies one of three status styles. ShowSuccess leaves
 * the indented JSON in the result box, while ShowError and ShowWarning replace it with a message,
 * so Copy puts whichever text is showing on the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FFmpegProcessor;
using IpCameraViewer.Tools;
using MahApps.Metro.Controls;
using Monitoring;
using Newtonsoft.Json;

namespace IpCameraViewer
{
    public partial class FfprobeResultWindow
    {
        /// <summary>
        /// Set once in the constructor and reused by every probe run, including repeats from Test
        /// Again.
        /// </summary>
        private readonly string _connectionUrl;

        public FfprobeResultWindow(string connectionUrl)
        {
            InitializeComponent();
            this._connectionUrl = connectionUrl;

            _txtUrl.Text = connectionUrl;

            // Deferring the probe to Loaded lets the window and its progress ring appear before
            // the work starts.
            this.Loaded += FfprobeResultWindow_Loaded;
        }

        private async void FfprobeResultWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RunFfprobeAsync().ConfigureAwait(true);
        }

        private async System.Threading.Tasks.Task RunFfprobeAsync()
        {
            _progressRing.IsActive = true;
            _progressRing.Visibility = Visibility.Visible;
            _resultPanel.Visibility = Visibility.Collapsed;

            try
            {
                // Short delay before starting FFprobe
                await System.Threading.Tasks.Task.Delay(100);

                // Run FFprobe on a background thread to keep the UI responsive
                FFmpegProcessor.RootFFprobeObject result = null;
                // Both result and error are written by the worker lambda and read only after the
                // awaited task finishes, so the await itself orders the accesses.
                string error = null;

                // Exceptions from the probe are caught inside the lambda and stored as a message,
                // so this await does not throw for them and the error branch below handles them
                // instead.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        using var ffprobeChecker = new FFprobeChecker();
                        result = ffprobeChecker.GetFFprobeResult(_connectionUrl);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Logger.Error(ex);
                    }
                });

                // The continuation resumes on the UI context captured by the await, which is
                // required before touching these controls.
                _progressRing.IsActive = false;
                _progressRing.Visibility = Visibility.Collapsed;
                _resultPanel.Visibility = Visibility.Visible;
                _btnCopy.IsEnabled = true;
                _btnTestAgain.IsEnabled = true;

                // Checks run in a fixed order: a thrown exception, then an error object inside the
                // result, then the stream list. For example, a result with no error and an empty
                // streams list ends in the warning.
                if (error != null)
                {
                    ShowError(error);
                }
                else if (result != null)
                {
                    // Show JSON output
                    var json = JsonConvert.SerializeObject(result, Formatting.Indented);
                    _txtResult.Text = json;

                    // Parse results for connection status
                    if (result.error != null)
                    {
                        // A null error message falls back to a fixed text so the status still
                        // reads as failed.
                        ShowError(result.error.Message ?? "Unknown error");
                    }
                    else if (result.streams != null && result.streams.Count > 0)
                    {
                        // The JSON written above stays in the result box because ShowSuccess does
                        // not change the text.
                        ShowSuccess(result);
                    }
                    else
                    {
                        ShowWarning(Properties.Resources.FfprobeResultWindow_NoStreamsFound);
                    }
                }
                else
                {
                    // The worker finished without an exception but returned null.
                    ShowError(Properties.Resources.FfprobeResultWindow_NoResponse);
                }
            }
            catch (Exception ex)
            {
                // Repeats the end-of-run UI reset, so a failure in serialization or display does
                // not leave the buttons disabled or the ring spinning.
                _progressRing.IsActive = false;
                _progressRing.Visibility = Visibility.Collapsed;
                _resultPanel.Visibility = Visibility.Visible;
                _btnCopy.IsEnabled = true;
                _btnTestAgain.IsEnabled = true;
                ShowError(ex.Message);
                Logger.Error(ex);
            }
        }

        private void ShowSuccess(RootFFprobeObject result)
        {
            _statusBorder.Visibility = Visibility.Visible;
            // The same green is used for the status background and the result border.
            _statusBorder.Background = new SolidColorBrush(Color.FromRgb(0, 184, 148));
            _statusIndicator.Fill = Brushes.White;
            _txtStatus.Text = Properties.Resources.FfprobeResultWindow_ConnectionSuccessful;
            _txtStatus.Foreground = Brushes.White;
            _resultBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 184, 148));
        }

        private void ShowError(string message)
        {
            _statusBorder.Visibility = Visibility.Visible;
            _statusBorder.Background = new SolidColorBrush(Color.FromRgb(214, 48, 49));
            _statusIndicator.Fill = Brushes.White;
            _txtStatus.Text = Properties.Resources.FfprobeResultWindow_ConnectionFailed;
            _txtStatus.Foreground = Brushes.White;
            _resultBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(214, 48, 49));
            // Replaces any JSON already shown, so Copy then copies only this message.
            _txtResult.Text = message;
        }

        private void ShowWarning(string message)
        {
            _statusBorder.Visibility = Visibility.Visible;
            _statusBorder.Background = new SolidColorBrush(Color.FromRgb(253, 203, 110));
            _statusIndicator.Fill = Brushes.White;
            _txtStatus.Text = Properties.Resources.FfprobeResultWindow_Warning;
            _txtStatus.Foreground = Brushes.White;
            _resultBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 203, 110));
            _txtResult.Text = message;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // An empty result box skips both the clipboard call and the animation.
            if (!string.IsNullOrEmpty(_txtResult.Text))
            {
                Clipboard.SetText(_txtResult.Text);

                // Show feedback animation on text box
                MediaUtils.AnimateUIElementOpacity(_txtResult, 1, 0.3, TimeSpan.FromMilliseconds(100));

                // Reset after animation
                var timer = new System.Windows.Threading.DispatcherTimer();
                // The 100 ms interval matches the fade-out duration, so the fade back to full
                // opacity starts as the first fade ends.
                timer.Interval = TimeSpan.FromMilliseconds(100);
                timer.Tick += (s, args) =>
                {
                    // Stopping on the first tick makes the timer fire only once.
                    timer.Stop();
                    MediaUtils.AnimateUIElementOpacity(_txtResult, 0.3, 1, TimeSpan.FromMilliseconds(100));
                };
                timer.Start();
            }
        }

        private async void BtnTestAgain_Click(object sender, RoutedEventArgs e)
        {
            // The buttons stay disabled until RunFfprobeAsync re-enables them, so a second run
            // cannot be started while one is in progress.
            _btnCopy.IsEnabled = false;
            _btnTestAgain.IsEnabled = false;
            _txtResult.Text = string.Empty;
            _statusBorder.Visibility = Visibility.Collapsed;
            // A neutral grey replaces the green, red or yellow border left by the previous result.
            _resultBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(99, 110, 114));
            await RunFfprobeAsync().ConfigureAwait(true);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
