/*
 * Restarts whichever media page the main frame is showing, parses the command-line arguments into
 * StartupOptions, and reads text appearance live from the window's controls. StartupOptions skips
 * the first argument and scans each later argument that starts with '-' one letter at a time; each
 * letter sets flags, and some letters read the following argument as their value. Parsing problems
 * are written to ErrorMessage, and the constructor does not throw them, so callers should check
 * that property after construction. DynamicAppearanceSettings holds no values of its own: every
 * property read goes back to the window's combo boxes, toggles and color pickers.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using AutoUpdaterDotNET;
using IpCameraViewer.Control;
using IpCameraViewer.Pages;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Monitoring;
using Newtonsoft.Json;
using OnvifProcessor;
using Quartz;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xaml;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Size = System.Windows.Size;


namespace IpCameraViewer
{
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so one dictionary is shared by every MainWindow instance; being a
        /// ConcurrentDictionary, it can be read and written from several threads without extra
        /// locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _motionDetectedDates = new ConcurrentDictionary<string, DateTime>();

        private void RestartActiveStreams()
        {
            try
            {
                // Logs the first item of _currentFrame, or the word null when no frame is set, so
                // the restart can be matched to the frame being shown.
                Logger.DebugOut("RestartActiveStreams: current frame = " + (_currentFrame?.Item1.ToString() ?? "null"));

                var content = _mainFrame.Content as Page;

                // Only two page types react: Tiles restarts all of its streams and LiveView
                // restarts its single stream. Any other page in the frame, or an empty frame, does
                // nothing.
                if (content is Pages.Tiles tiles)
                    tiles.RestartMediaStreams();

                else if (content is LiveView liveView)
                    liveView.RestartMediaStream();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a failed restart never reaches the
                // caller.
                Logger.Error(ex);
            }
        }

        public enum WindowMode
        {
            Normal,
            FullScreen
        }
    }

    public class StartupOptions
    {
        public string[] startupArgs;

        /// <summary>
        /// Leaves every flag false, CameraId zero and both arrays null, so IsCamerasSetLimited is
        /// false.
        /// </summary>
        public StartupOptions() { }
        public StartupOptions(string[] args)
        {
            try
            {
                // Index 0 is skipped and later arguments are copied one place down. With no
                // arguments at all, the length becomes -1, the array creation throws, and the
                // outer catch stores that message in ErrorMessage.
                startupArgs = new string[args.Length - 1];

                for (int i = 1; i < args.Length; i++)
                {
                    // Every argument is kept, including the values that follow option letters such
                    // as the 5 in "-a 5". Arguments that don't start with '-' set no flags.
                    startupArgs[i - 1] = args[i];

                    try
                    {
                        var arg = args[i];

                        // Letters can be combined in one argument: "-tf" sets IsTopmost and
                        // IsFullsize, and "--t" works too because '-' characters are skipped.
                        if (arg[0] == '-')
                        {
                            foreach (char c in arg.ToArray())
                            {
                                switch (c)
                                {
                                    case '-':
                                        continue;

                                    case 't':
                                        // Letters that take no value only set their flag to true.
                                        // None of them ever sets a flag back to false, except the
                                        // explicit resets shown in the cases.
                                        IsTopmost = true;
                                        continue;

                                    case 's':
                                        IsSpaceAllowed = true;
                                        continue;

                                    case 'f':
                                        IsFullsize = true;
                                        IsPositionSet = false;
                                        continue;

                                    case 'r':
                                        IsRecordStarted = true;
                                        continue;

                                    case 'u':
                                        IsUserMode = true;
                                        continue;

                                    case 'v':
                                        IsViewOnly = true;
                                        continue;

                                    case 'w':
                                        // The mode letters w, m, q, a and a single-id c clear the
                                        // other modes, so the last mode letter wins. For example,
                                        // "-w -a 5" ends with only IsArchiveView set.
                                        IsVideowall = true;
                                        IsOneToMany = false;
                                        IsSlideShow = false;
                                        IsLiveView = false;
                                        IsArchiveView = false;
                                        continue;

                                    case 'm':
                                        IsOneToMany = true;
                                        IsVideowall = false;
                                        IsSlideShow = false;
                                        IsLiveView = false;
                                        IsArchiveView = false;
                                        continue;
                                                                              
                                    case 'q':
                                        IsSlideShow = true;
                                        IsVideowall = false;
                                        IsOneToMany = false;
                                        IsLiveView = false;
                                        IsArchiveView = false;
                                        continue;

                                    case 'c':
                                        {
                                            // c reads the next argument. A single number such as
                                            // "12" selects live view of that camera. A
                                            // comma-separated list such as "3,7" becomes
                                            // CamerasLimitArray.
                                            var param = args.Length - 1 > i ? args[i + 1] : null;
                                            string[] cameraIds = null;

                                            if (args.Length - 1 > i && !string.IsNullOrEmpty(param) && long.TryParse(param, out var cameraId))
                                            {
                                                IsLiveView = true;
                                                IsVideowall = false;
                                                IsOneToMany = false;
                                                IsSlideShow = false;
                                                IsArchiveView = false;
                                                CameraId = cameraId;
                                            }
                                            else if (!string.IsNullOrEmpty(param) && Tools.MediaUtils.TrySplit(param, ',', ref cameraIds))
                                            {
                                                // With a list, live and archive view are turned off.
                                                // If no grid mode was chosen yet, videowall becomes
                                                // the default. A later -m or -q still replaces it.
                                                CamerasLimitArray = new long[cameraIds.Length];

                                                try
                                                {
                                                    for (int j = 0; j < cameraIds.Length; j++)
                                                        CamerasLimitArray[j] = long.Parse(cameraIds[j]);

                                                    IsLiveView = false;
                                                    IsArchiveView = false;

                                                    if (!IsOneToMany && !IsSlideShow && !IsVideowall)
                                                        IsVideowall = true;
                                                }
                                                catch (Exception)
                                                {
                                                    // A non-numeric entry ends up here. The exception is
                                                    // caught by the per-argument catch below, which
                                                    // copies this resource text into ErrorMessage.
                                                    throw new Exception(Properties.Resources.MainWindow_StartupC_Error);
                                                }
                                            }
                                            else
                                            {
                                                ErrorMessage = Properties.Resources.MainWindow_StartupC_Error;
                                                IsLiveView = false;
                                            }

                                        }
                                        continue;

                                    case 'a':
                                        {
                                            // Archive mode is set before the camera id is checked.
                                            // A missing or non-numeric id only adds the error
                                            // message, and IsArchiveView stays true.
                                            IsArchiveView = true;
                                            IsLiveView = false;
                                            IsVideowall = false;
                                            IsOneToMany = false;
                                            IsSlideShow = false;

                                            if (args.Length - 1 == i || !long.TryParse(args[i + 1], out long cameraId))
                                            {
                                                ErrorMessage = Properties.Resources.MainWindow_StartupA_Error;
                                                IsLiveView = false;
                                            }
                                            else CameraId = cameraId;
                                        }
                                        continue;

                                    // p and f cancel each other: whichever comes last decides
                                    // between a fixed rectangle and full size.
                                    case 'p':
                                        IsPositionSet = true;
                                        IsFullsize = false;

                                        if (args.Length - 1 == i)
                                            ErrorMessage = Properties.Resources.MainWindow_StartupP_Error;
                                        else
                                        {
                                            // The value must have 2 or 4 parts, for example
                                            // "100,50" or "100,50,800,600". Empty parts are
                                            // dropped, so "100,,50" counts as 2 parts.
                                            string[] wp = args[i + 1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                            if (wp != null && (wp.Length == 2 || wp.Length == 4))
                                            {
                                                // A part that is not an integer throws here. The
                                                // per-argument catch stores that exception's message
                                                // in ErrorMessage.
                                                int x = int.Parse(wp[0]);
                                                int y = int.Parse(wp[1]);

                                                // With only x and y given, width and height stay 0
                                                // in WindowPosition.
                                                int w = 0;
                                                int h = 0;

                                                if (wp.Length == 4)
                                                {
                                                    w = int.Parse(wp[2]);
                                                    h = int.Parse(wp[3]);
                                                }

                                                WindowPosition = new Rectangle(x, y, w, h);
                                            }
                                            else
                                            {
                                                ErrorMessage = Properties.Resources.MainWindow_StartupP_Error;
                                                IsPositionSet = false;
                                            }
                                        }
                                        continue;

                                    case 'e':
                                        IsPowerdownAllowed = true;
                                        continue;

                                    case 'h':
                                        IsStartInSystemTray = true;
                                        continue;

                                    case 'd':
                                        IsNetworkDelaySet = true;

                                        // The delay must be a positive integer. Zero, a negative
                                        // value, a non-number or a missing value clears
                                        // IsNetworkDelaySet.
                                        if (args.Length - 1 == i || !int.TryParse(args[i + 1], out int delay) || delay <= 0)
                                        {
                                            ErrorMessage = Properties.Resources.MainWindow_StartupD_Error;
                                            IsNetworkDelaySet = false;
                                        }
                                        else
                                        {
                                            // Values above 60 are clamped, so "-d 90" stores 60
                                            // and "-d 30" stores 30.
                                            if (delay > 60)
                                                delay = 60;

                                            NetworkAllowedDelay = delay;
                                        }
                                        continue;

                                    default:
                                        ErrorMessage = string.Format(Properties.Resources.MainWindow_StartupUnknown_Error, c);
                                        // break leaves only the switch, not the foreach. Scanning
                                        // goes on with the next letter, so in "-xt" the t is still
                                        // applied. A later error message replaces an earlier one.
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in one argument only skips the rest of that argument; the loop
                        // goes on with the next one.
                        ErrorMessage = ex.Message;
                        continue;
                    }
                }
            }
            catch(Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Returns the same array the constructor filled: all arguments after the first, or null if
        /// the parameterless constructor was used.
        /// </summary>
        public string[] StartupArgs => startupArgs;
        public bool IsTopmost { get; private set; }
        public bool IsSpaceAllowed { get; private set; }
        public bool IsFullsize { get; private set; }
        public bool IsPowerdownAllowed { get; private set; }
        public bool IsRecordStarted { get; private set; }
        public bool IsUserMode { get; private set; }
        public bool IsViewOnly { get; private set; }
        public bool IsVideowall { get; private set; }
        public bool IsOneToMany{ get; private set; }
        public bool IsSlideShow{ get; private set; }
        public bool IsLiveView { get; private set; }
        public bool IsArchiveView { get; private set; }
        public long CameraId { get; private set; }
        public long[] CamerasLimitArray { get; private set; }
        /// <summary>
        /// True whenever a camera list was given with c, even if later parsing of that list failed
        /// partway.
        /// </summary>
        public bool IsCamerasSetLimited => CamerasLimitArray != null;
        public bool IsPositionSet { get; private set; }
        public System.Drawing.Rectangle WindowPosition { get; private set; }
        public bool IsStartInSystemTray { get; private set; }
        public bool IsNetworkDelaySet { get; private set; }
        public int NetworkAllowedDelay { get; private set; }
        /// <summary>
        /// Holds only the most recent parsing error. It is null when parsing raised none, and
        /// callers can also set it.
        /// </summary>
        public string ErrorMessage { get; set; }
        public bool IsAlreadyUsed { get; set; }
    }

    /// <summary>
    /// Reads the thumbnail and live-view font and color settings straight from MainWindow's
    /// controls on every access. Because WPF controls belong to their dispatcher thread, these
    /// properties should be read on the window's UI thread.
    /// </summary>
    public class DynamicAppearanceSettings
    {
        private MainWindow _mainWindow;

        public DynamicAppearanceSettings(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// The selected item is cast to FontFamily, and null is returned when nothing is selected.
        /// </summary>
        public string FontName_Thumbs => ((FontFamily)_mainWindow._comboThumbsFontNames.SelectedItem)?.Source;
        /// <summary>
        /// The font size comes from the selected item's Tag, which must be a numeric string. No
        /// selection, or a Tag that isn't an integer string, gives null.
        /// </summary>
        public int? FontSize_Thumbs => ((ComboBoxItem)_mainWindow._comboThumbsFontSize.SelectedItem) is var item && item != null && int.TryParse(item.Tag as string, out int i) ? (int?)i : null;
        public bool? IsBold_Thumbs => _mainWindow._toggleThumbBold.IsChecked;
        public bool? IsItalic_Thumbs => _mainWindow._toggleThumbItalic.IsChecked;
        /// <summary>
        /// Falls back to the default tile color when the picker has no color selected.
        /// </summary>
        public Color Foreground_Thumb => _mainWindow._colorPickerThumbs.SelectedColor ?? Tools.Static.Const.DEFAULT_TILE_FONT_COLOR;

        public string FontName_LiveView => ((FontFamily)_mainWindow._comboLiveViewFontNames.SelectedItem)?.Source;
        /// <summary>
        /// Same result as FontSize_Thumbs: with no selection the Tag is null, TryParse fails, and
        /// null is returned.
        /// </summary>
        public int? FontSize_LiveView => int.TryParse(((ComboBoxItem)_mainWindow._comboLiveViewFontSize.SelectedItem)?.Tag as string, out int i) ? (int?)i : null;
        public bool? IsBold_LiveView => _mainWindow._toggleLiveViewBold.IsChecked;
        public bool? IsItalic_LiveView => _mainWindow._toggleLiveViewItalic.IsChecked;
        /// <summary>
        /// Falls back to the default live-view font color when the picker has no color selected.
        /// </summary>
        public Color Foreground_LiveView => _mainWindow._colorPickerLiveView.SelectedColor ?? Tools.Static.Const.DEFAULT_LIVE_VIEW_FONT_COLOR;
    }
}
