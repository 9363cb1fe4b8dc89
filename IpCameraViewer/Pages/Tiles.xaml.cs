/*
 * Builds and drives the camera wall page, with one TileControl per configured camera in OrderNum
 * order. It switches among Edit, VideoWall, OneToMany and SlideShow layouts and sizes the tiles
 * and the big preview tile to the space left on the page. The UIMode setter is the hub: it
 * normalizes the requested mode through CheckMode, persists it, lays tiles out through
 * UpdateTiles, then reapplies stream quality, sound and the slideshow timer. Selection flows
 * through SelectedTile, which moves the ImageChanged subscription so the big tile mirrors the
 * chosen camera. Two DispatcherTimers auto-hide the toolbar and advance slides, and
 * PrepareToLeavePage undoes the event wiring, stops timers, destroys engines and saves tile order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using IpCameraViewer.Control;
using IpCameraViewer.Tools.Static;
using static IpCameraViewer.Tools.Static.Const;
using Size = System.Windows.Size;
using GongSolutions.Wpf.DragDrop;
using IpCameraViewer.Tools;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace IpCameraViewer.Pages
{
	public partial class Tiles : Page, INotifyPropertyChanged, IDragSource, IDropTarget
	{
		/// <summary>
		/// Backing fields for the size properties. A value of 0 means "not set yet", so the getters
		/// fall back to the default tile size or the service column width. The setters reject NaN,
		/// infinite and non-positive values, so once a field is set it never returns to 0.
		/// </summary>
		private double _tileWidth;
		private double _tileHeight;
		private double _bigTileHeight;
		private double _bigTileWidth;
		private Thickness _tileMargin;
		private double _gridServiceColumnWidth;
		/// <summary>
		/// Written only by the UIMode setter, so every stored mode has already passed through
		/// CheckMode.
		/// </summary>
		private UIMode _mode;
		/// <summary>
		/// Both storyboards are looked up in the page resources by SetupOnLoad. Their Completed
		/// handlers queue UpdateTiles, so tile sizes are recomputed once a toolbar show or hide
		/// animation ends.
		/// </summary>
		private Storyboard _storyBoardHideToolbar;
		private Storyboard _storyBoardShow;
		/// <summary>
		/// _isToolbarHidden records which toolbar storyboard ran last and drives the toggle in
		/// ParentWindow_SwitchToolbarVisibility. _isLeaving is set once PrepareToLeavePage starts;
		/// after that, toolbar ticks and SwitchSound do nothing.
		/// </summary>
		private bool _isToolbarHidden;
		private bool _isLeaving;
		/// <summary>
		/// The toolbar timer is one-shot: its tick stops it and re-arms it only while the mouse is
		/// over the bar. The slideshow timer ticks every 10 ms and mainly advances the progress
		/// bar.
		/// </summary>
		private DispatcherTimer _dispatcherToolbarTimer;
		private DispatcherTimer _dispatcherSlideShowTimer;
		/// <summary>
		/// Start of the current slide interval. SelectNextSlide, TileClick and the UIMode setter
		/// reset it, so the progress bar restarts from zero after each slide change.
		/// </summary>
		private DateTime _dispatcherSlideShowStartTime = DateTime.MinValue;
		private TileControl _selectedTile;
		/// <summary>
		/// Last pointer position relative to the parent window. It is null until the first
		/// MouseMove, so the first move always counts as activity.
		/// </summary>
		private Point? oldMouseLocation = null;
		/// <summary>
		/// Set by PrepareToLeavePage so that Page_Unloaded and the window Closing handler together
		/// tear the page down only once. SetupOnLoad clears it again.
		/// </summary>
		private bool _isPreparingToLeave = false;

		// Drag and Drop
		private TileControl _draggedTile = null;


		/// <summary>
		/// Sets the parent window's idle timestamp to DateTime.MaxValue. The record and sound
		/// buttons write the same value, while Tiles_KeyDown writes the current time.
		/// </summary>
		public Tiles()
		{
			InitializeComponent();
			ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
		}

		/// <summary>
		/// Queues a layout pass on the dispatcher rather than running it inside the Completed
		/// callback. Tiles are then resized after the show animation has reached its final state.
		/// </summary>
		private async void _storyBoardShow_Completed(object sender, EventArgs eventArgs)
		{
			await Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTiles), DispatcherPriority.Normal);
		}

		/// <summary>
		/// Same as the show handler, for the hide animation: a layout pass runs once the toolbar
		/// has finished collapsing.
		/// </summary>
		private async void _storyBoardHideToolbar_Completed(object sender, EventArgs eventArgs)
		{
			await Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTiles), DispatcherPriority.Normal);
		}

		private void Tiles_Loaded(object sender, RoutedEventArgs e)
		{
			// Loaded events that arrive less than RDP_EVENT_TIMEOUT ms after
			// MainWindow.SessionSwitchTime are only logged. Page_Unloaded uses the same window, so
			// a Loaded/Unloaded pair raised around a session switch neither rebuilds nor tears
			// down the live tiles.
			if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
			{
				Monitoring.Logger.DebugOut("!!! RDP Tiles_Loaded return delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);
				return;
			}

			Monitoring.Logger.DebugOut("!!! RDP Tiles_Loaded approve delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);

			if (Application.Current != null)
			{
				// The order matters. LoadTiles fills the list and picks SelectedTile before
				// SetupOnLoad reads the tile counters for button states and creates the timers.
				// UpdateTiles(true) sizes the tiles with a fade-in using the current _mode.
				// CheckStartupOptions runs last because assigning UIMode needs the slideshow timer
				// and re-runs the layout. The list itself fades from 0.01 to 1 over two seconds.
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					LoadTiles();
					SetupOnLoad();
					UpdateTiles(true);
					UpdateMediaStreamPriority();
					CheckStartupOptions();
					ParentWindow?.CheckHddMemoryState(-1);
					_listOfTiles.AnimateUIElementOpacity(0.01, 1, TimeSpan.FromMilliseconds(2000));
				}), DispatcherPriority.Normal);
			}
		}

		/// <summary>
		/// Restarts the stream of each tile that is enabled, not removed and visible; other tiles
		/// are left as they are. An exception from one tile is logged and ends the loop for the
		/// tiles after it.
		/// </summary>
		public void RestartMediaStreams()
		{
			try
			{
				if (_listOfTiles == null || _listOfTiles.Items == null) return;
				foreach (var item in _listOfTiles.Items)
				{
					var tile = item as TileControl;
					if (tile != null && tile.IsConnectionEnabled && !tile.IsRemoved && tile.Visibility == Visibility.Visible)
					{
						tile.RestartMediaStream();
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}


		/// <summary>
		/// Copies the computed enablement and opacity of each mode button onto the toolbar once.
		/// RemoveTile_withAnimation repeats the same copy after a tile disappears, because the
		/// counters behind these properties change.
		/// </summary>
		private void SetupOnLoad()
		{
			_settingsBar.Visibility = ViewModeBarVisibility;
			_buttonOneToMany.IsEnabled = IsOneToManyEnabled;
			_buttonOneToMany.Opacity = OneToManyOpacity;
			_buttonVideoWall.IsEnabled = IsVideoWallEnabled;
			_buttonVideoWall.Opacity = VideoWallOpacity;
			_buttonSlideShow.IsEnabled = IsSlideShowEnabled;
			_buttonSlideShow.Opacity = SlideShowOpacity;
			_buttonSoundSwitch.IsEnabled = IsSoundEnabled;
			_buttonSoundSwitch.Opacity = SoundOpacity;
			// With no visible, enabled tile that has sound, the sound toggle is forced off
			// whatever SoundOnTiles says. Otherwise the saved preference is restored.
			if (TilesWithSoundCounter == 0)
			{
				_buttonSoundSwitch.IsChecked = false;
			}
			else
			{
				_buttonSoundSwitch.IsChecked = Properties.Settings.Default.SoundOnTiles;
			}

			_buttonRecordSwitch.IsEnabled = IsSwitchRecordEnabled;
			_buttonRecordSwitch.Opacity = SwitchRecordOpacity;
			_buttonRecordSwitch.IsChecked = false;

			try
			{
				// Clears the persisted CameraId and Page and saves. A save failure is only logged,
				// so the rest of the setup still runs.
				Properties.Settings.Default.CameraId = 0;
				Properties.Settings.Default.Page = 0;
				Properties.Settings.Default.Save();
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}

			// Every window subscription made here has a matching removal in PrepareToLeavePage. A
			// new subscription must be removed there too, otherwise the window keeps raising it
			// into an abandoned page.
			ParentWindow.Closing += ParentWindow_Closing;
			ParentWindow.PreviewKeyDown += Tiles_KeyDown;


			// The toolbar countdown starts at once, so the toolbar hides TOOLBAR_DELAY seconds
			// after load unless the mouse moves or a key in Tiles_KeyDown restarts the countdown.
			_dispatcherToolbarTimer = new DispatcherTimer(); ;
			_dispatcherToolbarTimer.Tick += dispatcherToolbarTimer_Tick;
			_dispatcherToolbarTimer.Interval = new TimeSpan(0, 0, Const.TOOLBAR_DELAY);
			_dispatcherToolbarTimer.Start();

			_storyBoardHideToolbar = (Storyboard)TryFindResource("_storyBoardHideToolbar");
			_storyBoardHideToolbar.Completed += _storyBoardHideToolbar_Completed;

			_storyBoardShow = (Storyboard)TryFindResource("_storyBoardShow");
			_storyBoardShow.Completed += _storyBoardShow_Completed;

			// The slideshow timer is created disabled; the UIMode setter enables it when SlideShow
			// is entered.
			_dispatcherSlideShowTimer = new DispatcherTimer();
			_dispatcherSlideShowTimer.Tick += dispatcherSlideShowTimer_Tick;
			_dispatcherSlideShowTimer.Interval = new TimeSpan(0, 0, 0, 0, 10);
			_dispatcherSlideShowTimer.IsEnabled = false;

			//restore manual recording state
			if (IsSwitchRecordEnabled && !String.IsNullOrEmpty(Properties.Settings.Default.RecordedCameras))
			{
				// Restores the manual record toggle. It ends checked only if every manual tile
				// (RecordingMode.NONE) is listed in RecordedCameras, because the first unlisted
				// one unchecks it and stops the scan. Example: manual tiles A and B with only A
				// saved: A sets true, then B sets false and breaks.
				foreach (TileControl tile in _listOfTiles.Items)
				{
					if (tile.RecordingMode == RecordingMode.NONE)
					{
						if (!MediaUtils.IsRecordedCamera(tile.CameraId))
						{
							_buttonRecordSwitch.IsChecked = false;
							break;
						}
						_buttonRecordSwitch.IsChecked = true;
					}
				}
				// When the restored toggle is on, the record indicator gets the RecordOn_Button
				// brush so it matches what SwitchRecording shows on start.
				if (_buttonRecordSwitch.IsChecked.GetValueOrDefault())
				{
					_rectVideoRecording.Fill = (SolidColorBrush)TryFindResource("RecordOn_Button");
				}
			}
			// The first appearance comes from the persisted ThumbsSettings. Later changes arrive
			// through AppearanceSettingsChanged, which reads the window's dynamic settings
			// instead.
			ApplyAppearanceSettings(ApplicationProperties.ThumbsSettings.FontName, ApplicationProperties.ThumbsSettings.FontSize,
				ApplicationProperties.ThumbsSettings.Bold, ApplicationProperties.ThumbsSettings.Italic, ApplicationProperties.ThumbsSettings.ForegroundThumb);
			ParentWindow.AppearanceSettingsChanged += ParentWindow_AppearanceSettingsChanged;
			ParentWindow.MainScreenSettingsChanged += ParentWindow_MainScreenSettingsChanged;
			ParentWindow.AdvancedSettingsChanged += ParentWindow_AdvancedSettingsChanged;
			ParentWindow.CameraConnectionPropertiesChanged += ParentWindow_CameraConnectionPropertiesChanged;
			ParentWindow.SwitchToolbarVisibility += ParentWindow_SwitchToolbarVisibility;
			_isPreparingToLeave = false;
		}

		/// <summary>
		/// Picks the start mode in a fixed order. Explicit startup flags come first (VideoWall,
		/// OneToMany, SlideShow), then ThumbsSettings.ViewMode in the same order, then the last
		/// saved UIMode, and Edit otherwise. Each of the first six needs the mode to be enabled by
		/// the tile count and the session to be view-only, user mode, or startup options not yet
		/// used. Example: three active tiles, IsOneToMany set and IsAlreadyUsed false gives
		/// OneToMany. With two tiles OneToMany is disabled, so the later checks decide. Any
		/// exception falls back to Edit.
		/// </summary>
		private void CheckStartupOptions()
		{
			try
			{
			    if (IsVideoWallEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ParentWindow.StartupOptions.IsVideowall)
			    {
			        UIMode = UIMode.VideoWall;
			        return;
			    }

			    if (IsOneToManyEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ParentWindow.StartupOptions.IsOneToMany)
			    {
			        UIMode = UIMode.OneToMany;
			        return;
			    }

			    if (IsSlideShowEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ParentWindow.StartupOptions.IsSlideShow)
			    {
			        UIMode = UIMode.SlideShow;
			        return;
			    }

			    if (IsVideoWallEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ApplicationProperties.ThumbsSettings.ViewMode == UIMode.VideoWall)
			    {
			        UIMode = UIMode.VideoWall;
			        return;
			    }

			    if (IsOneToManyEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ApplicationProperties.ThumbsSettings.ViewMode == UIMode.OneToMany)
			    {
			        UIMode = UIMode.OneToMany;
			        return;
			    }

			    if (IsSlideShowEnabled && (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode ||
			                               !ParentWindow.StartupOptions.IsAlreadyUsed) && ApplicationProperties.ThumbsSettings.ViewMode == UIMode.SlideShow)
			    {
			        UIMode = UIMode.SlideShow;
			        return;
			    }

			    // The saved mode is restored only if at least one non-Edit mode is enabled. Even
			    // then the UIMode setter passes it through CheckMode, which can still change it.
			    if ((IsOneToManyEnabled || IsVideoWallEnabled || IsSlideShowEnabled) && Properties.Settings.Default.UIMode != (int) UIMode.Edit)
			    {
			        UIMode = (UIMode) Properties.Settings.Default.UIMode;
			        return;
			    }

			    UIMode = UIMode.Edit;
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
				UIMode = UIMode.Edit;
			}
		}




		private async void Tiles_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Only the fill-the-space modes react to resizing; Edit uses fixed default tile sizes.
			if (UIMode == UIMode.VideoWall || UIMode == UIMode.OneToMany || UIMode == UIMode.SlideShow)
			{
				// Changes of 3 px or less in both directions are ignored. Small jitter in the page
				// size then does not trigger a full relayout.
				if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 3 || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 3)
				{
					if (Application.Current != null)
					{
						await Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTiles), DispatcherPriority.Normal);
						// Queued after UpdateTiles at the same priority, so stream quality is
						// chosen after the new tile sizes have been assigned.
						await Application.Current.Dispatcher.BeginInvoke(new Action(UpdateMediaStreamPriority), DispatcherPriority.Normal);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the list from ParentWindow.Cameras in OrderNum order. Handlers attached here
		/// are detached in PrepareToLeavePage.
		/// </summary>
		private void LoadTiles()
		{
			try
			{
				_listOfTiles.Items.Clear();
				var num = 0;
				foreach (var camera in ParentWindow.Cameras.OrderBy(c => c.OrderNum))
				{
				    // num counts the enabled tiles already added. A tile falls in the demo range
				    // once num reaches the licensed count. Example with 4 allowed: enabled tiles 1
				    // to 4 see num 0 to 3 and play normally, the fifth sees 4 and is set to demo.
				    // Disabled tiles are never set to demo and do not advance num.
				    bool inDemo = num >= (int)MediaUtils.GetAllowedNumberOfCameras(MainWindow.LicenseEdition);
					var newTile = new TileControl(camera, ParentWindow.StartupOptions.IsUserMode, ParentWindow.StartupOptions.IsViewOnly, ParentWindow.StartupOptions.IsSpaceAllowed);
					_listOfTiles.Items.Add(newTile);
					try
					{
						if (newTile.IsConnectionEnabled)
						{
							// The first enabled tile becomes selected. After that, only the tile
							// whose id equals the saved SelectedCameraId replaces it. The
							// SelectedTile setter also ignores disabled tiles.
							if (SelectedTile == null || !SelectedTile.IsConnectionEnabled || Properties.Settings.Default.SelectedCameraId == newTile.CameraId)
							{
								SelectedTile = newTile;
							}
						}
					}
					catch (Exception ex)
					{
						Monitoring.Logger.Error(ex);
					}
					newTile.TileClicked += Tile_Click;
					newTile.ViewClicked += View_Click;
					newTile.EditClicked += Edit_Click;
					newTile.RemoveClicked += Remove_Click;
					newTile.RecordingsClicked += Recordings_Click;
					newTile.MotionDetected += Tile_MotionDetected;
					newTile.FirstFrameShown += Tile_FirstFrameShown;
					newTile.RemoteAccessNeeded += TileAsksForRemoteAccess;
					newTile.SetDemo(inDemo && newTile.IsConnectionEnabled);
					if (newTile.IsConnectionEnabled)
					{
						num++;
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		/// <summary>
		/// Fires only for the selected tile, because the SelectedTile setter moves this
		/// subscription whenever the selection changes.
		/// </summary>
		private void Tile_ImageChanged(object sender, EventArgs e)
		{
			UpdateBigTileImage();
		}

		/// <summary>
		/// The add-camera frame opens only while the active tile count is below the licensed count.
		/// Otherwise a licensing dialog is shown instead.
		/// </summary>
		private async void AddTile_Click(object sender, EventArgs e)
		{
			if (ActiveTilesCounter < (int)MediaUtils.GetAllowedNumberOfCameras(MainWindow.LicenseEdition))
			{
				ParentWindow.ChangeFrameAsync(Const.Frames.AddCamera);
				return;
			}

			var messageTitle = Properties.Resources.Tiles_LicensingRestrictionsTitle;
			string messageBody;
			if (MainWindow.LicenseEdition == LicenseEdition.Free)
			{
				messageBody = Properties.Resources.Tiles_FreeVersionMessage;
			}
			else
			{
				messageBody = string.Format(Properties.Resources.Tiles_PaidVersionMessage, MainWindow.LicenseEdition,
					(int)MediaUtils.GetAllowedNumberOfCameras(MainWindow.LicenseEdition));
			}

			// The dialog runs synchronously on the UI thread at Send priority, while the handler
			// awaits it from a pool task. An exception while showing it is logged and treated as
			// Canceled.
			var result = await Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
			{
				try
				{
					var r = ParentWindow.ShowDialogSync(messageTitle, messageBody, "Ok",
						$"   {Properties.Resources.MainWindow_Purchase_Button} ➔    ");
					return r;
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}

				return MessageDialogResult.Canceled;
			}, DispatcherPriority.Send));

			// Negative is taken as the purchase button, the second choice passed to
			// ShowDialogSync, and opens the purchase URL through the shell.
			if (result == MessageDialogResult.Negative)
			{
				try
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						Process.Start(new ProcessStartInfo(Properties.Resources.General_PurchasePage_Url) { UseShellExecute = true });
					}, DispatcherPriority.Send);
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}

			}
		}

		private void ImportCamerasTile_Click(object sender, EventArgs e)
		{
			// Clears the CameraProperties cache before the import frame opens.
			CameraProperties.ClearCache();
			ParentWindow.ChangeFrameAsync(Const.Frames.ImportTestCameras);
		}


		private void Tile_Click(object sender, EventArgs e)
		{
			TileClick(sender);
		}

		/// <summary>
		/// Handles tile clicks, slideshow dot clicks and the Return key. Null is ignored. In every
		/// mode, focus goes back to the main frame at the end, so window key handling continues.
		/// </summary>
		private void TileClick(object tileOrTileControl)
		{
			if (tileOrTileControl == null)
				return;
			// In VideoWall and Edit, a click always opens live view for that tile's camera.
			if (UIMode == UIMode.VideoWall || UIMode == UIMode.Edit)
			{
				if (tileOrTileControl is TileControl)
				{
					var id = ((TileControl)tileOrTileControl).CameraId;
					ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, id);
				}
			}
			else if (UIMode == UIMode.OneToMany)
			{
				// In OneToMany, clicking the big tile or the tile already selected opens live view
				// for the selected camera. Clicking any other tile selects it instead.
				if (tileOrTileControl == _tileBig || (SelectedTile != null && SelectedTile.CameraId == ((TileControl)tileOrTileControl).CameraId))
				{
					var id = SelectedTile.CameraId;
					ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, id);
				}
				else if (tileOrTileControl is TileControl)
				{
					SelectedTile = (TileControl)tileOrTileControl;
					try
					{
						if (SelectedTile.ImagePath != null)
						{
							var size = MediaUtils.SizeFromFile(SelectedTile.ImagePath);
							if (size != null)
							{
								// The big tile keeps its width and takes its height from the
								// snapshot's aspect ratio. Example: BigTileWidth 800 and a
								// 1280×720 snapshot give 800 × 0.5625 = 450.
								var newSize = new Size
								{
									Width = BigTileWidth,
									Height = BigTileWidth * ((float)size.Value.Height / (float)size.Value.Width)
								};
								BigTileHeight = newSize.Height;
								NotifyPropertyChanged("BigTileHeight");
								NotifyPropertyChanged("BigTileWidth");
							}
						}
					}
					catch (Exception ex)
					{
						Monitoring.Logger.Error(ex);
					}
				}
			}
			else if (UIMode == UIMode.SlideShow)
			{
				try
				{
					// In SlideShow any click advances to the next slide, whichever dot or tile was
					// clicked. The timer is stopped first and restarted with a fresh start time,
					// so the new slide gets the full SlideShowDelay.
					if (_dispatcherSlideShowTimer != null && _dispatcherSlideShowTimer.IsEnabled)
					{
						_dispatcherSlideShowTimer.Stop();
						_dispatcherSlideShowTimer.IsEnabled = false;
					}
					if (Application.Current != null)
					{
						Application.Current.Dispatcher.Invoke(() =>
						{
							SelectNextSlide();
							UpdateSlideShowDots();
						}, DispatcherPriority.Normal);

					}
					if (_dispatcherSlideShowTimer != null && !_dispatcherSlideShowTimer.IsEnabled)
					{
						_dispatcherSlideShowTimer.IsEnabled = true;
						_dispatcherSlideShowStartTime = DateTime.Now;
						_dispatcherSlideShowTimer.Start();
					}
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}
			}

			ParentWindow._mainFrame.Focus();
		}

		private void View_Click(object sender, EventArgs e)
		{
			// Opens live view for the camera of the tile that raised the event.
			var id = ((TileControl)sender).CameraId;
			ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, id);
		}


		/// <summary>
		/// Selection is the source of everything the big tile shows. The setter ignores null, an
		/// unchanged value and tiles with connection disabled, so a selection can never be cleared
		/// or moved to a disabled camera.
		/// </summary>
		private TileControl SelectedTile
		{
			get { return _selectedTile; }
			set
			{
				if (_selectedTile != value)
				{
					if (value != null && value.IsConnectionEnabled)
					{
						if (_selectedTile != null)
						{
							// The old tile's ImageChanged subscription and its 2 px border are
							// removed before the new tile gets them. Only one tile at a time feeds
							// the big image.
							_selectedTile.ImageChanged -= Tile_ImageChanged;
							_selectedTile.BorderThickness = new Thickness(0);
						}
						_selectedTile = value;
						_tileBig.Title = _selectedTile.CameraName;
						UpdateBigTileImage();
						// The big tile dips to 0.7 opacity over 300 ms and returns to 1 after the
						// swap, which marks the change of camera.
						_tileBig.AnimateUIElementOpacity(1, 0.7, TimeSpan.FromMilliseconds(300));
						_selectedTile.ImageChanged += Tile_ImageChanged;
						_selectedTile.BorderThickness = new Thickness(2);

						// Rotation, reflection and big tile size are get-only properties that read
						// the selected tile, so bindings must be told to read them again.
						NotifyPropertyChanged("SelectedCameraRotateAngle");
						NotifyPropertyChanged("SelectedCameraReflectValueX");
						NotifyPropertyChanged("SelectedCameraReflectValueY");
						NotifyPropertyChanged("BigTileHeight");
						NotifyPropertyChanged("BigTileWidth");

						ParentWindow.SetSelectedCamera(_selectedTile.CameraProperties);
						// Sound follows the selection in OneToMany and SlideShow, and stream
						// quality follows it too; both are refreshed for the new tile.
						UpdateSound();
						_tileBig.AnimateUIElementOpacity(0.7, 1, TimeSpan.FromMilliseconds(300));
						UpdateMediaStreamPriority();
					}
				}
			}
		}

		/// <summary>
		/// Runs on every ImageChanged from the selected tile, but only changes anything in
		/// OneToMany and SlideShow.
		/// </summary>
		private void UpdateBigTileImage()
		{
			if (UIMode != UIMode.OneToMany && UIMode != UIMode.SlideShow)
			{
				return;
			}
			if (Application.Current != null && _selectedTile != null)
			{
				// While the stream is broken or loading, the last good frame is shown in the
				// transparent overlay. A broken-link mark or a progress ring is shown depending on
				// which state the tile is in.
				if (_selectedTile.IsConnectionBroken || _selectedTile.IsConnectionLoading)
				{
					_bigTileImageTransparent.Source = _selectedTile.LastImage;
					_bigTileImage.Visibility = Visibility.Collapsed;
					_bigTileImageTransparent.Visibility = Visibility.Visible;
					_rectImageBroken.Visibility = _selectedTile.IsConnectionBroken ? Visibility.Visible : Visibility.Collapsed;
					_ringProgress.Visibility = _selectedTile.IsConnectionLoading ? Visibility.Visible : Visibility.Collapsed;
					UpdateSlideShowDots();
				}
				else
				{
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						// The visibility swap and dot refresh run only when the live image was
						// collapsed. The dots are therefore rebuilt once per recovery, not on
						// every frame.
						if (_bigTileImage.Visibility == Visibility.Collapsed)
						{
							_bigTileImage.Visibility = Visibility.Visible;
							_bigTileImageTransparent.Visibility = Visibility.Collapsed;
							_ringProgress.Visibility = Visibility.Collapsed;
							_rectImageBroken.Visibility = Visibility.Collapsed;
							UpdateSlideShowDots();
						}
						_bigTileImage.Source = _selectedTile.CurrentImage;
					}), DispatcherPriority.Normal);
				}
			}
		}


		private void Edit_Click(object sender, EventArgs e)
		{
			var id = ((TileControl)sender).CameraId;
			// Opens the settings flyout for this tile's camera on its "Camera" section.
			ParentWindow.SwitchCameraSettingsFlyout(id, "Camera");
		}

		private void Remove_Click(object sender, EventArgs e)
		{
			RemoveTile(sender as TileControl);
		}

		/// <summary>
		/// Asks for confirmation, then removes the camera. Errors, including missing properties,
		/// are shown through ShowError with goToMain and logged. DialogClosed runs in finally on
		/// every path out of the try block.
		/// </summary>
		private async void RemoveTile(TileControl tile)
		{
			if (tile == null)
				return;
			try
			{
				var id = tile.CameraId;
				var settings = CameraProperties.GetInstance(id, true);
				if (settings == null)
				{
					throw new Exception(string.Format(Properties.Resources.LiveView_CameraProperties_Error, id));
				}
				ParentWindow.DialogOpened();
				var confirmationRes = await ParentWindow.ShowDialog(Properties.Resources.Archive_DeleteDialog_Title, string.Format(Properties.Resources.Archive_DeleteDialog_Message, settings.Name));
				if (confirmationRes == MessageDialogResult.Affirmative)
				{
					// TilesCounter counts visible tiles, disabled ones included. When the last one
					// goes, there is no animation and the page is reloaded through the Tiles
					// frame, which rebuilds it with only the add/import tiles.
					var removeLastTile = TilesCounter == 1;
					// The media engine is destroyed before the settings are deleted. The removal
					// animation then runs on a tile that no longer streams.
					tile.DestroyMediaEngine();
					if (!removeLastTile)
					{
						RemoveTile_withAnimation(tile);
						tile.SetEnabled(false);
					}
					await ParentWindow.RemoveCameraFromSettingsAsync(settings.Id);
					await settings.RemoveAsync();
					ParentWindow.UpdateCamerasList();
					// IsRemoved keeps the tile out of the dots, slide order, demo numbering and
					// saved ordering, even while the animation still shows it.
					tile.IsRemoved = true;

					if (removeLastTile)
					{
						ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);
					}
				}
			}
			catch (Exception ex)
			{
				ParentWindow.ShowError(ex.Message, goToMain: true);
				Monitoring.Logger.Error(ex);
			}
			finally
			{
				ParentWindow.DialogClosed();
			}
		}

		/// <summary>
		/// Fades the tile to 0.1 opacity and shrinks it to 1×1 px over 600 ms. Begin(tile, true)
		/// resolves the target names in the tile's own scope.
		/// </summary>
		private void RemoveTile_withAnimation(TileControl tile)
		{
			var duration = new Duration(new TimeSpan(0, 0, 0, 0, 600));

			var doubleanimation1 = new DoubleAnimation();
			doubleanimation1.From = 1;
			doubleanimation1.To = 0.1;
			doubleanimation1.Duration = duration;

			var doubleanimation2 = new DoubleAnimation();
			doubleanimation2.From = tile.Width;
			doubleanimation2.To = 1;
			doubleanimation2.Duration = duration;

			var doubleanimation3 = new DoubleAnimation();
			doubleanimation3.From = tile.Height;
			doubleanimation3.To = 1;
			doubleanimation3.Duration = duration;

			var storyboard1 = new Storyboard();
			storyboard1.Children.Add(doubleanimation1);
			Storyboard.SetTargetName(doubleanimation1, tile.Name);
			Storyboard.SetTargetProperty(doubleanimation1, new PropertyPath(OpacityProperty));
			storyboard1.Children.Add(doubleanimation2);
			Storyboard.SetTargetName(doubleanimation2, tile.Name);
			Storyboard.SetTargetProperty(doubleanimation2, new PropertyPath(WidthProperty));
			storyboard1.Children.Add(doubleanimation3);
			Storyboard.SetTargetName(doubleanimation3, tile.Name);
			Storyboard.SetTargetProperty(doubleanimation3, new PropertyPath(HeightProperty));
			storyboard1.Completed += (obj, args) =>
			{
				// Once collapsed and removed, the first remaining visible, enabled tile is offered
				// as the selection. If it is already selected, the setter does nothing.
				tile.Visibility = Visibility.Collapsed;
				_listOfTiles.Items.Remove(tile);
				foreach (var item in _listOfTiles.Items)
				{
					var t = item as TileControl;
					if (t != null && t.Visibility == Visibility.Visible && t.IsConnectionEnabled)
					{
						SelectedTile = (TileControl)t;
						break;
					}
				}
				_buttonOneToMany.IsEnabled = IsOneToManyEnabled;
				_buttonOneToMany.Opacity = OneToManyOpacity;
				_buttonVideoWall.IsEnabled = IsVideoWallEnabled;
				_buttonVideoWall.Opacity = VideoWallOpacity;
				_buttonSlideShow.IsEnabled = IsSlideShowEnabled;
				_buttonSlideShow.Opacity = SlideShowOpacity;
				_buttonSoundSwitch.IsEnabled = IsSoundEnabled;
				_buttonSoundSwitch.Opacity = SoundOpacity;
				if (TilesWithSoundCounter == 0)
				{
					_buttonSoundSwitch.IsChecked = false;
				}
				// Reassigning the mode re-runs the whole setter even when the value is unchanged.
				// CheckMode may also change the mode because the count dropped, for example
				// VideoWall with one active tile left becomes Edit.
				UIMode = CheckMode(UIMode);
				if (Application.Current != null)
				{
					// Demo flags are renumbered so a camera past the licensed count can leave demo
					// mode once another is gone.
					Application.Current.Dispatcher.Invoke(new Action(UpdateTilesDemo), DispatcherPriority.Normal);
				}
				if (Application.Current != null)
				{
					Application.Current.Dispatcher.Invoke(new Action(UpdateTiles), DispatcherPriority.Normal);
				}
			};
			storyboard1.Begin((FrameworkElement)tile, true);
		}


		private void TileAsksForRemoteAccess(object sender, EventArgs e)
		{
			ParentWindow.RemoteAccessNeeded_ShowDialog();
		}

		/// <summary>
		/// Reacts to motion on one tile. The schedule gate passes when no recording schedule is set
		/// or the current time is allowed by it. Beeps follow the camera's own setting.
		/// </summary>
		private void Tile_MotionDetected(object sender, MotionDetectedEventArgs e)
		{
			try
			{
				var tile = sender as TileControl;
				if (tile != null)
				{
					bool isScheduleSet = !tile.CameraProperties.IsRecordingScheduleSet ||
										 MediaUtils.IsDateTimeAllowed(tile.CameraProperties.RecordingSchedule, DateTime.Now);
					if (isScheduleSet && tile.CameraProperties.IsBeepOnMotion)
					{
						MediaUtils.PlayBeep();
					}

					// In motion-detection adjust mode, the window-wide blinking and remote-notify
					// flags apply; otherwise the camera's own flags do. Remote notification also
					// needs IsRemoteAccessAllowed.
					bool isBlinkingSet = isScheduleSet && ((ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.IsBlinkingOnMotion) ||
										!ParentWindow.IsMotionDetectionAdjustMode && tile.CameraProperties.IsBlinkingOnMotion);
					if (isBlinkingSet)
					{
						tile.AnimateMotionDetected();
					}

					bool isAnyRemoteSet = isScheduleSet && ParentWindow.IsRemoteAccessAllowed &&
										  ((ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.IsNotifyRemotlyOnMotion) ||
										   !ParentWindow.IsMotionDetectionAdjustMode &&
										   tile.CameraProperties.IsNotifyRemotlyOnMotion);
					if (isAnyRemoteSet) ParentWindow.NotifyAboutMotionDetected(tile.CameraId, e.BitmapSourceValue, e.CountorsValue, tile.CameraRotateAngle, tile.isCameraReflect);

					// Saving the event image depends only on the camera setting, not on the
					// schedule gate.
					if (tile.CameraProperties.IsSaveImageOnMotion) ParentWindow.SaveEventImage(tile.CameraId, e.BitmapSourceValue, e.CountorsValue,
						tile.CameraRotateAngle, tile.isCameraReflect, DateTime.Now);
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}


		/// <summary>
		/// Runs when a tile's stream produces its first frame. Stream quality and sound are
		/// rebalanced, then recording starts if the tile should be recording.
		/// </summary>
		private async void Tile_FirstFrameShown(object sender, EventArgs e)
		{
			try
			{
				if (Application.Current != null)
				{
					Application.Current?.Dispatcher.Invoke(new Action(UpdateMediaStreamPriority), DispatcherPriority.Normal);
					Application.Current?.Dispatcher.Invoke(new Action(UpdateSound), DispatcherPriority.Normal);
					var tile = sender as TileControl;
					if (tile != null && tile.Visibility == Visibility.Visible && tile.IsConnectionEnabled)
					{
						var cameraProperties = tile.CameraProperties;
						var recorder = tile.MediaEngine?.VideoRecorder;
						if (cameraProperties == null)
						{
							return;
						}
						// Recording starts in two cases. Continuous-mode cameras start inside
						// their schedule, or always when they have none. Manual-mode cameras start
						// when a recorder exists and is idle, and the tile's own flag, the global
						// record toggle or the saved RecordedCameras list asks for it.
						if (tile.RecordingMode == RecordingMode.CONTINUE &&
							(!cameraProperties.IsRecordingScheduleSet ||
							 MediaUtils.IsDateTimeAllowed(cameraProperties.RecordingSchedule, DateTime.Now))
						   ||
						  tile.RecordingMode == RecordingMode.NONE && recorder != null &&
						 !recorder.IsVideoRecorded && (tile.IsVideoRecordOn || (_buttonRecordSwitch.IsChecked.GetValueOrDefault() || MediaUtils.IsRecordedCamera(tile.CameraId))))
						{
							await tile.StartRecordingAsync();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}


		/// <summary>
		/// Same demo numbering as LoadTiles, but removed tiles are skipped. Example with 2 allowed:
		/// after the first of A, B, C is removed, B and C both become non-demo.
		/// </summary>
		private void UpdateTilesDemo()
		{
			try
			{
				var num = 0;
				foreach (var item in _listOfTiles.Items)
				{
					bool inDemo = (num >= (int)MediaUtils.GetAllowedNumberOfCameras(MainWindow.LicenseEdition));
					var t = item as TileControl;
					if (!t.IsRemoved && t.IsConnectionEnabled)
					{
						t.SetDemo(inDemo);
						num++;
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		private void Recordings_Click(object sender, EventArgs e)
		{
			var id = ((TileControl)sender).CameraId;
			ParentWindow.ChangeFrameAsync(Const.Frames.Archive, id);
		}

		/// <summary>
		/// Returns null when there is no application or the caller is not on the UI thread. Most
		/// members use it without a null check, so they must run on the UI thread.
		/// </summary>
		private MainWindow ParentWindow
		{
			get
			{
				var app = Application.Current;
				if (app == null) return null;
				if (app.Dispatcher != null && !app.Dispatcher.CheckAccess()) return null;
				return app.MainWindow as MainWindow;
			}
		}

		public UIMode UIMode
		{
			get
			{
				return _mode;
			}
			set
			{
				// CheckMode reads UIMode, which still returns the old _mode at this point, so the
				// result can depend on the mode being left.
				_mode = CheckMode(value);
				try
				{
					Properties.Settings.Default.UIMode = (int)_mode;
					Properties.Settings.Default.Save();
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}
				_tileAddNewCamera.Visibility = (_mode == UIMode.Edit ? Visibility.Visible : Visibility.Collapsed);
				// The import tile is offered only in Edit with no visible tiles; the add-camera
				// tile appears in Edit whenever that mode is active.
				_tileImportCameras.Visibility = (_mode == UIMode.Edit && TilesCounter == 0 ? Visibility.Visible : Visibility.Collapsed);
				_buttonEditMode.IsChecked = (_mode == UIMode.Edit);
				_buttonOneToMany.IsChecked = (_mode == UIMode.OneToMany);
				_buttonVideoWall.IsChecked = (_mode == UIMode.VideoWall);
				_buttonSlideShow.IsChecked = (_mode == UIMode.SlideShow);
				if (Application.Current != null)
				{
					// The layout pass runs before the big tile and the streams are touched, so the
					// sizes below are already current.
					Application.Current.Dispatcher.Invoke(new Action(() => UpdateTiles(false)), DispatcherPriority.Normal);
				}

				// Whenever the big tile is shown, it starts from 0.3 opacity and fades in through
				// AnimateTileOpacity. It is shown only in OneToMany and SlideShow.
				float opacityStart = 0.3f;
				if (_tileBig.Visibility == Visibility.Visible)
				{
					_tileBig.AnimateUIElementOpacity(_tileBig.Opacity, opacityStart, TimeSpan.FromMilliseconds(300));
				}
				else
				{
					_tileBig.Opacity = opacityStart;
				}
				var visibility = (_mode == UIMode.OneToMany || _mode == UIMode.SlideShow) ? Visibility.Visible : Visibility.Collapsed;
				_tileBig.Opacity = opacityStart;
				_tileBig.Visibility = visibility;
				if (visibility == Visibility.Visible)
				{
					if (Application.Current != null)
					{
						Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							_tileBig.AnimateTileOpacity(opacityStart);
						}), DispatcherPriority.Normal);
					}
				}

				UpdateMediaStreamPriority();

				if (_dispatcherSlideShowTimer != null)
				{
					// Entering SlideShow restarts the timer with a fresh start time. Leaving it
					// stops the timer, so no slide changes happen in other modes.
					if (_mode == UIMode.SlideShow)
					{
						_dispatcherSlideShowTimer.IsEnabled = true;
						_dispatcherSlideShowStartTime = DateTime.Now;
						_dispatcherSlideShowTimer.Start();
					}
					else if (_dispatcherSlideShowTimer.IsEnabled)
					{
						_dispatcherSlideShowTimer.Stop();
						_dispatcherSlideShowTimer.IsEnabled = false;
					}
				}
				UpdateSound();
				// These three bindings are computed from the mode and have no other change
				// notification.
				NotifyPropertyChanged("ListOfTilesVisibility");
				NotifyPropertyChanged("SlideShowDotsVisibility");
				NotifyPropertyChanged("TileBigColumn");
			}
		}

		/// <summary>
		/// Turns a requested mode into one the active tile count supports. One active tile forces
		/// Edit for any other mode. With two active tiles OneToMany becomes VideoWall, or SlideShow
		/// when the current mode is already VideoWall. Example: two cameras in VideoWall, PageDown
		/// requests OneToMany and lands on SlideShow. Other counts, zero included, leave the mode
		/// unchanged.
		/// </summary>
		private UIMode CheckMode(UIMode mode)
		{
			if (ActiveTilesCounter == 1 && (mode == UIMode.OneToMany || mode == UIMode.VideoWall || mode == UIMode.SlideShow))
			{
				mode = UIMode.Edit;
			}
			if (ActiveTilesCounter == 2 && mode == UIMode.OneToMany)
			{
				if (UIMode == UIMode.VideoWall)
				{
					mode = UIMode.SlideShow;
				}
				else
				{
					mode = UIMode.VideoWall;
				}
			}
			return mode;
		}

		/// <summary>
		/// Sets BestQuality for the selected camera in OneToMany and SlideShow, and for any tile
		/// wider than TILE_SMALL_WIDTH; every other tile gets Performance. Nothing changes while no
		/// tile is selected.
		/// </summary>
		private void UpdateMediaStreamPriority()
		{
			foreach (var o in _listOfTiles.Items)
			{
				if (o is TileControl)
				{
					var tile = o as TileControl;
					if (tile != null && _selectedTile != null)
					{
						if ((tile.CameraId == _selectedTile.CameraId && (_mode == UIMode.OneToMany || _mode == UIMode.SlideShow))
							 || tile.ActualWidth > Const.TILE_SMALL_WIDTH)
						{
							tile.QualityMode = QualityMode.BestQuality;
						}
						else
						{
							tile.QualityMode = QualityMode.Performance;
						}
					}
				}
			}
		}

		/// <summary>
		/// Parameterless overload so the layout pass can be queued as a plain Action.
		/// </summary>
		private void UpdateTiles()
		{
			UpdateTiles(false);
		}

		/// <summary>
		/// Sets tile, big tile and service column sizes for the current mode, then pushes them and
		/// the mode to every tile. needAnimateFadeIn is true only on page load.
		/// </summary>
		private void UpdateTiles(bool needAnimateFadeIn)
		{
			try
			{
				try
				{
					if (UIMode == UIMode.OneToMany || UIMode == UIMode.VideoWall)
					{
						if (UIMode == UIMode.OneToMany)
						{
							// The service column takes two thirds of the page width, rounded up
							// per third. Example: ActualWidth 1200 gives 2 × 400 = 800, minus the
							// big tile's horizontal margins. The height starts at 2/3 of that
							// width and is then replaced by the selected snapshot's aspect ratio.
							GridServiceColumnWidth = 2 * Math.Ceiling(ActualWidth / 3);
							double margins = _tileBig.Margin.Left + _tileBig.Margin.Right;
							if (GridServiceColumnWidth > margins)
							{
								BigTileWidth = GridServiceColumnWidth - margins;
							}
							else BigTileWidth = GridServiceColumnWidth;
							BigTileHeight = BigTileWidth * 2 / 3;

							try
							{
								if (SelectedTile != null && SelectedTile.ImagePath != null)
								{
									FileInfo fileInfo = new FileInfo(SelectedTile.ImagePath);
									if (fileInfo.Exists && fileInfo.Length > 0)
									{
										if (SelectedTile.ImagePath != null)
										{
											var size = MediaUtils.SizeFromFile(SelectedTile.ImagePath);
											if (size != null)
											{
												var newSize = new Size
												{
													Width = BigTileWidth,
													Height = BigTileWidth * ((float)size.Value.Height / (float)size.Value.Width)
												};
												BigTileHeight = newSize.Height;
												NotifyPropertyChanged("BigTileHeight");
												NotifyPropertyChanged("BigTileWidth");
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								Monitoring.Logger.Error(ex);
							}
						}
						else
						{
							GridServiceColumnWidth = 0;
						}
						if (ParentWindow.DynamicMainScreenSettings.IsTileWidthAutoCalc)
						{
							var newScreenSize = ScreenSize;
							double widthRatio = 3;
							double heightRatio = 2;

							// Counts how many visible tiles share each snapshot aspect ratio
							// (height / width, rounded to three places). Example: 1920×1080 and
							// 1280×720 both give 0.563. Tiles without a readable, non-empty
							// snapshot file are skipped.
							var similarSizes = new Dictionary<double, int>();
							foreach (var item in _listOfTiles.Items)
							{
								if (item is TileControl)
								{
									var tile = (TileControl)item;
									if (tile.Visibility == Visibility.Visible && tile.ImagePath != null)
									{
										try
										{
											FileInfo fileInfo = new FileInfo(tile.ImagePath);
											if (fileInfo.Exists && fileInfo.Length > 0)
											{
												var originalThumbSize = MediaUtils.SizeFromFile(tile.ImagePath);
												if (originalThumbSize != null)
												{
													double ratio = Math.Round((double)((float)originalThumbSize.Value.Height / (float)originalThumbSize.Value.Width), 3, MidpointRounding.AwayFromZero);
													if (similarSizes.ContainsKey(ratio))
													{
														similarSizes[ratio] += 1;
													}
													else
													{
														similarSizes.Add(ratio, 1);
													}
												}
											}
										}
										catch (Exception ex)
										{
											Monitoring.Logger.Error(ex);
										}
									}
								}
							}
							// The most common ratio wins, and the strict > keeps the first one
							// reached on a tie. With no snapshots the 3:2 default stays.
							int max = 0;
							foreach (var item in similarSizes)
							{
								if (item.Value > max)
								{
									max = item.Value;
									heightRatio = item.Key;
									widthRatio = 1;
								}
							}

							var newSize = MediaUtils.CountTileSize(newScreenSize.Width, newScreenSize.Height, widthRatio, heightRatio, ActiveTilesCounter);
							// The width reduction scales with the aspect. Example: ratio 0.563
							// gives k = 0.563, so width drops by about 5.33 and height by 3. The
							// 3:2 default gives k = 2/3 and a width drop of 4.5. k is forced to 1
							// when a ratio is 0.
							var k = widthRatio == 0 ? 1 : heightRatio / widthRatio;
							k = k == 0 ? 1 : k;
							TileWidth = newSize.Width - 3 / k;
							TileHeight = newSize.Height - 3;
						}
						else
						{
							TileWidth = ParentWindow.DynamicMainScreenSettings.TileWidth;
							TileHeight = ParentWindow.DynamicMainScreenSettings.TileHeight;
						}
						TileMargin = new Thickness(0);
					}
					else if (UIMode == UIMode.SlideShow)
					{
						// The slideshow has no service column; the big tile takes the whole area
						// ScreenSize reports.
						GridServiceColumnWidth = 0;
						var newSize = ScreenSize;
						BigTileWidth = newSize.Width;
						BigTileHeight = newSize.Height;
						UpdateSlideShowDots();
					}
					else
					{
						// Edit mode uses fixed default tile sizes and margins, and a service
						// column one default tile wide.
						TileWidth = Const.DEFAULT_TILE_WIDTH;
						TileHeight = Const.DEFAULT_TILE_HEIGHT;
						TileMargin = new Thickness(Const.DEFAULT_TILE_MARGIN);
						GridServiceColumnWidth = Const.DEFAULT_TILE_WIDTH;
					}
					_gridPageContent.Visibility = Visibility.Visible;
					foreach (var item in _listOfTiles.Items)
					{
						if (item is TileControl)
						{
							((TileControl)item).TileWidth = TileWidth;
							((TileControl)item).TileHeight = TileHeight;
							((TileControl)item).TileMargin = TileMargin;
							// Only the first layout after load fades each tile in from 0.3.
							if (needAnimateFadeIn)
							{
								var currentTile = ((TileControl)item)._tile;
								currentTile.AnimateTileOpacity(0.3);
							}
							((TileControl)item).UIMode = UIMode;
						}
					}
					// The selection border is drawn only in OneToMany.
					if (SelectedTile != null)
					{
						if (UIMode == UIMode.OneToMany)
						{
							SelectedTile.BorderThickness = new Thickness(2);
						}
						else
						{
							SelectedTile.BorderThickness = new Thickness(0);
						}
					}
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}
			}
			finally
			{
				// The content grid is made visible and opaque even when the layout pass throws, so
				// the page never stays hidden.
				_gridPageContent.Opacity = 1;
				_gridPageContent.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Space left for the tile list: page size minus the service column and both sets of
		/// margins, clamped at 0. Example: width 1920 with an 800 column and no margins gives 1120.
		/// </summary>
		public Size ScreenSize
		{
			get
			{
				var w = ActualWidth - GridServiceColumnWidth -
					_listOfTiles.Margin.Left - _listOfTiles.Margin.Right - Margin.Left - Margin.Right;
				if (w < 0)
				{
					w = 0;
				}
				var h = ActualHeight - _listOfTiles.Margin.Top - _listOfTiles.Margin.Bottom - Margin.Top - Margin.Bottom;
				if (h < 0)
				{
					h = 0;
				}
				return new Size(w, h);
			}
		}

		/// <summary>
		/// Rebuilds every dot from scratch on each call. There is one dot per non-removed, enabled
		/// tile, in the same OrderNum order SelectNextSlide walks, so dot position matches slide
		/// order.
		/// </summary>
		public void UpdateSlideShowDots()
		{
			try
			{
				var colorBorder = (SolidColorBrush)new BrushConverter().ConvertFrom("#E9EDEF");
				var colorFill = (SolidColorBrush)new BrushConverter().ConvertFrom("#4C87B9");

				Size dotEllipseSize = new Size(15, 15);

				_panelDots.Children.Clear();
				foreach (var item in _listOfTiles.Items.Cast<TileControl>().OrderBy(t => t.OrderNum))
				{
					var newTile = item as TileControl;

					if (newTile != null && !newTile.IsRemoved && newTile.IsConnectionEnabled)
					{
						// Broken or loading cameras get dim dots at 0.3 opacity.
						Ellipse el = new Ellipse
						{
							Height = dotEllipseSize.Height,
							Width = dotEllipseSize.Width,
							Margin = new Thickness(dotEllipseSize.Width, 0, 0, 0),
							Cursor = Cursors.Hand,
							Opacity = (newTile.IsConnectionBroken || newTile.IsConnectionLoading) ? 0.3 : 0.9
						};
						// The selected camera's dot is filled with the accent colour and ringed in
						// the light colour; other dots are plain light discs.
						if (SelectedTile != newTile)
						{
							el.StrokeThickness = 6;
							el.Fill = colorBorder;
							el.Stroke = Brushes.Transparent;
						}
						else
						{
							el.StrokeThickness = 3;
							el.Fill = colorFill;
							el.Stroke = colorBorder;
						}
						el.MouseDown += SlideShowDot_MouseDown;
						_panelDots.Children.Add(el);
					}
				}

			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		/// <summary>
		/// Halving the ellipse gives short click feedback. The dots are rebuilt as the slide
		/// advances, so the shrunken ellipse does not stay.
		/// </summary>
		private void SlideShowDot_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Ellipse el = (Ellipse)sender;
			el.Width = el.ActualWidth / 2;
			el.Height = el.ActualHeight / 2;
			Tile_Click(sender, e);
		}

		/// <summary>
		/// Visible tiles, disabled ones included. A tile being removed still counts until its
		/// animation collapses it.
		/// </summary>
		public int TilesCounter
		{
			get
			{
				var c = 0;
				foreach (var item in _listOfTiles.Items)
				{
					var tileControl = item as TileControl;
					if (tileControl != null && tileControl.Visibility == Visibility.Visible)
					{
						c++;
					}
				}
				return c;
			}
		}

		/// <summary>
		/// Visible tiles with connection enabled. This is the count behind the licence check, the
		/// mode enablement and CheckMode.
		/// </summary>
		public int ActiveTilesCounter
		{
			get
			{
				var c = 0;
				foreach (var item in _listOfTiles.Items)
				{
					var tileControl = item as TileControl;
					if (tileControl != null && tileControl.Visibility == Visibility.Visible && tileControl.IsConnectionEnabled)
					{
						c++;
					}
				}
				return c;
			}
		}

		/// <summary>
		/// Active tiles that also report sound. At zero, the sound toggle is forced off and
		/// disabled.
		/// </summary>
		public int TilesWithSoundCounter
		{
			get
			{
				var c = 0;
				foreach (var item in _listOfTiles.Items)
				{
					var tileControl = item as TileControl;
					if (tileControl != null && tileControl.Visibility == Visibility.Visible && tileControl.IsConnectionEnabled && tileControl.IsSoundAvailable)
					{
						c++;
					}
				}
				return c;
			}
		}

		/// <summary>
		/// Active tiles in manual recording mode, the only ones the global record toggle affects.
		/// </summary>
		public int TilesWithManualRecordCounter
		{
			get
			{
				var c = 0;
				foreach (var item in _listOfTiles.Items)
				{
					var tileControl = item as TileControl;
					if (tileControl != null && tileControl.Visibility == Visibility.Visible && tileControl.IsConnectionEnabled && tileControl.RecordingMode == RecordingMode.NONE)
					{
						c++;
					}
				}
				return c;
			}
		}


		public double TileWidth
		{
			get
			{
				if (_tileWidth == 0)
				{
					return Const.DEFAULT_TILE_WIDTH;
				}
				else
					return _tileWidth;
			}
			set
			{
				// Invalid widths are ignored rather than stored, so a failed layout calculation
				// keeps the previous size.
				if (Double.IsNaN(value) || value <= 0 || Double.IsInfinity(value))
				{
					return;
				}
				_tileWidth = value;
				// The add and import tiles are not TileControls, so they are sized here directly
				// instead of in the UpdateTiles loop.
				_tileAddNewCamera.Width = _tileWidth;
				_tileImportCameras.Width = _tileWidth;
				NotifyPropertyChanged("TileContentWidth");
			}
		}

		/// <summary>
		/// Tile width minus a 9 px inset, or the full width when that would not be positive.
		/// Example: 200 gives 191, and 5 stays 5.
		/// </summary>
		public double TileContentWidth
		{
			get
			{
				var w = TileWidth - 9;
				if (w > 0)
					return w;
				return TileWidth;
			}
		}

		public double TileHeight
		{
			get
			{
				if (_tileHeight == 0)
				{
					return Const.DEFAULT_TILE_HEIGHT;
				}
				else
					return _tileHeight;
			}
			set
			{
				if (Double.IsNaN(value) || value <= 0 || Double.IsInfinity(value))
				{
					return;
				}
				_tileHeight = value;
				_tileAddNewCamera.Height = _tileHeight;
				_tileImportCameras.Height = _tileHeight;
				NotifyPropertyChanged("TileContentHeight");
			}
		}

		/// <summary>
		/// Tile height minus 3 px, with the same non-positive fallback as the width.
		/// </summary>
		public double TileContentHeight
		{
			get
			{
				var h = TileHeight - 3;
				if (h > 0)
					return h;
				return TileHeight;
			}
		}

		/// <summary>
		/// Until a width is stored, the service column's ActualWidth is used.
		/// </summary>
		public double BigTileWidth
		{
			get
			{
				if (_bigTileWidth == 0)
				{
					return _gridColumn1.ActualWidth;
				}
				else
					return _bigTileWidth;
			}
			set
			{
				if (Double.IsNaN(value) || value <= 0 || Double.IsInfinity(value))
				{
					return;
				}
				_bigTileWidth = value;
				_tileBig.Width = _bigTileWidth;
				_bigTileImage.Width = _bigTileWidth;
				NotifyPropertyChanged("BigTileWidth");
			}
		}

		public double BigTileHeight
		{
			get
			{
				// Until a height is stored it is 2/3 of the column width, for example 900 gives
				// 600, which matches the 3:2 default in UpdateTiles.
				if (_bigTileHeight == 0)
				{
					return _gridColumn1.ActualWidth * 2 / 3;
				}
				else
					return _bigTileHeight;
			}
			set
			{
				if (Double.IsNaN(value) || value <= 0 || Double.IsInfinity(value))
				{
					return;
				}
				_bigTileHeight = value;
				_tileBig.Height = _bigTileHeight;
				_bigTileImage.Height = _bigTileHeight;
				NotifyPropertyChanged("BigTileHeight");
			}
		}

		/// <summary>
		/// The add and import tiles get one extra pixel on the left, top and bottom, but not on the
		/// right.
		/// </summary>
		public Thickness TileMargin
		{
			get
			{
				return _tileMargin;
			}
			set
			{
				_tileMargin = value;
				var temporaryList = new List<Tile> { _tileImportCameras, _tileAddNewCamera };
				temporaryList.ForEach(t =>
				{
					t.Margin = new Thickness(_tileMargin.Left + 1, _tileMargin.Top + 1,
					_tileMargin.Right, _tileMargin.Bottom + 1);
				});
			}
		}

		public double GridServiceColumnWidth
		{
			get
			{
				return _gridServiceColumnWidth;
			}
			set
			{
				_gridServiceColumnWidth = value;
				// Drives grid column 1 directly; 0 collapses the column.
				_gridColumn1.Width = new GridLength(value);
			}
		}

		public Visibility ListOfTilesVisibility
		{
			get
			{
				if (UIMode == UIMode.SlideShow)
					return Visibility.Collapsed;
				else return Visibility.Visible;
			}
		}

		public Visibility SlideShowDotsVisibility
		{
			get
			{
				if (UIMode == UIMode.SlideShow)
					return Visibility.Visible;
				else return Visibility.Collapsed;
			}
		}

		/// <summary>
		/// In SlideShow the big tile moves to column 1; in other modes it sits in column 0.
		/// </summary>
		public int TileBigColumn
		{
			get
			{
				if (UIMode == UIMode.SlideShow)
					return 1;
				else return 0;
			}
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			Monitoring.Logger.DebugOut("!!! Page_Unloaded() event called");
			// Same session-switch window as Tiles_Loaded; inside it the page is not torn down.
			if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
			{
				Monitoring.Logger.DebugOut("!!! RDP Tiles.Page_Unloaded return delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);
				return;
			}
			Monitoring.Logger.DebugOut("!!! RDP Tiles.Page_Unloaded approve delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);

			PrepareToLeavePage();
		}

		private void ParentWindow_Closing(object sender, EventArgs e)
		{
			// When closing only sends the app to the tray, the page stays live. It is torn down
			// when tray-on-close is off or the close comes from the tray.
			if (!ApplicationProperties.AdvancedSettings.SystemTrayOnClose.GetValueOrDefault() || ParentWindow.IsClosedFromSystemTray)
			{
				PrepareToLeavePage();
			}
		}

		/// <summary>
		/// Same work as CheckCamerasOrder, run on a pool task.
		/// </summary>
		private Task CheckCamerasOrderAsync(IList<(long id, int order)> camerasToSave)
		{
			return Task.Run(() => CheckCamerasOrder(camerasToSave));
		}

		/// <summary>
		/// Writes and saves each new OrderNum. An exception is logged and ends the loop for the
		/// remaining cameras.
		/// </summary>
		private void CheckCamerasOrder(IList<(long id, int order)> camerasToSave)
		{
			try
			{
				foreach (var cameraToSave in camerasToSave)
				{
					var cameraId = cameraToSave.id;
					var newOrderNum = cameraToSave.order;
					var settings = CameraProperties.GetInstance(cameraId, true);
					if (settings != null)
					{
						settings.OrderNum = newOrderNum;
						settings.Save();
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		/// <summary>
		/// Finishes recordings one tile at a time, each awaited before the next. Only tiles with
		/// IsVideoRecordOn and an engine are touched.
		/// </summary>
		private async Task StopVideoRecording()
		{
			for (int i = 0; i < _listOfTiles.Items.Count; i++)
			{
				if (((TileControl)_listOfTiles.Items[i]).IsVideoRecordOn)
				{
					var tileMediaEngine = ((TileControl)_listOfTiles.Items[i]).MediaEngine;
					if (tileMediaEngine != null)
					{
						Monitoring.Logger.DebugOut("FINISH RECORDING[5]: MediaEngine.StopVideoRecording(): " + DateTime.Now.ToLongTimeString());
						await tileMediaEngine.FinishRecordingAsync(tileMediaEngine.VideoRecorder);
					}
				}
			}
		}

		/// <summary>
		/// Maps the radio button's CommandParameter to a mode. An unknown value leaves the mode as
		/// is, and assigning only on change avoids re-running the setter for the current mode.
		/// </summary>
		private void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			var modeCommandParam = ((RadioButton)sender).CommandParameter as string;

			var mode = UIMode;

			switch (modeCommandParam)
			{
				case "Edit":
					mode = UIMode.Edit;
					break;
				case "VideoWall":
					mode = UIMode.VideoWall;
					break;
				case "OneToMany":
					mode = UIMode.OneToMany;
					break;
				case "SlideShow":
					mode = UIMode.SlideShow;
					break;
			}
			if (mode != UIMode)
			{
				UIMode = mode;
			}
		}

		private void Page_MouseMove(object sender, MouseEventArgs e)
		{
			// Only real pointer movement counts as activity; repeated MouseMove events at the same
			// window position do not bring the toolbar back.
			if (oldMouseLocation != e.GetPosition(ParentWindow))
			{
				Page_MouseEvent(sender, e);
			}
			oldMouseLocation = e.GetPosition(ParentWindow);
		}

		private void Page_MouseDown(object sender, MouseEventArgs e)
		{
			Page_MouseEvent(sender, e);
		}

		private void Page_MouseEvent(object sender, MouseEventArgs e)
		{
			StopHideToolBar();
		}

		/// <summary>
		/// Brings the toolbar back and restarts its hide countdown. It returns early when the
		/// toolbar is shown and a countdown is already running.
		/// </summary>
		private void StopHideToolBar()
		{
			try
			{
				if (_dispatcherToolbarTimer == null || (!_isToolbarHidden && _dispatcherToolbarTimer.IsEnabled))
				{
					return;
				}
				Mouse.OverrideCursor = null;
				// The show animation replays only when the bar is shorter than MaxHeight. The hide
				// storyboard is snapped to its end first, so the two do not run together.
				if (_settingsBar.Height < _settingsBar.MaxHeight)
				{
					_storyBoardHideToolbar.SkipToFill();
					_isToolbarHidden = false;
					_storyBoardShow.Begin();
					ParentWindow.ShowTitle(true);
				}
				// Stop and Start reset the interval, so the full TOOLBAR_DELAY counts again from
				// this moment.
				if (_dispatcherToolbarTimer.IsEnabled)
				{
					_dispatcherToolbarTimer.Stop();
					_dispatcherToolbarTimer.IsEnabled = false;
				}
				_dispatcherToolbarTimer.IsEnabled = true;
				_dispatcherToolbarTimer.Start();
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		/// <summary>
		/// One-shot tick. While the mouse is over the bar, it stays shown and the countdown is
		/// re-armed. Otherwise the title and toolbar are hidden.
		/// </summary>
		private void dispatcherToolbarTimer_Tick(object sender, EventArgs e)
		{
			_dispatcherToolbarTimer.Stop();
			_dispatcherToolbarTimer.IsEnabled = false;
			if (_isLeaving)
			{
				return;
			}
			if (!_settingsBar.IsMouseOver)
			{
				ParentWindow.ShowTitle(false);
				ShowToolbar(false);
			}
			else
			{
				if (_settingsBar.Height < _settingsBar.MaxHeight)
				{
					ParentWindow.ShowTitle(true);
					ShowToolbar(true);
				}
				_dispatcherToolbarTimer.IsEnabled = true;
				_dispatcherToolbarTimer.Start();
			}
		}

		/// <summary>
		/// Before starting, the opposite storyboard is jumped to its end so the two never animate
		/// at once. fastAction also jumps the new one to its end for an instant change.
		/// </summary>
		public void ShowToolbar(bool show, bool fastAction = false)
		{
			if (show)
			{
				_storyBoardHideToolbar.SkipToFill();
				_storyBoardShow.Begin();
				if (fastAction) { _storyBoardShow.SkipToFill(); }
				_isToolbarHidden = false;
			}
			else
			{
				_storyBoardShow.SkipToFill();
				_storyBoardHideToolbar.Begin();
				if (fastAction) { _storyBoardHideToolbar.SkipToFill(); }
				_isToolbarHidden = true;
			}
		}


		private void ParentWindow_SwitchToolbarVisibility(object sender, SwitchBarsEventArgs e)
		{
			// A null NeedToShow means toggle: a hidden bar is shown, and a shown bar is hidden.
			bool needToShow = e.NeedToShow == null ? _isToolbarHidden : (bool)e.NeedToShow;
			ShowToolbar(needToShow, e.MakeItFast);
		}


		private void dispatcherSlideShowTimer_Tick(object sender, EventArgs e)
		{
			// SlideShowDelay is in seconds. The progress bar shows the elapsed fraction: a 5 s
			// delay with 2 s elapsed gives 0.4 × Maximum. At or past the delay the bar fills, and
			// the next slide resets the start time.
			var offset = DateTime.Now - _dispatcherSlideShowStartTime;
			if (offset.TotalMilliseconds < ParentWindow.DynamicMainScreenSettings.SlideShowDelay * 1000)
			{
				_progressBar.Value = offset.TotalSeconds / ParentWindow.DynamicMainScreenSettings.SlideShowDelay *
				_progressBar.Maximum;
			}
			else
			{
				_progressBar.Value = _progressBar.Maximum;
				DispatcherAsksForNextSlide();
			}
		}

		private void DispatcherAsksForNextSlide()
		{
			try
			{
				if (Application.Current != null)
				{
					// Advances the slide and redraws the dots as one dispatcher call, so the dots
					// always show the new selection.
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						SelectNextSlide();
						UpdateSlideShowDots();
					}), DispatcherPriority.Normal);

				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}


		/// <summary>
		/// Comes from the window's advanced settings. It is read each time the pointer enters the
		/// image, so a change applies on the next entry.
		/// </summary>
		public bool IsMagnifierEnabled
		{
			get
			{
				return ParentWindow.DynamicAdvancedSettings.IsMagnifierOneToManyEnabled;
			}
		}

		private void _imageBox_MouseEnter(object sender, MouseEventArgs e)
		{
			if (IsMagnifierEnabled)
				_magnifier.Visibility = Visibility.Visible;
			else
				_magnifier.Visibility = Visibility.Collapsed;
		}


		/// <summary>
		/// Tears the page down once, whichever of Unloaded or Closing comes first. The next frame
		/// is read before anything changes, since it decides whether engines are destroyed.
		/// </summary>
		private async void PrepareToLeavePage()
		{
			var swUi = Stopwatch.StartNew();
			try
			{
				if (_isPreparingToLeave) { return; }

				var nextFrame = ParentWindow?.GoToFrame;

				_isPreparingToLeave = true;
				_isLeaving = true;

				// Stop all timers to prevent new activity/callbacks during transition
				if (_dispatcherToolbarTimer != null)
				{
					_dispatcherToolbarTimer.Stop();
					_dispatcherToolbarTimer.IsEnabled = false;
				}
				if (_dispatcherSlideShowTimer != null)
				{
					_dispatcherSlideShowTimer.Stop();
					_dispatcherSlideShowTimer.IsEnabled = false;
				}
				if (_storyBoardHideToolbar != null)
				{
					_storyBoardHideToolbar.Stop();
					_storyBoardHideToolbar.Completed -= _storyBoardHideToolbar_Completed;
				}
				if (_storyBoardShow != null)
				{
					_storyBoardShow.Stop();
					_storyBoardShow.Completed -= _storyBoardShow_Completed;
				}

				Mouse.OverrideCursor = null;

				// Save selected camera ID
				if (SelectedTile != null && SelectedTile.CameraId != Properties.Settings.Default.SelectedCameraId)
				{
					Properties.Settings.Default.SelectedCameraId = SelectedTile.CameraId;
					// The selected id is set at once, but saved later at Background priority so
					// the page exit does not wait for the settings write.
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						try
						{
							Properties.Settings.Default.Save();
						}
						catch (Exception ex)
						{
							Monitoring.Logger.Error(ex);
						}
					}), DispatcherPriority.Background);
				}

				if (ParentWindow != null)
				{
					ParentWindow.AppearanceSettingsChanged -= ParentWindow_AppearanceSettingsChanged;
					ParentWindow.MainScreenSettingsChanged -= ParentWindow_MainScreenSettingsChanged;
					ParentWindow.AdvancedSettingsChanged -= ParentWindow_AdvancedSettingsChanged;
					ParentWindow.CameraConnectionPropertiesChanged -= ParentWindow_CameraConnectionPropertiesChanged;
					ParentWindow.PreviewKeyDown -= Tiles_KeyDown;
					ParentWindow.SwitchToolbarVisibility -= ParentWindow_SwitchToolbarVisibility;
					ParentWindow.Closing -= ParentWindow_Closing;
				}

				// Recordings are finished before tiles are detached and their engines destroyed.
				await StopVideoRecording();

				var i = 0;
				var camerasToSave = new List<(long id, int order)>();
				var tilesToDestroy = new List<TileControl>();
				try
				{
					if (Application.Current != null && _listOfTiles != null)
					{
						foreach (var item in _listOfTiles.Items)
						{
							var tile = item as TileControl;
							if (tile != null)
							{
								tile.TileClicked -= Tile_Click;
								tile.ViewClicked -= View_Click;
								tile.EditClicked -= Edit_Click;
								tile.RemoveClicked -= Remove_Click;
								tile.RecordingsClicked -= Recordings_Click;
								tile.MotionDetected -= Tile_MotionDetected;
								tile.FirstFrameShown -= Tile_FirstFrameShown;
								tile.RemoteAccessNeeded -= TileAsksForRemoteAccess;
								tile.ImageChanged -= Tile_ImageChanged;
								// Engine destruction deferred to background
								if (nextFrame != Const.Frames.LiveView
								   && nextFrame != Const.Frames.Tiles)
								{
									tilesToDestroy.Add(tile);
								}
								// The new order numbers the tiles that are not removed and are
								// either visible or disabled, so collapsed disabled cameras keep
								// their slot. Only changed numbers are saved. Example: A(0), B
								// removed, C(2) gives C the new order 1.
								if (!tile.IsRemoved
								   && (tile.Visibility == Visibility.Visible || !tile.IsConnectionEnabled))
								{
									var newOrderNum = i++;
									if (newOrderNum != tile.OrderNum)
									{
										camerasToSave.Add((tile.CameraId, newOrderNum));
									}
								}
							}
						}
						// Template and panel are detached before Clear, so the list does not
						// rebuild item containers during teardown. A failure in Clear is ignored.
						_listOfTiles.Visibility = Visibility.Collapsed;
						_listOfTiles.IsEnabled = false;
						_listOfTiles.ItemTemplate = null;
						_listOfTiles.ItemsPanel = null;
						try
						{
							_listOfTiles.Items.Clear();
						}
						catch (Exception) { }
					}
				}
				catch (Exception ex)
				{
					Monitoring.Logger.Error(ex);
				}

				// Destroy tile player engines in background
				if (tilesToDestroy.Count > 0)
				{
					// Engine destruction runs on a pool task that the page does not wait for. Each
					// failure is logged per tile, and the total time is logged at the end. Engines
					// are destroyed here only when leaving for a frame other than LiveView or
					// Tiles.
					var destroyList = tilesToDestroy;
					var swDestroy = Stopwatch.StartNew();
					Task.Run(() =>
					{
						foreach (var tile in destroyList)
						{
							try { tile.DestroyMediaEngine(); } catch (Exception ex) { Monitoring.Logger.Error(ex); }
						}
						Monitoring.Logger.Info("[NAV] Tiles destroy engines: " + destroyList.Count + " tiles, " + swDestroy.ElapsedMilliseconds + " ms (background)");
					});
				}

				// Orders are saved synchronously after the list is cleared, from the values
				// collected above.
				CheckCamerasOrder(camerasToSave);
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
			finally
			{
				Monitoring.Logger.Info("[NAV] Tiles.PrepareToLeavePage UI: " + swUi.ElapsedMilliseconds + " ms");
			}
		}

		public Visibility ViewModeBarVisibility
		{
			get
			{
				// In user or view-only sessions, the bar is hidden unless a startup view flag or a
				// ViewMode of Full or OneToMany is set. A ViewMode of SlideShow hides it in those
				// sessions regardless. Otherwise the bar shows once there is at least one active
				// tile.
				if ((ParentWindow.StartupOptions.IsUserMode || ParentWindow.StartupOptions.IsViewOnly) &&
					(!(ParentWindow.StartupOptions.IsVideowall || ParentWindow.StartupOptions.IsOneToMany ||
					   ParentWindow.StartupOptions.IsSlideShow ||
					   ApplicationProperties.ThumbsSettings.ViewMode == UIMode.Full ||
					   ApplicationProperties.ThumbsSettings.ViewMode == UIMode.OneToMany) ||
					 ApplicationProperties.ThumbsSettings.ViewMode == UIMode.SlideShow))
				{
					return Visibility.Collapsed;
				}
				if (ActiveTilesCounter > 0)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		public bool IsEditEnabled
		{
			get
			{
				return (!ParentWindow.StartupOptions.IsUserMode &&
						  !ParentWindow.StartupOptions.IsViewOnly);
			}
		}

		public double EditOpacity
		{
			get
			{
				if (ParentWindow.StartupOptions.IsUserMode || ParentWindow.StartupOptions.IsViewOnly)
				{
					return 0.3;
				}
				return 1;
			}
		}

		/// <summary>
		/// OneToMany needs more than two active tiles, while VideoWall and SlideShow need more than
		/// one. Each disabled button is drawn at 0.3 opacity.
		/// </summary>
		public bool IsOneToManyEnabled
		{
			get
			{
				return (ActiveTilesCounter > 2);
			}
		}

		public double OneToManyOpacity
		{
			get
			{
				if (ActiveTilesCounter > 2)
				{
					return 1;
				}
				return 0.3;
			}
		}

		public bool IsSlideShowEnabled
		{
			get
			{
				return (ActiveTilesCounter > 1);
			}
		}

		public double SlideShowOpacity
		{
			get
			{
				if (ActiveTilesCounter > 1)
				{
					return 1;
				}
				return 0.3;
			}
		}

		public bool IsVideoWallEnabled
		{
			get
			{
				return (ActiveTilesCounter > 1);
			}
		}

		public double VideoWallOpacity
		{
			get
			{
				if (ActiveTilesCounter > 1)
				{
					return 1;
				}
				return 0.3;
			}
		}

		public bool IsSoundEnabled
		{
			get
			{
				// Sound needs an audio device and at least one active tile that has sound.
				return (MediaUtils.IsAudioDeviceAvailable && TilesWithSoundCounter > 0);
			}
		}

		public double SoundOpacity
		{
			get
			{
				if (IsSoundEnabled)
				{
					return 1;
				}
				return 0.3;
			}
		}

		public bool IsSwitchRecordEnabled
		{
			get
			{
				// The global record toggle needs at least one manual-mode tile and a session that
				// is neither user mode nor view-only.
				return (TilesWithManualRecordCounter > 0 && !ParentWindow.StartupOptions.IsUserMode
						&& !ParentWindow.StartupOptions.IsViewOnly);
			}
		}

		public double SwitchRecordOpacity
		{
			get
			{
				if (IsSwitchRecordEnabled)
				{
					return 1;
				}
				return 0.3;
			}
		}

		public Stretch StretchType
		{
			get
			{
				// A null DenyStretch or MaintainImageProportions counts as true. Order: space
				// allowed or stretch denied gives Uniform; otherwise keeping proportions gives
				// UniformToFill; only an explicit false gives Fill.
				if (ParentWindow.StartupOptions.IsSpaceAllowed || (ApplicationProperties.MainScreenSettings.DenyStretch != false))
				{
					return Stretch.Uniform;
				}
				if (ApplicationProperties.MainScreenSettings.MaintainImageProportions != false)
				{
					return Stretch.UniformToFill;
				}
				return Stretch.Fill;
			}
		}

		public float SelectedCameraRotateAngle
		{
			get
			{
				// With no selection the big image gets the neutral transform: rotation 0 and
				// reflection scales of 1.
				if (SelectedTile != null)
				{
					return SelectedTile.CameraRotateAngle;
				}
				return 0;
			}
		}

		public float SelectedCameraReflectValueX
		{
			get
			{
				if (SelectedTile != null)
				{
					return SelectedTile.CameraReflectValueX;
				}
				return 1;
			}
		}

		public float SelectedCameraReflectValueY
		{
			get
			{
				if (SelectedTile != null)
				{
					return SelectedTile.CameraReflectValueY;
				}
				return 1;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void BigTileMenu_OnCopy(object sender, RoutedEventArgs e)
		{
			// Copying does nothing until the selected tile has loaded. Only a BitmapSource is
			// copied, after a short fade as feedback.
			if (!IsBigTileLoaded)
			{
				return;
			}
			try
			{
				if (Application.Current != null)
				{
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						_bigTileImage.AnimateUIElementOpacity(0.2, 1, TimeSpan.FromMilliseconds(300));
						if (_bigTileImage.Source is BitmapSource)
						{
							Clipboard.SetImage(_bigTileImage.Source as BitmapSource);
						}
					}), DispatcherPriority.Normal);
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}

		private void BigTileMenu_OnSave(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if (!IsBigTileLoaded) { return; }
			if (Application.Current != null)
			{
				// The async lambda runs as an Action, so Invoke returns at its first await and the
				// save finishes later. The tile is captured first, so a later selection change
				// does not change which camera the file is saved for.
				Application.Current.Dispatcher.Invoke(new Action(async () =>
				{
					try
					{
						_bigTileImage.AnimateUIElementOpacity(0, 1, TimeSpan.FromMilliseconds(800));
						var tile = _selectedTile;
						if (tile != null && tile.CameraProperties != null && _bigTileImage.Source is BitmapSource)
						{
							await MediaUtils.SaveScreenShotAsync(
								(BitmapSource)_bigTileImage.Source,
								tile.CameraProperties,
								DateTime.Now, true);
						}
					}
					catch (Exception ex)
					{
						Monitoring.Logger.Error(ex);
					}
				}), DispatcherPriority.Normal);
			}
		}

		public bool IsBigTileLoaded
		{
			get
			{
				if (_selectedTile != null)
				{
					return _selectedTile.IsTileLoaded;
				}
				return false;
			}
		}

		private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
		{
			// IsBigTileLoaded has no change notification of its own, so it is refreshed each time
			// the menu opens to enable or disable the copy and save items.
			NotifyPropertyChanged("IsBigTileLoaded");
		}

		private void ParentWindow_AppearanceSettingsChanged(object sender, EventArgs e)
		{
			ApplyAppearanceSettings(ParentWindow.DynamicAppearanceSettings.FontName_Thumbs,
				ParentWindow.DynamicAppearanceSettings.FontSize_Thumbs, ParentWindow.DynamicAppearanceSettings.IsBold_Thumbs,
				ParentWindow.DynamicAppearanceSettings.IsItalic_Thumbs, ParentWindow.DynamicAppearanceSettings.Foreground_Thumb);
		}

		/// <summary>
		/// Applies thumbnail fonts to every tile and to the big tile. A null size or font name
		/// falls back to the defaults in Const; a null bold or italic means normal.
		/// </summary>
		private void ApplyAppearanceSettings(string fontName, int? fontSize, bool? bold, bool? italic, Color foreground)
		{
			try
			{
				if (_listOfTiles != null)
				{
					foreach (var item in _listOfTiles.Items)
					{
						var t = item as TileControl;
						if (t != null)
						{
							t.SetAppearanceProperties(fontName, fontSize, bold, italic, foreground);
						}
					}
				}
				var size = fontSize ?? Const.DEFAULT_TILE_FONT_SIZE;
				_tileBig.TitleFontSize = size;
				_tileBig.CountFontSize = size;
				_tileBig.FontSize = size;
				_tileBig.FontFamily = fontName == null ? Const.DEFAULT_TILE_FONT_FAMILY : new FontFamily(fontName);
				_tileBig.FontWeight = (bold.GetValueOrDefault()) ? FontWeights.Bold : FontWeights.Normal;
				_tileBig.FontStyle = (italic.GetValueOrDefault()) ? FontStyles.Italic : FontStyles.Normal;
				_tileBig.Foreground = new SolidColorBrush(foreground);
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
		}


		private async void ParentWindow_MainScreenSettingsChanged(object sender, EventArgs e)
		{
			if (Application.Current == null) return;
			// A relayout is needed whenever the size is auto-calculated, or when the fixed size
			// differs from the current one.
			if (ParentWindow.DynamicMainScreenSettings.IsTileWidthAutoCalc ||
				(!ParentWindow.DynamicMainScreenSettings.IsTileWidthAutoCalc &&
				(TileWidth != ParentWindow.DynamicMainScreenSettings.TileWidth ||
				TileHeight != ParentWindow.DynamicMainScreenSettings.TileHeight)))
			{
				await Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTiles), DispatcherPriority.Normal);
			}
			if (_listOfTiles != null)
			{
				foreach (var item in _listOfTiles.Items)
				{
					var t = item as TileControl;
					if (t != null)
					{
						t.SetMainScreenProperties(ParentWindow.DynamicMainScreenSettings.IsDenyStretch, ParentWindow.DynamicMainScreenSettings.IsMaintainImageProportions);
					}
				}
			}
			// The big image uses UniformToFill unless space is allowed or stretching is denied,
			// then Uniform. An explicit false for keeping proportions overrides both with Fill.
			_bigTileImage.Stretch = (!ParentWindow.StartupOptions.IsSpaceAllowed && !ParentWindow.DynamicMainScreenSettings.IsDenyStretch.GetValueOrDefault())
				? Stretch.UniformToFill : Stretch.Uniform;
			if (ParentWindow.DynamicMainScreenSettings.IsMaintainImageProportions == false)
				_bigTileImage.Stretch = Stretch.Fill;
		}

		private void ParentWindow_AdvancedSettingsChanged(object sender, EventArgs e)
		{
			if (Application.Current == null)
				return;
		}


		/// <summary>
		/// The sender is the list of changed camera ids. A call from another thread re-posts itself
		/// to the UI thread. A null or empty list does nothing, not even a reload.
		/// </summary>
		private async void ParentWindow_CameraConnectionPropertiesChanged(object cameraIds, EventArgs e)
		{
			var app = Application.Current;
			if (app == null)
				return;

			if (app.Dispatcher != null && !app.Dispatcher.CheckAccess())
			{
				app.Dispatcher.BeginInvoke(new Action(() => ParentWindow_CameraConnectionPropertiesChanged(cameraIds, e)));
				return;
			}

			var cams = cameraIds as IList<long>;
			if (cams == null || cams.Count == 0) return;

			var mainWindow = app.MainWindow as MainWindow;

			// For each id, the first tile with that camera has its engine destroyed on a pool
			// task, one at a time, before the Tiles frame is reloaded.
			foreach (var camId in cams)
			{
				foreach (var ctrl in _listOfTiles.Items)
				{
					if (ctrl is TileControl)
					{
						var tile = ctrl as TileControl;
						if (tile != null)
						{
							if (tile.CameraId == camId)
							{
								// Engines of matching tiles are destroyed one at a time off the UI
								// thread before the wall reloads.
								await Task.Run(() => tile.DestroyMediaEngine());
								break;
							}
						}
					}
				}
			}
			mainWindow?.ChangeFrameAsync(Const.Frames.Tiles);
		}


		private void Tiles_KeyDown(object sender, KeyEventArgs e)
		{
			// Every key press resets the idle time, including keys ignored below.
			ParentWindow.IdleSinceDateTime = DateTime.Now;

			// Mode keys are ignored while any dialog is open, and in view-only or user-mode
			// sessions.
			if (ParentWindow.IsDialogOpened || ParentWindow.IsAnyDialogOpen)
				return;
			if (ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode)
				return;
			switch (e.Key)
			{
				// PageDown cycles Edit, VideoWall, OneToMany, SlideShow, then back to Edit; PageUp
				// goes the other way. CheckMode may redirect a step; with one active camera every
				// step ends in Edit.
				case Key.PageDown:
					ParentWindow.ShowTitle(true);
					StopHideToolBar();
					if (UIMode == UIMode.Edit)
						UIMode = UIMode.VideoWall;
					else if (UIMode == UIMode.VideoWall)
						UIMode = UIMode.OneToMany;
					else if (UIMode == UIMode.OneToMany)
						UIMode = UIMode.SlideShow;
					else if (UIMode == UIMode.SlideShow)
						UIMode = UIMode.Edit;
					e.Handled = true;
					break;
				case Key.PageUp:
					ParentWindow.ShowTitle(true);
					StopHideToolBar();
					if (UIMode == UIMode.Edit)
						UIMode = UIMode.SlideShow;
					else if (UIMode == UIMode.SlideShow)
						UIMode = UIMode.OneToMany;
					else if (UIMode == UIMode.OneToMany)
						UIMode = UIMode.VideoWall;
					else if (UIMode == UIMode.VideoWall)
						UIMode = UIMode.Edit;
					e.Handled = true;
					break;
			}
			// Return and Delete are left alone when focus is in an editable or button-like
			// control, so typing or pressing buttons is not taken over.
			if (MainWindow.IsEditableControl(e.OriginalSource))
			{
				return;
			}
			if (MainWindow.IsButtonlikeControl(e.OriginalSource))
			{
				return;
			}
			switch (e.Key)
			{
				case Key.Return:
					// Return acts like a click on the selected tile. Delete asks to remove it.
					TileClick(SelectedTile);
					break;
				case Key.Delete:
					if (SelectedTile != null)
					{
						RemoveTile(SelectedTile);
					}
					break;
			}
		}


		/// <summary>
		/// Walks the tiles in OrderNum order and selects the first one after the current that has a
		/// CurrentImage. Otherwise it wraps to the first tile with an image. Example: A(image),
		/// B(selected), C(no image), D(image) gives D; with B last, it gives A. If no tile has an
		/// image the selection stays. The slide timer restarts either way.
		/// </summary>
		private void SelectNextSlide()
		{
			bool isCurrentTileFound = false;
			bool isNextTileFound = false;
			TileControl firstTile = null;
			foreach (var item in _listOfTiles.Items.Cast<TileControl>().OrderBy(t => t.OrderNum))
			{
				var newTile = item as TileControl;
				if (newTile != null && !newTile.IsRemoved && newTile.IsConnectionEnabled)
				{
					if (SelectedTile == newTile)
					{
						isCurrentTileFound = true;
					}
					else if (isCurrentTileFound)
					{
						if (!isNextTileFound && newTile.CurrentImage != null)
						{
							SelectedTile = newTile;
							isNextTileFound = true;
						}
					}
					if (firstTile == null && newTile.CurrentImage != null)
					{
						firstTile = newTile;
					}
				}
			}
			if (!isNextTileFound && _listOfTiles.Items.Count > 0 && firstTile != null)
			{
				SelectedTile = firstTile;
			}
			_dispatcherSlideShowStartTime = DateTime.Now;
		}

		private void _buttonRecordSwitch_Click(object sender, RoutedEventArgs e)
		{
			// The toggle has already flipped when Click fires, so its new state says whether to
			// start or stop.
			SwitchRecording(_buttonRecordSwitch.IsChecked.GetValueOrDefault());
			ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
		}

		private void SwitchRecording(bool startRecord)
		{
			// With no manual-mode tiles, the toggle's look and the saved list are left unchanged.
			if (TilesWithManualRecordCounter == 0)
				return;
			try
			{
				if (startRecord)
				{
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						_buttonRecordSwitch.IsChecked = true;
						var color = TryFindResource("RecordOn_Button") as SolidColorBrush;
						if (color != null)
						{
							// The indicator starts from white and animates to the record colour,
							// and the final brush is then set directly.
							_rectVideoRecording.Fill = new SolidColorBrush(Colors.White);
							_rectVideoRecording.AnimateFill(color.Color, TimeSpan.FromMilliseconds(Const.BUTTON_ANIMATION_DELAY));
							_rectVideoRecording.Fill = color;
						}
						_buttonRecordSwitch.ToolTip = Properties.Resources.LiveView_StopButtonTooltip;
						_buttonRecordSwitch.Background = new SolidColorBrush(Colors.Black);

					}), DispatcherPriority.Send);
				}
				else
				{
					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						_buttonRecordSwitch.IsChecked = false;
						var color = TryFindResource("ButtonsForeground") as SolidColorBrush;
						if (color != null)
						{
							_rectVideoRecording.Fill = color;
						}
						_buttonRecordSwitch.ToolTip = Properties.Resources.LiveView_StartButtonTooltip;
						_buttonRecordSwitch.Background = new SolidColorBrush(Colors.Transparent);
					}), DispatcherPriority.Send);
				}

				var saveNeed = false;
				foreach (var item in _listOfTiles.Items)
				{
					var tile = item as TileControl;
					if (tile != null && tile.Visibility == Visibility.Visible && tile.IsConnectionEnabled &&
						tile.RecordingMode == RecordingMode.NONE)
					{
						// Each manual, visible, enabled tile starts recording without being
						// awaited. Its id plus ";" is appended to RecordedCameras; ids 3 and 7
						// give "3;7;".
						if (startRecord)
						{
							tile.StartRecordingAsync();
							if (String.IsNullOrEmpty(Properties.Settings.Default.RecordedCameras))
							{
								Properties.Settings.Default.RecordedCameras = tile.CameraId.ToString() + ";";
							}
							else
							{
								Properties.Settings.Default.RecordedCameras += tile.CameraId.ToString() + ";";
							}
							saveNeed = true;
						}
						else
						{
							if (tile.MediaEngine != null) tile.StopRecordingAsync(tile.MediaEngine.VideoRecorder);
						}
					}
				}
				// Stopping clears the whole saved list, so no camera restarts recording on the
				// next load or first frame.
				if (!startRecord)
				{
					Properties.Settings.Default.RecordedCameras = String.Empty;
					saveNeed = true;
				}
				if (saveNeed)
				{
					Properties.Settings.Default.Save();
				}
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
				if (ParentWindow != null) ParentWindow.ShowWarning(ex.Message);
			}
		}

		private void _buttonSoundSwitch_Click(object sender, RoutedEventArgs e)
		{
			// The new toggle state is applied to the tiles first, then persisted as SoundOnTiles.
			UpdateSound();
			try
			{
				Properties.Settings.Default.SoundOnTiles = _buttonSoundSwitch.IsChecked.GetValueOrDefault();
				Properties.Settings.Default.Save();
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
			}
			ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
		}

		private void UpdateSound()
		{
			SwitchSound(_buttonSoundSwitch.IsChecked.GetValueOrDefault());
		}

		private void SwitchSound(bool switchOn)
		{
			try
			{
				// No sound changes once the page is being left.
				if (_isLeaving || Application.Current == null)
					return;
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					// SoundVolume is a percentage, with -1 meaning the default: 80 becomes 0.8.
					var newVolume = (Properties.Settings.Default.SoundVolume != -1 ? Properties.Settings.Default.SoundVolume : Const.SOUND_DEFAULT_VOLUME) / 100f;
					foreach (var item in _listOfTiles.Items)
					{
						var tile = item as TileControl;
						if (tile != null && tile.Visibility == Visibility.Visible && tile.IsConnectionEnabled)
						{
							// In VideoWall and Edit every active tile plays sound. In OneToMany
							// and SlideShow only the selected camera does, and all others are
							// muted at volume 0.
							bool needToSound = switchOn && (UIMode == UIMode.VideoWall || UIMode == UIMode.Edit || (_selectedTile != null && _selectedTile.CameraId == tile.CameraId));
							tile.IsMute = !needToSound;
							if (needToSound)
							{
								tile.SoundVolume = newVolume;
							}
							else
							{
								tile.SoundVolume = 0;
							}
						}
					}
					_buttonSoundSwitch.IsChecked = switchOn;
					_buttonSoundSwitch.Background = new SolidColorBrush(switchOn ? Colors.Black : Colors.Transparent);
				}), DispatcherPriority.Normal);
			}
			catch (Exception ex)
			{
				Monitoring.Logger.Error(ex);
				if (ParentWindow != null) ParentWindow.ShowWarning(ex.Message);
			}
		}

		#region Drag and Drop handlers

		public void StartDrag(IDragInfo dragInfo)
		{
			// Every drag-and-drop callback stamps the current time into DragInProgress on the
			// dragged tile. The source item is taken as the data, and Move is the only effect
			// offered.
			_draggedTile = (TileControl)dragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
			dragInfo.Effects = DragDropEffects.Move;
			dragInfo.Data = dragInfo.SourceItem;
		}

		/// <summary>
		/// Any tile may be dragged.
		/// </summary>
		public bool CanStartDrag(IDragInfo dragInfo)
		{
			return true;
		}


		public void Dropped(IDropInfo dropInfo)
		{
			_draggedTile = (TileControl)dropInfo.DragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}

		public void DragCancelled()
		{
			_draggedTile.DragInProgress = DateTime.Now;
		}

		public void DragOver(IDropInfo dropInfo)
		{
			dropInfo.Effects = DragDropEffects.Move;
			_draggedTile = (TileControl)dropInfo.DragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}

		public void Drop(IDropInfo dropInfo)
		{
			_draggedTile = (TileControl)dropInfo.DragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}

		public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
		{
			_draggedTile = (TileControl)dragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}

		/// <summary>
		/// Reports the exception as not handled by this drag source.
		/// </summary>
		public bool TryCatchOccurredException(Exception exception)
		{
			return false;
		}


		/// <summary>
		/// Drop hints are not used.
		/// </summary>
		public void DropHint(IDropHintInfo dropHintInfo)
		{
		}

		void IDropTarget.DragEnter(IDropInfo dropInfo)
		{
			_draggedTile = (TileControl)dropInfo.DragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}

		void IDropTarget.DragLeave(IDropInfo dropInfo)
		{
			_draggedTile = (TileControl)dropInfo.DragInfo.SourceItem;
			_draggedTile.DragInProgress = DateTime.Now;
		}
		#endregion
	}
}
