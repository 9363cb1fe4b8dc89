/*
 * Reads main-screen display options live from the main window's controls on each access,
 * substituting constants where a control holds nothing usable.
 */
namespace IpCameraViewer
{
    public class DynamicMainScreenSettings
    {
        private MainWindow _mainWindow;

        public DynamicMainScreenSettings(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public int SlideShowDelay
        {
            get
            {
                var value = (int?)_mainWindow._slideShowDelay.Value;
                // Null and 0 both mean unset and fall back to the default delay; the tile sizes
                // below use the same rule with their own defaults.
                return value is null or 0 ? IpCameraViewer.Tools.Static.Const.SLIDE_SHOW_DEFAULT_DELAY : value.Value;
            }
        }

        public bool IsTileWidthAutoCalc => _mainWindow._checkTileSizeAutoCalc.IsChecked ?? false;

        public int TileWidth
        {
            get
            {
                var value = (int?)_mainWindow._videoWallTileWidth.Value;
                return value is null or 0 ? IpCameraViewer.Tools.Static.Const.DEFAULT_TILE_WIDTH : value.Value;
            }
        }

        public int TileHeight
        {
            get
            {
                var value = (int?)_mainWindow._videoWallTileHeight.Value;
                return value is null or 0 ? IpCameraViewer.Tools.Static.Const.DEFAULT_TILE_HEIGHT : value.Value;
            }
        }

        public bool? IsDenyStretch => _mainWindow._checkDenyStretchImage.IsChecked;

        /// <summary>
        /// Checking deny-stretch forces proportions to be kept whatever the second box says; null
        /// on either box counts as unchecked.
        /// </summary>
        public bool IsMaintainImageProportions => (IsDenyStretch ?? false) || (_mainWindow._checkMaintainProportions.IsChecked ?? false);

    }
}
