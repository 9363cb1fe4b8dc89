/*
 * A pop-up volume slider that a button toggles, which hides when the slider loses focus. After the
 * mouse leaves it, a DispatcherTimer ticking every STEP_DELAY ms keeps the bar fully visible for
 * SOLID_DELAY ms and then fades it by 0.1 opacity per tick until it is hidden. Re-entering the
 * bar, using the wheel or clicking stops the fade and restores full opacity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IpCameraViewer.Control
{
	/// <summary>
	/// Interaction logic for SoundVolume.xaml
	/// </summary>
	public partial class SoundVolume : UserControl
	{
		private DispatcherTimer _hideTimer;
		private DateTime _lostFocusHandled = DateTime.MinValue;
		private int _delayFromStart = 0;

		public const int HIDE_DELAY = 500;
		public const int STEP_DELAY = 50;
		public const int SOLID_DELAY = 500;

		public SoundVolume()
		{
			InitializeComponent();
			
			_hideTimer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, STEP_DELAY),
												DispatcherPriority.Normal, hideTimer_Tick, Dispatcher.CurrentDispatcher );
			_hideTimer.IsEnabled = false;
		}

		private void ShowBar_Click(object sender, RoutedEventArgs e)
		{
			if (soundBar.Visibility == Visibility.Visible)
			{
				soundBar.Visibility = Visibility.Hidden;
			}
			else
			{
				// Within one second after focus loss hid the bar, a click does not reopen it, so a
				// click that arrives just after that hide leaves the bar closed.
				if ((DateTime.Now - _lostFocusHandled).TotalSeconds > 1)
				{
					soundBar.Opacity = 1.0;
					soundBar.Visibility = Visibility.Visible;
				
					_slider.Focus();
				}
			}

			// Clearing the timestamp lets the next click open the bar without waiting.
			_lostFocusHandled = DateTime.MinValue;
			StopTimer();
		}
		
		public double Value
		{
			get => _slider.Value;
			set
			{
				if (_slider.Value != value)
				{
					_slider.Value = value;
				}
			}
		}
		
		public double Maximum => _slider.Maximum;

		public double Minimum => _slider.Minimum;
		
		private void slider_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (soundBar.Visibility == Visibility.Visible)
			{
				// Each wheel notch moves by a tenth of Maximum, whatever the size of Delta: with
				// Maximum 100, one notch changes the value by ±10.
				Value += ((e.Delta) > 0 ? 1 : -1) * (_slider.Maximum / 10.0);
				_slider.Focus();
				StopTimer();
			}
		}

		private void slider_OnLostFocus(object sender, RoutedEventArgs e)
		{
			soundBar.Visibility = Visibility.Hidden;
			_lostFocusHandled = DateTime.Now;
			StopTimer();
		}
		
		public event RoutedPropertyChangedEventHandler<double> VolumeChanged;
		private void Slider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Only real value changes are passed on to VolumeChanged subscribers.
			if (e.NewValue != e.OldValue)
			{
				VolumeChanged?.Invoke(sender, e);
			}
		}
		
		private void hideTimer_Tick( object sender, EventArgs args)
		{
			_delayFromStart += STEP_DELAY;
			// With 50 ms ticks, the bar stays solid for 10 ticks (500 ms), and then about 10 more
			// ticks fade it from 1.0 to 0.
			if (_delayFromStart >= SOLID_DELAY)
			{
				soundBar.Opacity -= 0.1;
				if (soundBar.Opacity <= 0)
				{
					soundBar.Visibility = Visibility.Hidden;
					StopTimer();
				}
			}
		}
		private void Grid_MouseEnter(object sender, MouseEventArgs e)
		{
			StopTimer();
		}

		private void Grid_MouseLeave(object sender, MouseEventArgs e)
		{
			StartTimer();
		}

		private void StopTimer()
		{
			// The counter and opacity are reset only when the timer was running, so the next fade
			// starts from a full, solid bar.
			if (_hideTimer.IsEnabled)
			{
				_hideTimer.Stop();
				_hideTimer.IsEnabled = false;
				_delayFromStart = 0;
				soundBar.Opacity = 1;
			}
		}

		void StartTimer()
		{
			// If the timer is already running, nothing happens, so repeated mouse-leave events do
			// not restart the countdown.
			if (_hideTimer.IsEnabled == false)
			{
				_delayFromStart = 0;
				_hideTimer.IsEnabled = true;
				_hideTimer.Start();
			}
		}
	}
}
