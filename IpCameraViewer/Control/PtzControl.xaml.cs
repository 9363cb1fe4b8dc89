/*
 * A WPF control that pans, tilts and zooms an ONVIF camera, sends it home or moves it to a stored
 * preset, all through the injected OnvifEngine. Button handlers never talk to the camera; they
 * write a PTZSpeed and a Directions value under one lock. A background loop started at the end of
 * InitControls reads that pair and sends ContinuousMove, Stop, GotoHomePosition or GotoPreset
 * synchronously, once per change. InitControls must run first: it sets ranges, wires buttons,
 * loads profiles, then presets, and each failed stage is logged without stopping the next. Dispose
 * sends Stop, removes the subscriptions and ends the loop.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using onvif.services;
using Microsoft.FSharp.Control;
using OnvifProcessor;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Логика взаимодействия для PtzControl.xaml
    /// </summary>
    /// 
    [SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
    public partial class PtzControl : UserControl, IDisposable
    {
        #region FIELDS
        /// <summary>
        /// Holds every button subscription plus the action that ends the worker loop, so one
        /// Dispose call releases them all together.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Guards speed, direction and _ptzPreset, which UI-thread button handlers write and the
        /// worker loop reads.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Read only by the speed getters when no velocity is selected; InitPTZ fills it with fixed
        /// values rather than values read from the camera.
        /// </summary>
        private Space2DDescription _pantiltSpace;

        private Space1DDescription _zoomSpace;

        /// <summary>
        /// Fallback speed, used when a range has max not above min or when computing a speed
        /// throws.
        /// </summary>
        public static float DEFAULT_VELOCITY = 0.5f;

        /// <summary>
        /// Last command requested by the UI; the loop compares it with its own previous value so
        /// each change is sent to the camera only once.
        /// </summary>
        private Directions direction = Directions.Initial;

        /// <summary>
        /// Velocity built by the last button handler; the loop copies it inside the lock before
        /// sending, so a handler replacing it later does not alter a command already taken.
        /// </summary>
        private PTZSpeed speed = new PTZSpeed();

        private bool _ptzEnabled;
        
        /// <summary>
        /// Volatile so the worker thread sees the write made by the disposable registered in
        /// StartWorkingThread.
        /// </summary>
        private volatile bool IsStopped = false; // Stop Move thread.

        private FSharpAsync<DeviceServiceCapabilities1> capabilities;
        private OnvifEngine _onvifEngine;

        private string _defaultProfileName;

        /// <summary>
        /// Preset chosen by the Go preset button, read by the loop when direction is Preset.
        /// </summary>
        private PTZPreset _ptzPreset;
        #endregion

        #region ENUM
        public enum Directions
        {
            /// <summary>
            /// Initial is also the value Home and Preset are reset to after being sent, which lets
            /// the same button be pressed again.
            /// </summary>
            Initial,
            Home,
            Stop,
            Up,
            Down,
            Left,
            Right,
            ZoomIn,
            ZoomOut,
            Preset
        }
        #endregion

        /// <summary>
        /// ptzEnabled is only stored here; InitPTZ applies it to the buttons.
        /// </summary>
        public PtzControl(OnvifEngine onvifEngine, bool ptzEnabled)
        {
            InitializeComponent();
            this._onvifEngine = onvifEngine;
            this._ptzEnabled = ptzEnabled;
        }

        /// <summary>
        /// Each stage has its own try so a failure, for example in LoadProfiles, is logged and
        /// later stages still run; the outer catch covers InitPTZ and StartWorkingThread.
        /// </summary>
        public async Task InitControls()
        {
            try
            {               
                InitPTZ();

                try { await _onvifEngine.LoadProfiles(); }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }

                try
                {
                    await InitProfiles(); // Требует LoadProfiles
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }

                try
                {
                    await _onvifEngine.LoadPresets(); // Требует InitProfiles
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }

                try
                {
                    InitPresets(); // Требует LoadPresets
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }

                // The loop starts even if every load above failed; its camera calls then fail
                // inside Move, Stop and the others, which swallow their exceptions. Meant for a
                // single call per control: a second call starts another loop, and InitPTZ wires
                // every button again.
                StartWorkingThread();
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        #region INIT
        private void InitPTZ()
        {
            // Copied first because EnablePTZButtons(false) overwrites _ptzEnabled; the copy is
            // what gets restored. If anything in between throws, the buttons stay disabled and the
            // field stays false.
            bool ptzEnabled = _ptzEnabled;
            EnablePTZButtons(false); // Блокируем PTZ кнопки до инициализации.

            try
            {
                // With max 0.5 and min 0 the width is positive, so with no velocity chosen the
                // getters return max, 0.5, and never reach DEFAULT_VELOCITY through this branch.
                _pantiltSpace = new Space2DDescription();
                _pantiltSpace.xRange = new FloatRange();
                _pantiltSpace.xRange.max = 0.5f;
                _pantiltSpace.xRange.min = 0f;
                _pantiltSpace.yRange = new FloatRange();
                _pantiltSpace.yRange.max = 0.5f;
                _pantiltSpace.yRange.min = 0f;

                _zoomSpace = new Space1DDescription();
                _zoomSpace.xRange = new FloatRange();
                _zoomSpace.xRange.max = 0.5f;
                _zoomSpace.xRange.min = 0f;

                InitDirectionMove();

                EnablePTZButtons(ptzEnabled); // Возвращаем состояние кнопок.
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
            }
        }

        /// <summary>
        /// A null engine leaves the profile list untouched; a failed fetch clears it.
        /// </summary>
        private async Task InitProfiles()
        {
            if (_onvifEngine == null) return;

            try
            {
                Profile[] profiles = await _onvifEngine.GetProfilesAsync();
                _listOnvifProfiles.ItemsSource = profiles;
            }
            catch (Exception e)
            {
                Monitoring.Logger.Error(e);
                _listOnvifProfiles.ItemsSource = null;
            }
        }

        /// <summary>
        /// Binds whatever preset collection the engine holds after LoadPresets; exceptions here are
        /// ignored.
        /// </summary>
        private void InitPresets()
        {
            if (_onvifEngine != null)
            {            
                try
                {
                    _listOnvifPresets.ItemsSource = _onvifEngine.Presets;                            
                }
                catch (Exception e)
                {
                    
                }
            }
        }
        #endregion

        #region SUBSCRIBE
        /// <summary>
        /// FromEventPattern finds each event by name through reflection, and every handler runs on
        /// the UI thread that raised it, which the speed getters rely on since they read WPF
        /// controls.
        /// </summary>
        private void InitDirectionMove()
        {
            // Every arrow and zoom button shares one release handler, so letting go of any of them
            // sets direction to Stop. Home, like Go preset, is not stopped on release.
            disposables.Add(Observable // остановка вращения камеры, когда кнопка отпущена
                .Merge(
                    Observable.FromEventPattern(_btnUp, "PreviewMouseUp"), Observable.FromEventPattern(_btnRight, "PreviewMouseUp"),
                    Observable.FromEventPattern(_btnDown, "PreviewMouseUp"), Observable.FromEventPattern(_btnLeft, "PreviewMouseUp"),
                    Observable.FromEventPattern(_btnZoomOut, "PreviewMouseUp"),
                    Observable.FromEventPattern(_btnZoomIn, "PreviewMouseUp")
                )
                .Subscribe(onstop => { StopMoving(); })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnUp, "PreviewMouseDown") // GO UP на нажатие кнопки
               .Subscribe(click =>
               {
                   MoveUp(); //GO UP
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnRight, "PreviewMouseDown") // GO RIGHT на нажатие кнопки
               .Subscribe(click =>
               {
                   MoveRight(); // GO RIGHT
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnDown, "PreviewMouseDown") // GO Down на нажатие кнопки
               .Subscribe(click =>
               {
                   MoveDown(); // GO Down
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnLeft, "PreviewMouseDown") // GO Left на нажатие кнопки
               .Subscribe(click =>
               {
                   MoveLeft(); // GO Left
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnHome, "PreviewMouseDown") // GO Home на нажатие кнопки
               .Subscribe(click =>
               {
                   GoHome(); // GO Home
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnZoomIn, "PreviewMouseDown") // GO Zoom In на нажатие кнопки
               .Subscribe(click =>
               {
                   ZoomIn(); // ZoomIn
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnZoomOut, "PreviewMouseDown") // GO Zoom Out на нажатие кнопки
               .Subscribe(click =>
               {
                   ZoomOut(); // ZoomOut
               })
            );
            disposables.Add(Observable
               .FromEventPattern(_btnGoPreset, "PreviewMouseDown") // GO Preset на нажатие кнопки
               .Subscribe(click =>
               {
                   // With no selection or a non-OnvifPreset item the click does nothing and
                   // direction is left as it was.
                   if (!(_listOnvifPresets.SelectedItem is OnvifPreset preset))
                       return;

                   GoPreset(preset.PTZPreset); // GO Preset
               })
            );
        }

        /// <summary>
        /// The loop runs on a task with no long-running option, so it occupies a thread-pool thread
        /// for the control's lifetime. Trace: pressing Up sets direction Up; the loop sees Up
        /// differ from Initial, copies speed, sets prev_dir Up and calls Move; later passes find
        /// them equal and sleep 50 ms; release sets Stop, the loop calls Stop and sets prev_dir
        /// Stop, and idles again.
        /// </summary>
        private void StartWorkingThread()
        {
            Task.Factory.StartNew(() =>
            {
                var prev_dir = Directions.Initial;
                while (!IsStopped)
                {
                    try
                    {
                        bool do_stop = false;
                        bool do_move = false;
                        bool do_home = false;
                        bool do_preset = false;
                        PTZSpeed vel = new PTZSpeed();

                        // не вызывать дергающие движения на ту же команду
                        if (Equals(prev_dir, direction))
                        {
                            Thread.Sleep(50);
                            continue;
                        }

                        // Only the snapshot is taken under the lock; the network calls below run
                        // outside it, so a slow camera never blocks the UI thread's handlers.
                        lock (sync)
                        {
                            if (direction == Directions.Stop)
                                do_stop = true;
                            else if (direction == Directions.Home)
                            {
                                // Resetting both to Initial makes them equal, so the loop idles
                                // after one send, and a later Home press differs from Initial and
                                // is sent again.
                                do_home = true;
                                direction = Directions.Initial;
                                prev_dir = Directions.Initial;
                            }
                            else if (direction == Directions.Preset)
                            {
                                do_preset = true;
                                direction = Directions.Initial;
                                prev_dir = Directions.Initial;
                            }
                            else
                            {
                                // Pan or tilt commands leave zoom null and zoom commands leave
                                // panTilt null, so the copy carries only the axis being driven.
                                if (null != speed.zoom)
                                {
                                    vel.zoom = new Vector1D();
                                    vel.zoom.x = speed.zoom.x;
                                }
                                if (null != speed.panTilt)
                                {
                                    vel.panTilt = new Vector2D();
                                    vel.panTilt.x = speed.panTilt.x;
                                    vel.panTilt.y = speed.panTilt.y;
                                }
                                // prev_dir is set inside the lock for moves, but for Stop only
                                // after Stop() returns; Home and Preset are sent once and then
                                // reset direction to Initial.
                                prev_dir = direction;
                                do_move = true;
                            }
                        }

                        // Stop() catches its own exceptions, so prev_dir becomes Stop even when
                        // the camera call fails and the stop is not retried; a failed Move is
                        // likewise not retried until direction changes.
                        if (do_stop)
                        {
                            Stop();
                            prev_dir = Directions.Stop;
                        }
                        if (do_move) { Move(vel); }
                        if (do_home) { Home(vel); }
                        if (do_preset) { PresetPosition(vel, _ptzPreset); }
                    }
                    catch (Exception e)
                    {
                        // Reached only by errors in the loop's own code; the pause keeps a
                        // repeating error from logging in a tight loop. If it throws before
                        // prev_dir is updated, the same command is tried again every 200 ms.
                        Monitoring.Logger.Error(e);
                        Thread.Sleep(200);
                    }
                }
            });

            // Ends the loop at its next check; a camera call already in progress finishes first.
            disposables.Add(Disposable.Create(() => { IsStopped = true; }));
        }
        #endregion

        #region HELPERS

        /// <summary>
        /// The selected ComboBoxItem's Tag is parsed with the current culture; no selection yields
        /// null, and a failed cast or parse is printed and also yields null, so callers fall back
        /// to range-based speeds.
        /// </summary>
        private float? GetUserVelocity()
        {
            try
            {
                float? vel = null;

                if (_listVelocity.SelectedItem != null)
                {
                    vel = float.Parse(((ComboBoxItem)_listVelocity.SelectedItem).Tag.ToString());
                }

                return vel;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return default(float?);
            }
        }

        /// <summary>
        /// The Tag is treated as a percentage: a Tag of 50 gives 50 / 100 = 0.5. If InitPTZ has not
        /// run, _pantiltSpace is null, the throw is caught and DEFAULT_VELOCITY is returned.
        /// </summary>
        private float GetPanSpeed()
        {
            try
            {
                var vel = GetUserVelocity();
                if (vel == null)
                {
                    if (_pantiltSpace.xRange.max - _pantiltSpace.xRange.min <= 0)
                        return DEFAULT_VELOCITY;
                    return (float)_pantiltSpace.xRange.max;
                }
                return (float)vel.Value / 100;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }

        /// <summary>
        /// Same rules as GetPanSpeed, using the tilt range yRange.
        /// </summary>
        private float GetTiltSpeed()
        {
            try
            {
                var vel = GetUserVelocity();
                if (vel == null)
                {
                    if (_pantiltSpace.yRange.max - _pantiltSpace.yRange.min <= 0)
                        return DEFAULT_VELOCITY;
                    return (float)_pantiltSpace.yRange.max;
                }
                return (float)vel.Value / 100;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }

        /// <summary>
        /// Same rules as GetPanSpeed, using the one-axis zoom range.
        /// </summary>
        private float GetZoomSpeed()
        {
            try
            {
                var vel = GetUserVelocity();
                if (vel == null)
                {
                    if (_zoomSpace.xRange.max - _zoomSpace.xRange.min <= 0)
                        return DEFAULT_VELOCITY;
                    return (float)_zoomSpace.xRange.max;
                }
                return (float)vel.Value / 100;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }
        #endregion

        #region MOVE
        /// <summary>
        /// A fresh PTZSpeed is built on every press, so the snapshot the loop may be sending is
        /// never changed in place. Up uses a positive tilt value, Down the negated one.
        /// </summary>
        private void MoveUp()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = 0;
                speed.panTilt.y = GetTiltSpeed();
                direction = Directions.Up;
            }
        }

        private void MoveDown()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = 0;
                speed.panTilt.y = -1 * GetTiltSpeed();
                direction = Directions.Down;
            }
        }

        /// <summary>
        /// Left sends the negated pan speed and Right the positive one, each with tilt 0.
        /// </summary>
        private void MoveLeft()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = -1 * GetPanSpeed();
                speed.panTilt.y = 0;
                direction = Directions.Left;
            }
        }

        private void MoveRight()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = 0;
                direction = Directions.Right;
            }
        }

        /// <summary>
        /// panTilt is null, so the loop sends a zoom-only velocity; ZoomOut negates the same value.
        /// </summary>
        private void ZoomIn()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.panTilt = null;
                speed.zoom = new Vector1D();
                speed.zoom.x = GetZoomSpeed();
                direction = Directions.ZoomIn;
            }
        }

        private void ZoomOut()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.panTilt = null;
                speed.zoom = new Vector1D();
                speed.zoom.x = -1 * GetZoomSpeed();
                direction = Directions.ZoomOut;
            }
        }

        /// <summary>
        /// Home is taken by the loop once and then reset, unlike the arrow directions that stay
        /// until release.
        /// </summary>
        private void GoHome()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = 0;
                direction = Directions.Home;
            }
        }

        /// <summary>
        /// Setting _ptzPreset in the same lock as direction keeps the preset and the Preset command
        /// paired when the loop sees them.
        /// </summary>
        private void GoPreset(PTZPreset preset)
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                speed.zoom = new Vector1D();
                speed.panTilt = new Vector2D();
                speed.zoom.x = GetZoomSpeed();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = GetTiltSpeed();
                direction = Directions.Preset;
                _ptzPreset = preset;
            }
        }

        /// <summary>
        /// RunSynchronously blocks the worker thread until the camera answers; ContinuousMove is
        /// sent without a timeout argument, so movement lasts until a Stop. Any exception is
        /// discarded.
        /// </summary>
        private void Move(PTZSpeed speed)
        {
            try
            {
                utils.Apm.RunSynchronously(_onvifEngine.Session.ContinuousMove(_onvifEngine.Profile.token, speed, null));
            }
            catch (Exception ex)
            {
            }
        }

        private void Home(PTZSpeed speed)
        {
            try
            {
                // Uses the engine's current Profile token, so a profile change in the combo box
                // applies from the next command on.
                utils.Apm.RunSynchronously(_onvifEngine.Session.GotoHomePosition(_onvifEngine.Profile.token, speed));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A null preset makes preset.token throw; the error is only printed and the camera is not
        /// moved.
        /// </summary>
        private void PresetPosition(PTZSpeed speed, PTZPreset preset)
        {
            try
            {
                //x, y, zoom

                utils.Apm.RunSynchronously(_onvifEngine.Session.GotoPreset(_onvifEngine.Profile.token, preset.token, speed));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Both flags set to true ask the camera to halt pan/tilt and zoom together. Called from
        /// the worker loop and from Dispose on the caller's thread.
        /// </summary>
        private void Stop()
        {
            try
            {
                utils.Apm.RunSynchronously(_onvifEngine.Session.Stop(_onvifEngine.Profile.token, true, true));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears speed and leaves the camera call to the loop, which sees Stop differ from the
        /// held direction.
        /// </summary>
        private void StopMoving()
        {
            lock (sync)
            {
                this.speed = new PTZSpeed();
                direction = Directions.Stop;
            }
        }

        private PTZSpeed GetMaxSpeed()
        {
            PTZSpeed spd = new PTZSpeed();
            spd.panTilt = new Vector2D();
            spd.panTilt.x = 1f;
            spd.panTilt.y = 1f;
            spd.zoom = new Vector1D();
            spd.zoom.x = 1f;
            return spd;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Stop is sent first and synchronously, before the subscriptions are removed and the loop
        /// flag is set; the loop may still be running a command when this returns.
        /// </summary>
        public void Dispose()
        {
            Stop();
            disposables.Dispose();
        }
        #endregion

        public void EnablePTZButtons(bool enable)
        {
            // Also updates the stored flag, so InitPTZ's restore and later calls see the same
            // state.
            this._ptzEnabled = enable;
            // The profile list is not in this set, so a profile can still be chosen while PTZ is
            // disabled.
            this._btnDown.IsEnabled =
            this._btnHome.IsEnabled =
            this._btnLeft.IsEnabled =
            this._btnRight.IsEnabled =
            this._btnUp.IsEnabled =
            this._btnZoomIn.IsEnabled =
            this._btnZoomOut.IsEnabled =
            this._btnGoPreset.IsEnabled =
            this._listOnvifPresets.IsEnabled =
            this._listVelocity.IsEnabled =
            this._ptzEnabled;

            // Disabled controls are dimmed to 0.1 opacity rather than hidden, so the layout does
            // not shift.
            double enabled_opacity = this._ptzEnabled ? 1.0 : 0.1;

            this._labelVelocity.Opacity =
            this._panelPresets.Opacity =
            this._listVelocity.Opacity =
            this._listOnvifPresets.Opacity =
            this._btnGoPreset.Opacity =
            this._btnZoomOut.Opacity =
            this._btnZoomIn.Opacity =
            this._btnUp.Opacity =
            this._btnRight.Opacity =
            this._btnLeft.Opacity =
            this._btnHome.Opacity =
            this._btnDown.Opacity =
            enabled_opacity;
        }

        #region Event Handlers
        private void ProfileComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (_onvifEngine != null)
            {
                // Selecting the engine's current profile raises SelectionChanged, which finds the
                // same reference and leaves the engine untouched.
                this._listOnvifProfiles.SelectedItem = _onvifEngine.Profile;
            }
        }

        private void PresetComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (_onvifEngine != null)
            {
                // Starting with no selection means Go preset does nothing until the user picks a
                // preset.
                this._listOnvifPresets.SelectedIndex = -1;
            }
        }

        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Profile profile = (sender as ComboBox).SelectedItem as Profile;
            // Compared by reference, as the suppressed warning on the class allows; only a
            // different object is assigned to the engine.
            if (null != profile && _onvifEngine.Profile != profile)
            {
                _onvifEngine.Profile = profile;
            }
        }
        #endregion
    }
}
