/*
 * Fills the main window's settings controls, either from stored application properties or from
 * built-in defaults, and keeps the camera list, the selected camera and the cloud camera set in
 * step with the camera configuration. LoadSettings binds the camera combo box to Cameras. That
 * getter rebuilds _listCameras from the cached config XML through ReloadCamerasList, and
 * CalculateSelectedCamera then picks a camera from the combo's items. UpdateCamerasList reruns the
 * same chain: reload, rebind, select. Only then does it sync cloud cameras, fetch remote links and
 * start LAN checking and a single web UI discovery run guarded by _webUiDiscoveryDone. Motion
 * notices are throttled per camera and sent to the cloud connector on a background worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MahApps.Metro.Controls;
using IpCameraViewer.Tools;
using Monitoring;
using IpCameraViewer.Tools.Static;
using System.Collections;
using System.Globalization;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace IpCameraViewer
{
    public partial class MainWindow : INotifyPropertyChanged
    {
      
        /// <summary>
        /// Load settings controlled here in UI directly
        /// </summary>
        private void LoadSettings()
        {
            // The camera list is filled first: choosing the selected camera below needs it.
            _comboCameras.ItemsSource = Cameras;
            // Loading settings does not require Magnifier singleton
            if (ApplicationProperties.SectionExists)
            {
                MediaUtils.MigrateAutoRunFromRegistry();
                // Nullable settings read with ?? false show an unset value as unchecked.
                _checkStartOnWindows.IsChecked = ApplicationProperties.ApplicationSettings.AutoRun ?? false;
                _checkStartInSystemTray.IsChecked = ApplicationProperties.ApplicationSettings.StartInTray ?? false;
                _checkTopmost.IsChecked = ApplicationProperties.WindowSettings.Topmost ?? false;
                _checkFullScreen.IsChecked = ApplicationProperties.WindowSettings.FullScreen ?? false;
                _checkMultipleInstances.IsChecked = ApplicationProperties.ApplicationSettings.MultipleInstances ?? false;
                // Each view-mode radio compares the stored ViewMode on its own, so a value
                // matching none of the five leaves every radio unchecked.
                _radioExactCamera.IsChecked = ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.ExactCamera;
                _radioVideowall.IsChecked = ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.VideoWall;
                _radioOneToMany.IsChecked = ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.OneToMany;
                _radioSlideshow.IsChecked = ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.SlideShow;
                // The Default radio stands for two stored values: Default and
                // MainScreenViewModeDefault.
                _radioDefault.IsChecked = ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.Default || ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.MainScreenViewModeDefault;
                CalculateSelectedCamera();// Application properties must be loaded before calling this
                
                // Thumbs section
                int fontSize = ApplicationProperties.ThumbsSettings.FontSize != null ? ApplicationProperties.ThumbsSettings.FontSize.Value : Const.DEFAULT_TILE_FONT_SIZE;
                // The item whose string Tag equals the size as text is selected and every other
                // item is deselected. For example, size 12 selects the item tagged "12". If no tag
                // matches, nothing is selected, and any item that is not a ComboBoxItem with a
                // string Tag makes the cast throw.
                foreach (var item in _comboThumbsFontSize.Items)
                {
                    var comboBoxItem = (ComboBoxItem)item;
                    comboBoxItem.IsSelected = (string)comboBoxItem.Tag == fontSize.ToString();
                }
                // A null stored font name falls back to the Source name of the default tile font
                // family.
                string fontFamilyName = ApplicationProperties.ThumbsSettings.FontName == null ? Const.DEFAULT_TILE_FONT_FAMILY.Source : ApplicationProperties.ThumbsSettings.FontName;
                _comboThumbsFontNames.SelectedItem = new FontFamily(fontFamilyName);
                _toggleThumbBold.IsChecked = ApplicationProperties.ThumbsSettings.Bold ?? false;
                _toggleThumbItalic.IsChecked = ApplicationProperties.ThumbsSettings.Italic ?? false;
                _colorPickerThumbs.SelectedColor = ApplicationProperties.ThumbsSettings.ForegroundThumb;

                // Live view section
                fontSize = ApplicationProperties.LiveViewSettings.FontSize != null ? ApplicationProperties.LiveViewSettings.FontSize.Value : Const.DEFAULT_LIVE_VIEW_FONT_SIZE;
                // Same Tag-matching rule as the thumbs font size, using the live view size or its
                // default.
                foreach (var item in _comboLiveViewFontSize.Items)
                {
                    var comboBoxItem = (ComboBoxItem)item;
                    comboBoxItem.IsSelected = (string)comboBoxItem.Tag == fontSize.ToString();
                }
                // A null live view font name falls back to the default live view family's Source.
                fontFamilyName = ApplicationProperties.LiveViewSettings.FontName == null ? Const.DEFAULT_LIVE_VIEW_FONT_FAMILY.Source : ApplicationProperties.LiveViewSettings.FontName;
                _comboLiveViewFontNames.SelectedItem = new FontFamily(fontFamilyName);
                _toggleLiveViewBold.IsChecked = ApplicationProperties.LiveViewSettings.Bold ?? false;
                _toggleLiveViewItalic.IsChecked = ApplicationProperties.LiveViewSettings.Italic ?? false;
                _colorPickerLiveView.SelectedColor = ApplicationProperties.LiveViewSettings.ForegroundLiveView;
                
                // Main screen section
                int slidesDelay = ApplicationProperties.MainScreenSettings.SlideShowDelay != null && ApplicationProperties.MainScreenSettings.SlideShowDelay != 0 ? ApplicationProperties.MainScreenSettings.SlideShowDelay.Value : Const.SLIDE_SHOW_DEFAULT_DELAY;        
                // A stored delay of 0 counts as unset, just like null. So SlideShowDelay 0 and a
                // missing value both give SLIDE_SHOW_DEFAULT_DELAY.
                _slideShowDelay.Value = slidesDelay;
                // Tile width and height follow the same rule: null or 0 falls back to the default
                // constant.
                int tileWidth = ApplicationProperties.MainScreenSettings.TileWidth != null && ApplicationProperties.MainScreenSettings.TileWidth != 0 ? ApplicationProperties.MainScreenSettings.TileWidth.Value : Const.DEFAULT_TILE_WIDTH;
                _videoWallTileWidth.Value = tileWidth;
                int tileHeigt = ApplicationProperties.MainScreenSettings.TileHeight != null && ApplicationProperties.MainScreenSettings.TileHeight != 0 ? ApplicationProperties.MainScreenSettings.TileHeight.Value : Const.DEFAULT_TILE_HEIGHT;
                _videoWallTileHeight.Value = tileHeigt;
                // The comparison != false treats null as true, so these three checkboxes start
                // checked when the setting was never saved. The defaults branch below also sets
                // DenyStretch and MaintainProportions to true.
                _checkTileSizeAutoCalc.IsChecked = ApplicationProperties.MainScreenSettings.TileWidthAutoCalc != false ? true : false;
                _checkDenyStretchImage.IsChecked = ApplicationProperties.MainScreenSettings.DenyStretch != false ? true : false;
                _checkMaintainProportions.IsChecked = ApplicationProperties.MainScreenSettings.MaintainImageProportions != false ? true : false;

                // Video duration also treats null or 0 as unset and falls back to the minimum
                // duration. The value is assigned before Minimum and Maximum are set.
                _checkVideoConversion.IsChecked = ApplicationProperties.AdvancedSettings.VideoConversion ?? false;
                _numericMovieLength.Value = ApplicationProperties.AdvancedSettings.VideoDurationMinutes != null && ApplicationProperties.AdvancedSettings.VideoDurationMinutes != 0 ? ApplicationProperties.AdvancedSettings.VideoDurationMinutes : Const.VIDEO_RECORD_MIN_DURATION;
                _numericMovieLength.Minimum = Const.VIDEO_RECORD_MIN_DURATION;
                _numericMovieLength.Maximum = Const.VIDEO_RECORD_MAX_DURATION;

                // The archive magnifier uses the null-as-true rule, matching the defaults branch,
                // while the live view and one-to-many magnifiers use ?? false.
                _checkArchiveMagnifier.IsChecked = ApplicationProperties.AdvancedSettings.MagnifierArchive != false ? true : false;
                _checkLiveViewMagnifier.IsChecked = ApplicationProperties.AdvancedSettings.MagnifierLiveView ?? false;
                _checkOneToManyMagnifier.IsChecked = ApplicationProperties.AdvancedSettings.MagnifierOneToMany ?? false;
                _checkOnClose.IsChecked = ApplicationProperties.AdvancedSettings.SystemTrayOnClose ?? false;
                // Language selection reads UILanguage itself, falling back to the current UI
                // culture when it is empty.
                LanguageComboBox_ApplySettings();

                // Remote access section
                _remoteAccessControl.IsRemoteAccessAllowed = ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed ?? false;
                // The token is passed on exactly as stored, including null.
                _remoteAccessControl.IsAuthTokenNeeded = ApplicationProperties.RemoteAccessSettings.IsAuthRequired ?? false;
                _remoteAccessControl.AuthToken = ApplicationProperties.RemoteAccessSettings.AuthToken;
            }
            else
            {
                // Launch with defaults
                _checkStartOnWindows.IsChecked = false;
                _checkStartInSystemTray.IsChecked = false;
                _checkTopmost.IsChecked = false;
                _checkFullScreen.IsChecked = false;
                _radioExactCamera.IsChecked = false;
                _radioVideowall.IsChecked = false;
                _radioOneToMany.IsChecked = false;
                _radioSlideshow.IsChecked = false;
                // Only the Default view mode radio is checked when there is no settings section.
                _radioDefault.IsChecked = true;
                
                // Select active camera
                if (_comboCameras.Items.Count > 0)
                {
                    // The guard keeps the selection unset when the list has no cameras. Here the
                    // first camera is chosen directly, without CalculateSelectedCamera.
                    _comboCameras.SelectedIndex = 0;
                }

                // Thumbs section
                _comboThumbsFontNames.SelectedItem = Const.DEFAULT_TILE_FONT_FAMILY;
                // The default tile size is matched against item Tags as text, as in the
                // stored-settings branch.
                foreach (var item in _comboThumbsFontSize.Items)
                {
                    var comboBoxItem = (ComboBoxItem)item;
                    comboBoxItem.IsSelected = (string)comboBoxItem.Tag == Const.DEFAULT_TILE_FONT_SIZE.ToString();
                }
                _toggleThumbBold.IsChecked = false;
                _toggleThumbItalic.IsChecked = false;
                
                // These two checkboxes default to checked, the same result the != false rule gives
                // for unset values above.
                _checkDenyStretchImage.IsChecked = true;
                _checkMaintainProportions.IsChecked = true;
                _colorPickerThumbs.SelectedColor = Const.DEFAULT_TILE_FONT_COLOR;

                // Live view section
                _comboLiveViewFontNames.SelectedItem = Const.DEFAULT_LIVE_VIEW_FONT_FAMILY;
                // The default live view size is matched against item Tags as text.
                foreach (var item in _comboLiveViewFontSize.Items)
                {
                    var comboBoxItem = (ComboBoxItem)item;
                    comboBoxItem.IsSelected = (string)comboBoxItem.Tag == Const.DEFAULT_LIVE_VIEW_FONT_SIZE.ToString();
                }
                _toggleLiveViewBold.IsChecked = false;
                _toggleLiveViewItalic.IsChecked = false;
                _colorPickerLiveView.SelectedColor = Const.DEFAULT_LIVE_VIEW_FONT_COLOR;

                // Main screen section
                _slideShowDelay.Value = Const.SLIDE_SHOW_DEFAULT_DELAY;
                _videoWallTileWidth.Value = Const.DEFAULT_TILE_WIDTH;
                _videoWallTileHeight.Value = Const.DEFAULT_TILE_HEIGHT;
                // Tile size auto-calculation is on by default. The size fields still get the
                // default width and height.
                _checkTileSizeAutoCalc.IsChecked = true;


                _checkVideoConversion.IsChecked = false;
                _checkArchiveMagnifier.IsChecked = true;
                _checkLiveViewMagnifier.IsChecked = false;
                _checkOneToManyMagnifier.IsChecked = false;

                // Movie length starts at the minimum, and the same range is applied as in the
                // stored-settings branch.
                _numericMovieLength.Value = Const.VIDEO_RECORD_MIN_DURATION;
                _numericMovieLength.Minimum = Const.VIDEO_RECORD_MIN_DURATION;
                _numericMovieLength.Maximum = Const.VIDEO_RECORD_MAX_DURATION;
                LanguageComboBox_ApplySettings();

                //remote access
                _remoteAccessControl.IsRemoteAccessAllowed = false;
                _remoteAccessControl.IsAuthTokenNeeded = false;
                // The defaults use an empty token with remote access and authentication both off.
                _remoteAccessControl.AuthToken = string.Empty;
            }
            // The instance id is set after both branches, so it is always assigned whether or not
            // settings exist.
            _remoteAccessControl.InstanceId = App.InstanceId;
            // Called last, after the tile-size auto-calculation checkbox has its final value from
            // either branch.
            CheckTileSizeOpacity();
        }

        private void ApplyInitialSettings()
        {
            // Does nothing unless this is the first launch.
            if (!IsFirstTimeLaunched) return;
                
            try
            {
                // on very first ever application start only
                _checkStartOnWindows.IsChecked = true;
                // Auto-start is turned on and saved at once. If saving throws, the error is
                // logged, the checkbox stays checked and nothing is rethrown.
                SaveApplicationSettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void LanguageComboBox_ApplySettings()
        {
            // The target culture is the stored UILanguage or, when that is null or empty, the
            // current UI culture. An unrecognised name makes the CultureInfo constructor throw,
            // and the exception is not caught here.
            var culture = String.IsNullOrEmpty(ApplicationProperties.AdvancedSettings.UILanguage) ? CultureInfo.CurrentUICulture.Name : ApplicationProperties.AdvancedSettings.UILanguage;
            CultureInfo cultureApplicationUI = new CultureInfo(culture);

            // Check if app has such language loaded
            foreach (var item in _comboLanguages.Items)
            {
                // First pass: exact culture name against item Tags. For example, "de-AT" only
                // matches an item tagged "de-AT".
                if (cultureApplicationUI.Name.Equals((((ComboBoxItem)item).Tag.ToString())))
                {
                    ((ComboBoxItem)item).IsSelected = true;
                    break;
                }
            }
            
            // If specified language not found - set two-letter language
            if (_comboLanguages.SelectedIndex == -1)
            {
                // Second pass, run only while nothing is selected. For example, "de-AT" matches an
                // item tagged "de". An item already selected before the call also stops this pass
                // and the next.
                foreach (var item in _comboLanguages.Items)
                {
                    if (cultureApplicationUI.TwoLetterISOLanguageName.Equals((((ComboBoxItem)item).Tag.ToString())))
                    {
                        ((ComboBoxItem)item).IsSelected = true;
                        break;
                    }
                }
            }

            // Set English language if two-letter not found as well
            if (_comboLanguages.SelectedIndex == -1)
            {
                foreach (var item in _comboLanguages.Items)
                {
                    // Last pass: English. If no item is tagged "en" either, the combo is left with
                    // no selection.
                    if ("en".Equals((((ComboBoxItem)item).Tag.ToString())))
                    {
                        ((ComboBoxItem)item).IsSelected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached list and rebuilds it only when it is null or the properties cache is
        /// empty. If the config check fails before any list was built, the getter can still return
        /// null, because the reload logs the error and never assigns the field.
        /// </summary>
        public IList<CameraProperties> Cameras
        {
            get
            {
                // Cache is null or empty
                if (_listCameras == null || CameraProperties.IsCacheEmpty) 
                {
                    ReloadCamerasList();
                }
                return _listCameras;
            }
        }

        public void UpdateCamerasPropertiesCache()
        {
            // Forces a rebuild whatever the cache state, unlike the Cameras getter.
            ReloadCamerasList();
        }

        /// <summary>
        /// Updates cameras source list. This method is used when any camera is added, ordered or removed
        /// </summary>
        private void ReloadCamerasList()
        {
            // Every failure is logged and swallowed, so callers see whatever _listCameras holds
            // afterwards.
            try 
            {
                // Throwing here lands in the catch below before _listCameras is replaced, so the
                // previous list, or null, is kept.
                if (!MediaUtils.ValidateConfig())
                {
                    throw new System.Exception("config.xml is corrupted");
                }

                // The list is replaced before the config is read. If the config cache is null, the
                // early return below leaves it empty.
                _listCameras = new List<CameraProperties>();
                
                // Ids list
                List<long> configCamerasIds = new List<long>();
                // Only the reading of ids happens under the config lock. Camera properties are
                // fetched after the lock is released.
                lock (CameraProperties.ConfigFileLock)
                {
                    XDocument xDoc = CameraProperties.ConfigCache;
                    if (xDoc == null) return;

                    // The maximum is rebuilt from scratch, so the Id of a camera removed from
                    // config no longer counts. For example, ids 3, 7 and 5 leave MaxCameraId at 7.
                    MediaUtils.MaxCameraId = 0; // Must reset
                    // These are already cached so should work fast
                    XElement xElCameras = xDoc.Element(@"Cameras");
                    // Cameras without OrderNum sort as Int16.MaxValue, so they come after numbered
                    // ones. For example, order numbers 2, missing and 1 give the order 1, 2,
                    // missing. A non-numeric OrderNum makes Int32.Parse throw when the query runs,
                    // which ends the reload in the catch.
                    var enumCameras = xElCameras.Elements(@"Camera").OrderBy(p => p.Element(@"OrderNum") == null ? Int16.MaxValue : Int32.Parse(p.Element(@"OrderNum").Value));
                    // The ordered query is lazy: Count() runs the sort once, and the foreach below
                    // runs it again.
                    if (enumCameras != null && enumCameras.Count() > 0)
                    {
                        foreach (XElement xel in enumCameras)
                        {
                            // Camera elements with no Id attribute, or with an Id that does not
                            // parse as a long, are skipped without logging.
                            if (xel.Attribute(@"Id") != null)
                            {
                                long configCamId;
                                if (long.TryParse(xel.Attribute(@"Id").Value, out configCamId))
                                {     
                                    // Collect configuration camera Ids        
                                    configCamerasIds.Add(configCamId);

                                    // Camera Id is unique identificator of the camera entity across the application
                                    if (MediaUtils.MaxCameraId < configCamId)
                                    {
                                        // Save last camera Id in static property
                                        MediaUtils.MaxCameraId = configCamId;
                                    }
                                }
                            }
                        }
                    }
                }

                // Ids keep the OrderNum order, so the list is built in display order.
                foreach (long id in configCamerasIds)
                {
                    // Get camera properties by ID
                    CameraProperties cameraProperties = CameraProperties.GetInstance(id, true);
                    // Ids for which no properties instance is returned are left out.
                    if (cameraProperties != null)
                    {
                        // Add to list of displayed cameras
                        if (!StartupOptions.IsCamerasSetLimited || StartupOptions.CamerasLimitArray.Contains(id))
                        {
                            // When startup options limit the camera set, only ids in that set are
                            // shown. Without a limit, every resolved camera is added.
                            _listCameras.Add(cameraProperties);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public void SetSelectedCamera(CameraProperties cameraProperties)
        {
            // Null or disabled cameras are ignored.
            if (cameraProperties == null || !cameraProperties.IsEnabled)
            {
                return;
            }

            if (!_comboCameras.IsEnabled)
            {
                // The selection is applied only while the combo box is disabled.
                _comboCameras.SelectedItem = cameraProperties;
            }
        }

        public void UpdateCamerasList()
        {
            // The combo is rebound after the reload because the reload creates a new list
            // instance. The selection is recalculated only after rebinding, since it searches the
            // combo's items.
            ReloadCamerasList();
            _comboCameras.ItemsSource = Cameras;
            CalculateSelectedCamera();
            if (Const.IS_BOT_ENABLED)
            {
                UpdateCloudCameras();
                UpdateRemoteLiveView();
            }
            // Onvif cameras appear in list with the lag - ping them after LAN checking is done
            StartLanChecking(false); // Skip waiting ping list update
            // Discovery runs on a background task and at most one run is active at a time.
            StartWebUiDiscovery(); // Find https-webui cameras invisible to LAN scan
        }

        private void StartWebUiDiscovery()
        {
            // The flag moves from 0 to 1 atomically, so a second caller returns at once. It goes
            // back to 0 only when there are no cameras or the run throws. After a run that
            // completes, later calls do nothing.
            if (Interlocked.CompareExchange(ref _webUiDiscoveryDone, 1, 0) != 0) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var cams = Cameras;
                    // The total is -1 for a null list and 0 for an empty one. Both values are
                    // logged and both reset the flag so a later update can retry.
                    int total = cams == null ? -1 : cams.Count;
                    Logger.Info("WebUi DiscoverMissing: start, cameras=" + total);
                    if (total <= 0)
                    {
                        Interlocked.Exchange(ref _webUiDiscoveryDone, 0);
                        return;
                    }
                    IPCameraViewer.Tools.WebUiLocator.DiscoverMissing(cams);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Interlocked.Exchange(ref _webUiDiscoveryDone, 0);
                }
            });
        }

        /// <summary>
        /// All work is wrapped in try/catch because exceptions thrown from an async void method
        /// cannot be caught by the caller.
        /// </summary>
        public async void UpdateRemoteLiveView(bool updateIfAlreadyExists = false)
        {
            try
            {
                // Returns early with no cameras, with remote access off or unset, or without an
                // internet connection.
                if (Cameras == null || Cameras.Count == 0 
                    || !(ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed ?? false)
                    || !MediaUtils.IsConnectedToInternet())
                {
                    return;
                }

                // Remote links are retrieved on a thread-pool task, and the method resumes on the
                // caller's context afterwards. A null result means there is nothing to report.
                var cameraIds = await Task.Run(() => RetrieveRemoteLinks(updateIfAlreadyExists));
                if (cameraIds == null)
                {
                    return;
                }
                // update camera hyperlinks if needed
                if (CameraConnectionPropertiesChanged != null)
                {
                    // The event is raised only when it has subscribers and at least one camera id
                    // changed. The id list is passed as the sender argument.
                    if (cameraIds.Count > 0)
                    {
                        CameraConnectionPropertiesChanged(cameraIds, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Selection works in stages: the stored selected Id, then the default CameraId setting,
        /// then the first item. For example, if stored Id 5 is gone and default CameraId 3 is
        /// present, camera 3 is selected. If neither is present, index 0 is used. With no items,
        /// nothing is selected.
        /// </summary>
        public void CalculateSelectedCamera()
        {
            // FIRST. Main screen is just initlaized - settings has ALREADY BEEN LOADED BEFORE and ID must be saved
            if (ApplicationProperties.SelectedCameraSettings.Id != null) 
            {
                foreach (var item in _comboCameras.Items)
                {
                    CameraProperties cameraProperties = item as CameraProperties;
                    if (cameraProperties != null && 
                        cameraProperties.Id == ApplicationProperties.SelectedCameraSettings.Id && 
                        (!StartupOptions.IsCamerasSetLimited || StartupOptions.CamerasLimitArray.Contains(cameraProperties.Id)))
                    {
                        // The match must also pass the startup camera limit, if one is set.
                        _comboCameras.SelectedItem = item;
                        break;
                    }
                }  
            }

            // SECOND. Cameras list has been updated while main window shown and DOES NOT HAVE NECESSARY ID
            // FIRST. Main screen is just initlaized - settings has ALREADY BEEN LOADED BEFORE and has EMPTY Id but has config.xml
            if ((ApplicationProperties.SelectedCameraSettings.Id == null || _comboCameras.SelectedIndex == -1) && _comboCameras.Items.Count > 0)
            {
                // A default CameraId of 0 skips this lookup and goes straight to the first-item
                // fallback.
                if (Properties.Settings.Default.CameraId != 0) // read the default setting upon first launch and if camera is still present
                {
                    foreach (var item in _comboCameras.Items)
                    {
                        CameraProperties cameraProperties = item as CameraProperties;
                        if (cameraProperties != null
                            && cameraProperties.Id == Properties.Settings.Default.CameraId
                            && (!StartupOptions.IsCamerasSetLimited || StartupOptions.CamerasLimitArray.Contains(cameraProperties.Id)))
                        {
                            _comboCameras.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Nothing to do - select and save first camera in the list
                if (_comboCameras.SelectedIndex == -1)
                {
                   // Reached only when the combo has at least one item, so index 0 always exists
                   // here.
                   _comboCameras.SelectedIndex = 0;
                }
            }
        }

        public void UpdateCloudCameras()
        {
            // Syncing happens only when the bot feature is enabled, a connector with a camera set
            // exists and remote access is on. It works on _listCameras directly and does not
            // trigger a reload.
            if (!Const.IS_BOT_ENABLED
                || _cloudBotConnector == null
                || _cloudBotConnector.Cameras == null
                || !(ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed ?? false))
            {
                return;
            }
            
            // Add cameras
            foreach (var localCamera in _listCameras) // Cameras from config(memory) incoming
            {
                // Local and cloud cameras are matched by Id as text. For example, local long id 12
                // matches cloud id "12". Each local camera is checked against every cloud camera.
                bool merged = false;
                foreach (var cloudCamera in _cloudBotConnector.Cameras) // Cameras we have already added to the cloud connector
                {
                    if (localCamera.Id.ToString() == cloudCamera.Id) 
                    {
                        merged = true; // Camera is aready present in cloud camera set
                        break;
                    }
                }
                // Need to find camera in cloud connector (config.xml)
                if (!merged) // not found - Just add new camera to cloud connector (to config.xml)
                {
                    // A failed add is logged and the loop moves on to the next camera.
                    try
                    {
                        _cloudBotConnector.AddCamera(new SelleZa.Bridge.Domain.Camera()
                            {
                                Id = localCamera.Id.ToString(),
                                Name = localCamera.Name,
                                OrderNumber = localCamera.OrderNum,
                                IsEnabled = localCamera.IsEnabled
                            });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }

            // Remove cameras
            var cloudCameras = _cloudBotConnector.Cameras.ToArray();
            // The cloud cameras are copied to an array first, so removing entries does not alter
            // the collection being iterated.
            foreach (var cloudCamera in cloudCameras)
            {
                bool contains = false;
                foreach (var camera in _listCameras)
                {
                    if (camera.Id.ToString() == cloudCamera.Id)
                    {
                        contains = true;
                        break;
                    }
                }
                if (!contains)
                {
                    try
                    {
                        // Cloud cameras with no local camera of the same Id are removed, and each
                        // failure is logged separately.
                        _cloudBotConnector.RemoveCamera(cloudCamera.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
        }

        public void NotifyAboutMotionDetected(long cameraId, System.Windows.Media.Imaging.BitmapSource bitmapSource, IList<System.Drawing.Point[]> countors, float rotateAngle, bool isReflect)
        {
            try
            {
                // Notices are throttled per camera. With, say, a 5000 ms timeout, a detection 3000
                // ms after the last notice is dropped, while one 6000 ms after it goes on.
                CloudGate.MotionDetectedArguments cameraMotionDetectedArguments = CloudGate.CloudConnector.GetCameraMotionDetectedArguments(cameraId.ToString());
                if ((DateTime.Now - cameraMotionDetectedArguments.LastTimeUserNotified).TotalMilliseconds 
                    <= Const.TIMEOUT_MOTION_DETECTED_NOTIFICATION) // Duplicated detection
                {
                    return;         
                }
                
                // We can only notify user via web interface but even not all notification should be sent
                if (countors == null 
                    || countors.Count == 0
                    || _cloudBotConnector == null
                    || !_cloudBotConnector.IsConnected)
                {
                    return;
                }
                
                // The send runs on a BackgroundWorker thread. Arguments travel as an object array
                // and are unpacked by position.
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                worker.DoWork += new System.ComponentModel.DoWorkEventHandler((object obj, System.ComponentModel.DoWorkEventArgs args) =>
                {     
                    try 
                    {
                        // The connector field is read again on the worker thread before it is
                        // used.
                        if (_cloudBotConnector != null)
                        {
                            object[] arguments = args.Argument as object[];
                            if (arguments != null)
                            {
                                // The array order and exact types must match what RunWorkerAsync
                                // receives: long, BitmapSource, list of point arrays, float, bool.
                                // Unboxing to any other type throws and is logged.
                                long prevCameraId = (long)arguments[0];
                                System.Windows.Media.Imaging.BitmapSource bitmapSource1 = (System.Windows.Media.Imaging.BitmapSource)arguments[1];
                                IList<System.Drawing.Point[]> countors1 = (IList<System.Drawing.Point[]>)arguments[2];
                                float rotateAngle1 = (float)arguments[3];
                                bool isReflect1 = (bool)arguments[4];

                                // The camera id is sent as text, the same form used for cloud
                                // camera ids above.
                                _cloudBotConnector.MotionDetected(prevCameraId.ToString(), bitmapSource1, countors1, rotateAngle1, isReflect1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                });
                worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler((object obj, System.ComponentModel.RunWorkerCompletedEventArgs args) => 
                {
                });
                // The order of this array defines the indexes unpacked in DoWork.
                worker.RunWorkerAsync(new object[] { cameraId, bitmapSource, countors, rotateAngle, isReflect });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
