/*
 * Reads advanced options live from the main window's controls on each property access, so nothing
 * is cached here, and a null checkbox state counts as false. UILanguage is the exception and comes
 * from stored application properties instead.
 */
using System;

namespace IpCameraViewer
{
    public class DynamicAdvancedSettings
    {
        private MainWindow _mainWindow;
        public DynamicAdvancedSettings(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Enables or disables video conversion (RenteFen Mobile Compatibility)
        /// </summary>
        public bool IsVideoConversionEnabled => _mainWindow._checkVideoConversion.IsChecked ?? false;

        public bool IsMagnifierLiveViewEnabled => _mainWindow._checkLiveViewMagnifier.IsChecked ?? false;

        /// <summary>
        /// Все, кроме текущего просмотра (плейлист, архив, дорожки)
        /// </summary>
        public bool IsMagnifierArchiveEnabled => _mainWindow._checkArchiveMagnifier.IsChecked ?? false;

        public bool IsMagnifierOneToManyEnabled => _mainWindow._checkOneToManyMagnifier.IsChecked ?? false;

        public double VideoRecordDurationMinutes
        {
            get
            {
                try
                {
                    // The inner .Value throws when the numeric box is empty; the catch logs it and
                    // the getter falls back to the minimum duration constant.
                    return _mainWindow._numericMovieLength.Value.Value;
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
                return IpCameraViewer.Tools.Static.Const.VIDEO_RECORD_MIN_DURATION;
            }
        }

        /// <summary>
        /// Converts minutes to milliseconds and truncates: 1.5 minutes gives 90000.
        /// </summary>
        public int VideoRecordDurationMilliSeconds => (int)(VideoRecordDurationMinutes * 60 * 1000);

        public string UILanguage => IpCameraViewer.Tools.ApplicationProperties.AdvancedSettings.UILanguage;
    }
}
