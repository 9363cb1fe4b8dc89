/*
 * Plays one recorded video file, lets the user pick a start and end inside it, and exports that
 * range to a new file by running ffmpeg. The two-thumb slider holds offsets in seconds from the
 * start of the file. The time boxes show wall-clock times, which are that offset added to the
 * recording's start time, and each box keeps its last accepted text so bad input can be reverted.
 * The media is loaded when the window loads, and the slider range and the export button are set up
 * only once the media reports its duration. During playback a timer polls the position and stops
 * at the upper thumb. Export runs ffmpeg off the UI thread, checks the output, and writes it under
 * a Clips folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IpCameraViewer.Properties;
using MahApps.Metro.Controls.Dialogs;
using Monitoring;
using MahApps.Metro.Controls;
using MessageBox = System.Windows.MessageBox;


namespace IpCameraViewer
{
	public partial class VideoTrimWindow : MetroWindow
	{
		private readonly string _filePath;
		/// <summary>
		/// Wall-clock time of the first frame; every shown or typed time is this value plus a
		/// slider offset.
		/// </summary>
		private readonly DateTime _fileStartTime;
		private readonly string _archivePath;
		/// <summary>
		/// Set only in _mediaBox_OnMediaOpened; while it is zero, BtnExport_Click returns at once.
		/// </summary>
		private TimeSpan _duration;
		private DispatcherTimer _playTimer;
		private DispatcherTimer _seekDebounceTimer;
		private bool _isPlaying;
		/// <summary>
		/// Last accepted text of the start box, restored on Escape or on input that cannot be
		/// applied.
		/// </summary>
		private string _previousStartText = "00:00";
		private string _previousEndText = "00:00";

		public VideoTrimWindow(string filePath, DateTime recordCreated, string archivePath = null)
		{
			InitializeComponent();

			_filePath = filePath;
			_fileStartTime = recordCreated;
			_archivePath = archivePath;

			// Setup play timer
			_playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
			// Polling every 100 ms means playback can run up to about that long past the upper
			// thumb before it stops.
			_playTimer.Tick += PlayTimer_Tick;

			// Setup seek debounce timer
			_seekDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
			// Debounce: each lower-thumb change restarts this 150 ms timer, so a drag causes one
			// seek to where the thumb comes to rest instead of one seek per change.
			_seekDebounceTimer.Tick += (s, args) =>
			{
				_seekDebounceTimer.Stop();
				_mediaBox.Position = TimeSpan.FromSeconds(_rangeSlider.LowerValue);
			};

			// Load media on window loaded
			Loaded += (s, e) =>
			{
				try
				{
					// A relative path is resolved against the current directory; if the file is
					// missing the window stays empty and export stays disabled.
					var absPath = Path.GetFullPath(_filePath);
					if (!File.Exists(absPath)) return;
					_mediaBox.Source = new Uri(absPath, UriKind.Absolute);
					_mediaBox.Position = TimeSpan.Zero;
					_mediaBox.Volume = 0;
					// Play followed at once by Pause opens the source but leaves it paused at
					// position zero, so _mediaBox_OnMediaOpened can read the duration.
					_mediaBox.Play();
					_mediaBox.Pause();
					ApplyRangeSliderColors();
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
				}
			};

			// Cleanup on close
			Closing += (s, e) =>
			{
				// The timer is stopped first so that no tick reads the media after it has been
				// closed.
				_playTimer.Stop();
				try
				{
					_mediaBox.Stop();
					_mediaBox.Close();
					_mediaBox.Source = null;
				}
				catch { }
			};
		}

		#region Media Events

		private void _mediaBox_OnMediaOpened(object sender, RoutedEventArgs e)
		{
			// If the media reports no duration, the slider is not configured and export stays
			// disabled.
			if (_mediaBox.NaturalDuration.HasTimeSpan)
			{
				_duration = _mediaBox.NaturalDuration.TimeSpan;

				// Configure range slider
				_rangeSlider.Maximum = _duration.TotalSeconds;
				// The selection starts as the whole file; for example, a 90 s file recorded at
				// 14:00:00 shows 14:00:00 and 14:01:30.
				_rangeSlider.HigherValue = _duration.TotalSeconds;
				_rangeSlider.LowerValue = 0;

				// Update time display
				_txtStart.Text = FormatDateTime(_fileStartTime);
				_txtEnd.Text = FormatDateTime(_fileStartTime + _duration);
				_previousStartText = _txtStart.Text;
				_previousEndText = _txtEnd.Text;

				_btnExport.IsEnabled = true;
				UpdateRangeHighlight();
			}
		}

		private void _mediaBox_OnMediaEnded(object sender, RoutedEventArgs e)
		{
			StopPlayback();
		}

		private void _mediaBox_OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			Logger.Error(e.ErrorException);
		}

		#endregion

		#region UI Events

		private void _mediaBox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// The magnifier is shown only when the main window is a MainWindow whose settings
			// enable it; in every other case it is hidden.
			if ((Application.Current.MainWindow as MainWindow)?.DynamicAdvancedSettings?.IsMagnifierArchiveEnabled == true)
				_magnifier.Visibility = Visibility.Visible;
			else
				_magnifier.Visibility = Visibility.Hidden;
		}

		private void RangeSlider_LowerValueChanged(object sender, RoutedEventArgs e)
		{
			if (_rangeSlider == null) return;

			var startTime = TimeSpan.FromSeconds(_rangeSlider.LowerValue);
			var newDateTime = _fileStartTime + startTime;

			_txtStart.Text = FormatDateTime(newDateTime);
			_previousStartText = _txtStart.Text;

			// Debounced seeking - restart timer on each change
			_seekDebounceTimer.Stop();
			_seekDebounceTimer.Start();

			UpdateRangeHighlight();
		}

		private void RangeSlider_HigherValueChanged(object sender, RoutedEventArgs e)
		{
			if (_rangeSlider == null) return;

			var endTime = TimeSpan.FromSeconds(_rangeSlider.HigherValue);
			var newDateTime = _fileStartTime + endTime;

			_txtEnd.Text = FormatDateTime(newDateTime);
			_previousEndText = _txtEnd.Text;
			UpdateRangeHighlight();
		}

		/// <summary>
		/// Places the highlight over the selected part of the track. For example, with width 300,
		/// range 0–100 and thumbs at 20 and 60, left = 6 + 0.2×300 = 66 and width = 0.4×300 = 120.
		/// </summary>
		private void UpdateRangeHighlight()
		{
			if (_rangeSlider == null || _rangeHighlight == null) return;

			var trackWidth = _rangeSlider.ActualWidth;
			// Before layout the width is zero, so the update is skipped; RangeSlider_SizeChanged
			// runs it again later.
			if (trackWidth <= 0) return;

			var range = _rangeSlider.Maximum - _rangeSlider.Minimum;
			if (range <= 0) return;

			var startFraction = (_rangeSlider.LowerValue - _rangeSlider.Minimum) / range;
			var endFraction = (_rangeSlider.HigherValue - _rangeSlider.Minimum) / range;

			// Inset to match track bg (top/bottom margin 4) and rounded end caps (height 12)
			const double radius = 6;
			var left = radius + startFraction * trackWidth;
			var width = (endFraction - startFraction) * trackWidth;

			_rangeHighlight.Margin = new Thickness(left, 0, radius, 0);
			_rangeHighlight.Width = Math.Max(0, width);
		}

		private void RangeSlider_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateRangeHighlight();
		}

		private void BtnPlay_Click(object sender, RoutedEventArgs e)
		{
			if (_isPlaying)
				StopPlayback();
			else
				StartPlayback();
		}

		private void StartPlayback()
		{
			// Playback always restarts from the lower thumb, not from where it was paused.
			_mediaBox.Position = TimeSpan.FromSeconds(_rangeSlider.LowerValue);
			_mediaBox.Volume = 0;
			_mediaBox.Play();
			_isPlaying = true;
			_playTimer.Start();
			UpdatePlayIcon();
		}

		private void StopPlayback()
		{
			_mediaBox.Pause();
			_isPlaying = false;
			_playTimer.Stop();
			UpdatePlayIcon();
		}

		private void PlayTimer_Tick(object sender, EventArgs e)
		{
			// The media itself does not stop at the selection end, so each tick compares the
			// position with the upper thumb.
			var endTime = TimeSpan.FromSeconds(_rangeSlider.HigherValue);
			if (_mediaBox.Position >= endTime)
			{
				StopPlayback();
			}
		}

		private void UpdatePlayIcon()
		{
			var iconKey = _isPlaying ? "appbar_control_stop" : "appbar_control_play";
			// If the resource key is not found, the icon stays as it is.
			var resource = TryFindResource(iconKey) as Visual;
			if (resource != null)
				_playIcon.OpacityMask = new VisualBrush(resource);
		}

		#endregion

		#region Editable Time Fields

		private void TxtStart_LostFocus(object sender, RoutedEventArgs e) => ApplyStartTime();

		/// <summary>
		/// Return commits the typed time and Escape restores the last accepted text; both drop
		/// keyboard focus.
		/// </summary>
		private void TxtStart_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				ApplyStartTime();
				Keyboard.ClearFocus();
			}
			else if (e.Key == Key.Escape)
			{
				_txtStart.Text = _previousStartText;
				Keyboard.ClearFocus();
			}
		}

		private void TxtEnd_LostFocus(object sender, RoutedEventArgs e) => ApplyEndTime();

		private void TxtEnd_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				ApplyEndTime();
				Keyboard.ClearFocus();
			}
			else if (e.Key == Key.Escape)
			{
				_txtEnd.Text = _previousEndText;
				Keyboard.ClearFocus();
			}
		}

		private void ApplyStartTime()
		{
			if (TryParseDateTime(_txtStart.Text, out var dt))
			{
				// Only the typed time of day is used, placed on the recording's date. A negative
				// result means the time is past midnight, so a day is added. For example, start
				// 23:59:00 and typed 00:00:30 gives −23:58:30, then +1 day = 90 s.
				var time = _fileStartTime.Date + dt.TimeOfDay - _fileStartTime;
				if (time < TimeSpan.Zero)
					time += TimeSpan.FromDays(1);
				// The start must lie before the upper thumb; otherwise the text is reverted below.
				if (time.TotalSeconds >= 0 && time.TotalSeconds < _rangeSlider.HigherValue)
				{
					_rangeSlider.LowerValue = time.TotalSeconds;
					_previousStartText = _txtStart.Text;
					// The new start frame is shown only when paused, so running playback is not
					// disturbed.
					if (!_isPlaying)
						_mediaBox.Position = time;
					return;
				}
			}
			_txtStart.Text = _previousStartText;
		}

		private void ApplyEndTime()
		{
			if (TryParseDateTime(_txtEnd.Text, out var dt))
			{
				var time = _fileStartTime.Date + dt.TimeOfDay - _fileStartTime;
				if (time < TimeSpan.Zero)
					time += TimeSpan.FromDays(1);
				// The end must lie after the lower thumb and not past the media duration.
				if (time.TotalSeconds > _rangeSlider.LowerValue && time.TotalSeconds <= _duration.TotalSeconds)
				{
					_rangeSlider.HigherValue = time.TotalSeconds;
					_previousEndText = _txtEnd.Text;
					return;
				}
			}
			_txtEnd.Text = _previousEndText;
		}

		#endregion

		#region Export

		private async void BtnExport_Click(object sender, RoutedEventArgs e)
		{
			if (_duration == TimeSpan.Zero) return;

			var fromTime = TimeSpan.FromSeconds(_rangeSlider.LowerValue);
			var toTime = TimeSpan.FromSeconds(_rangeSlider.HigherValue);

			// Auto-generate filename
			var ext = Path.GetExtension(_filePath);
			var startDt = _fileStartTime + fromTime;
			var endDt = _fileStartTime + toTime;
			// The end part holds only the time, so a clip that crosses midnight carries only its
			// start date in the name.
			var defaultName = $"{startDt:yyyy.MM.dd HH-mm-ss} _ {endDt:HH-mm-ss}{ext}"; // Note its spaced out on both sides of the underscore because windows will remove trailing spaces anyway.

			// Use Clips folder in archive if available, otherwise fall back to old structure
			string outputDir;
			if (!string.IsNullOrEmpty(_archivePath) && Directory.Exists(_archivePath))
			{
				outputDir = Path.Combine(_archivePath, "Clips");
			}
			else
			{
				// Fallback: the Clips folder sits beside the folder that holds the source file,
				// two levels above the file.
				var buildFolder = Path.GetDirectoryName(Path.GetDirectoryName(_filePath));
				outputDir = Path.Combine(buildFolder, "Clips");
			}
			Directory.CreateDirectory(outputDir);
			var outputPath = Path.Combine(outputDir, defaultName);

			if (File.Exists(outputPath))
			{
				var nameNoExt = Path.GetFileNameWithoutExtension(defaultName);
				var counter = 1;
				// Appends " (1)", " (2)" and so on until the name is free, so existing clips are
				// never overwritten.
				while (File.Exists(outputPath))
				{
					outputPath = Path.Combine(outputDir, $"{nameNoExt} ({counter}){ext}");
					counter++;
				}
			}

			// Show progress
			var duration = (toTime - fromTime).TotalSeconds;
			// This return comes after the Clips folder is created but before the UI is disabled.
			if (duration <= 0) return;

			_progressRing.IsActive = true;
			_progressRing.Visibility = Visibility.Visible;
			_mediaBox.Opacity = 0.3;
			_btnExport.IsEnabled = false;
			_btnPlay.IsEnabled = false;
			_rangeSlider.IsEnabled = false;

			var success = false;
			try
			{
				var absPath = Path.GetFullPath(_filePath);
				var ffmpegPath = MediaStreamProcessor.Constants.FFMPEG_ENCODER_PATH;
				// With -ss after -i, ffmpeg decodes and discards frames up to the start point. The
				// video is re-encoded with libopenh264, and -y overwrites the target.
				var args = $"-i \"{absPath}\" -ss {fromTime.TotalSeconds:F3} -t {duration:F3} -codec:v libopenh264 -pix_fmt yuv420p -y \"{outputPath}\"";

				var stderr = await Task.Run(() =>
				{
					var psi = new ProcessStartInfo(ffmpegPath, args)
					{
						CreateNoWindow = true,
						UseShellExecute = false,
						RedirectStandardError = true
					};
					using (var proc = Process.Start(psi))
					{
						// Standard error is read to its end before WaitForExit so a full pipe
						// cannot block ffmpeg.
						var err = proc.StandardError.ReadToEnd();
						proc.WaitForExit();
						if (proc.ExitCode != 0)
							throw new Exception($"FFmpeg export failed (exit {proc.ExitCode}): {err}");
						return err;
					}
				});

				// ffmpeg returns 0 even when it writes nothing
				var outInfo = new FileInfo(outputPath);
				// An exit code of zero is not enough: output under 1024 bytes, or the "Output file
				// is empty" message, also counts as failure, and the partial file is deleted.
				if (!outInfo.Exists || outInfo.Length < 1024
				    || (stderr != null && stderr.IndexOf("Output file is empty", StringComparison.OrdinalIgnoreCase) >= 0))
				{
					try { if (outInfo.Exists) File.Delete(outputPath); } catch { }
					throw new Exception("FFmpeg export produced empty file: " + stderr);
				}

				success = true;

			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				await DialogManager.ShowMessageAsync(this, Properties.Resources.VideoTrimWindow_ExportCompleteTitle, Properties.Resources.VideoTrimWindow_ExportFailed, MessageDialogStyle.Affirmative, new MetroDialogSettings{ AffirmativeButtonText = "OK", ColorScheme = MetroDialogColorScheme.Accented});
			}

			// Reset UI
			_progressRing.IsActive = false;
			_progressRing.Visibility = Visibility.Hidden;
			_mediaBox.Opacity = 1.0;
			// The controls are re-enabled on both success and failure, because every exception is
			// caught above.
			_btnExport.IsEnabled = true;
			_btnPlay.IsEnabled = true;
			_rangeSlider.IsEnabled = true;

			if (success)
			{
				var result = await DialogManager.ShowMessageAsync(this,
					Properties.Resources.VideoTrimWindow_ExportCompleteTitle,
					Properties.Resources.VideoTrimWindow_ExportComplete,
					MessageDialogStyle.AffirmativeAndNegative,
					new MetroDialogSettings
					{
						AffirmativeButtonText = "OK",
						NegativeButtonText = Properties.Resources.VideoTrimWindow_ShowInFolder,
						DefaultButtonFocus = MessageDialogResult.Negative,
						ColorScheme = MetroDialogColorScheme.Accented
					});

				if (result == MessageDialogResult.Negative)
				{
					// The /select switch opens Explorer with the new clip highlighted.
					Process.Start("Explorer.exe", "/select,\"" + outputPath + "\"");
				}
			}

		}
		#endregion

		#region Keyboard & Title Bar

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				Close();
		}

		/// <summary>
		/// Resolves the same Clips folder as the export fallback and creates it, so Explorer opens
		/// an existing folder.
		/// </summary>
		private void BtnOpenClips_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				string clipsDir;
				if (!string.IsNullOrEmpty(_archivePath) && Directory.Exists(_archivePath))
				{
					clipsDir = _archivePath;
				}
				else
				{
					var buildFolder = Path.GetDirectoryName(_filePath);
					// Returns silently when the file path has fewer than two parent folders.
					if (string.IsNullOrEmpty(buildFolder)) return;
					var yearFolder = Path.GetDirectoryName(buildFolder);
					if (string.IsNullOrEmpty(yearFolder)) return;
					clipsDir = yearFolder;
				}
				
				var clipsFolder = Path.Combine(clipsDir, "Clips");

				// Ensure the Clips folder exists
				Directory.CreateDirectory(clipsFolder);

				Process.Start("Explorer.exe", clipsFolder);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}
		private void ApplyRangeSliderColors()
		{
			// ApplyTemplate makes the template parts exist before FindName; if the part is not
			// found, nothing changes.
			_rangeSlider.ApplyTemplate();
			var trackBg = _rangeSlider.Template.FindName("PART_TrackBackground", _rangeSlider) as System.Windows.Controls.Border;
			if (trackBg != null)
				trackBg.Background = System.Windows.Media.Brushes.White;
		}

		private static string FormatDateTime(DateTime dt)
		{
			// Only the time of day is written, so the date is dropped; ApplyStartTime and
			// ApplyEndTime rebuild it from the recording's date.
			return $"{dt.Hour:D2}:{dt.Minute:D2}:{dt.Second:D2}";
		}

		/// <summary>
		/// Accepts "H:mm" or "H:mm:ss" forms in the invariant culture, then falls back to a general
		/// parse. Callers use only TimeOfDay, so any date part is ignored; "14:30" becomes
		/// 14:30:00.
		/// </summary>
		private static bool TryParseDateTime(string text, out DateTime result)
		{
			result = DateTime.MinValue;
			if (string.IsNullOrWhiteSpace(text)) return false;
			text = text.Trim();

			// Also handle "14:30" style (HH:mm)
			if (DateTime.TryParseExact(text, new[] { "HH:mm", "H:mm", "HH:mm:ss", "H:mm:ss" },
				CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
				return true;

			// Try plain parse as fallback
			if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
				return true;

			return false;
		}

		#endregion
	}
}
