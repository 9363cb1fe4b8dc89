/*
 * Wraps one recorded video file for a data-bound list, supplying its start time, length, display
 * strings and text colour. The start time is read from the file name, or else worked back from the
 * last write time minus the duration. The duration is read once, from the Windows shell media
 * property or else from ffprobe, and then cached. Ordering and equality depend only on the start
 * time, and a new FilePath raises change notifications for the path and the colour.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using FFmpegProcessor;
using IpCameraViewer.Tools.Static;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Monitoring;

namespace IpCameraViewer.Pages
{
    public class Record : INotifyPropertyChanged, IComparable
    {
        private TimeSpan? _duration = null;
        private System.IO.FileInfo _fileInfo;
        private DateTime _creationTime;

        public event PropertyChangedEventHandler PropertyChanged;

        public Record(System.IO.FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
            // The name is parsed without the calm-down suffix and the extension, so "<stamp>" +
            // that suffix + ".mp4" still parses. If parsing fails, DurationTimeSpan is read here,
            // which probes the file during construction: a file last written at 12:10:00 that
            // lasts 10 minutes gets 12:00:00.
            if (!DateTime.TryParseExact(fileInfo.Name.Replace(Const.RTSP_CALM_DOWN_FILE_EXTENSION, String.Empty).Replace(fileInfo.Extension, String.Empty), Const.MEDIA_DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out _creationTime))
                _creationTime = _fileInfo.LastWriteTime.AddSeconds(-DurationTimeSpan.TotalSeconds);
        }

        public string GetName()
        {
            return _fileInfo.Name;
        }

        /// <summary>
        /// The video stream's bit rate as ffprobe reports it; 0 when it can't be read.
        /// </summary>
        public async Task<int> GetBitRateAsync()
        {
            try
            {
                using (var ffProcessor = new FFprobeChecker())
                {
                    var streamInfo = await ffProcessor.GetVideoInfoAsync(FilePath);
                    return streamInfo?.BitRate ?? 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return 0;
            }
        }

        #region Properties

        public TimeSpan DurationTimeSpan
        {
            get
            {
                // The check is on null, so a zero duration from a failed read is cached as well
                // and never retried.
                if (_duration == null)
                {
                    Task<TimeSpan> t1 = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            using (ShellObject shell = ShellObject.FromParsingName(FilePath))
                            {
                                IShellProperty prop = shell.Properties.System.Media.Duration;
                                // The shell reports the duration in 100-nanosecond units, so
                                // dividing by 10000 gives milliseconds: 600,000,000 becomes 60,000
                                // ms, which is one minute. A missing value fails the cast and
                                // falls through to ffprobe.
                                return TimeSpan.FromMilliseconds((UInt64)prop.ValueAsObject / 10000);
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var ffProcessor = new FFprobeChecker();
                                var streamInfo = ffProcessor.GetVideoInfo(FilePath);
                                // A null streamInfo makes both comparisons false, so it falls to
                                // zero. A negative start-adjusted length falls back to the raw
                                // Duration.
                                if (streamInfo?.DurationMinusStart.TotalMilliseconds > 0)
                                {
                                    return streamInfo.DurationMinusStart;
                                }
                                else if (streamInfo?.DurationMinusStart.TotalMilliseconds < 0)
                                {
                                    return streamInfo.Duration;
                                }
                                else return TimeSpan.FromMilliseconds(0);
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Logger.Error(ex);
                                return TimeSpan.FromMilliseconds(0);
                            }
                        }
                    });
                    // Result blocks the calling thread, which may be the UI thread, until the
                    // probe finishes.
                    this._duration = t1.Result;
                }
                return this._duration.Value;
            }
        }

        public DateTime GetCreated()
        {
            return _creationTime;
        }

        public DateTime GetFinished()
        {
            return _creationTime.Add(DurationTimeSpan);
        }

        public string Created
        {
            get
            {
                return _creationTime.ToString(System.Threading.Thread.CurrentThread.CurrentUICulture);
            }
        }

        public SolidColorBrush ForegroundColor
        {
            get
            {
                // Matching is case-insensitive; a new brush is built on every read for calm-down
                // files.
                return FilePath.EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase) ? (SolidColorBrush)new BrushConverter().ConvertFrom("#F4D03F") : Brushes.White;
                
            }
        }

        public string DurationAsString
        {
            // "hh" is the hours component only, so whole days of a very long recording are not
            // shown.
            get { return DurationTimeSpan.ToString("hh':'mm':'ss"); }
        }

        public string FilePath
        {
            get
            {
                return _fileInfo.FullName;
            }
            set
            {
                // Only the file reference changes; the cached duration and the parsed start time
                // are kept.
                _fileInfo = new System.IO.FileInfo(value);
                NotifyPropertyChanged(nameof(FilePath));
                NotifyPropertyChanged(nameof(ForegroundColor));
            }
        }
        #endregion
        public void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool ContainsDateTime(DateTime dateTime)
        {
            var relativeSpan = dateTime - GetCreated();
            // Both ends are inclusive: for a start of 12:00 and a length of 10 minutes, 12:10:00
            // matches but 12:10:01 does not.
            return GetCreated() <= dateTime && relativeSpan.TotalMilliseconds >= 0 && relativeSpan <= DurationTimeSpan;
        }

        public int CompareTo(object rec)
        {
            // A null or non-Record argument turns into null through the cast and throws here.
            return GetCreated().CompareTo((rec as Record).GetCreated());
        }

        public override bool Equals(Object rec)
        {
            // Two records with the same start time are equal even if their paths differ.
            return (rec is Record) && (this.CompareTo((Record)rec) == 0);
        }
    }
}
