/*
 * A WPF window for drawing motion detection areas over a camera snapshot. Left clicks add corners
 * to the polygon being drawn; a double click, a click near its first corner or a right click ends
 * it, and with no polygon in progress a click on a finished one selects it for removal. Finished
 * polygons sit both in _polygons and among the canvas children, while an unfinished one is only on
 * the canvas. Corners are canvas pixels, rescaled on each size change against _pointsSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace IpCameraViewer
{
    /// <summary>
    /// Editor for the motion detection areas of one camera, drawn as polygons over its snapshot.
    /// The caller reads GetPolygons and GetCanvasSize when the window closes.
    /// </summary>
    public partial class MotionAreaWindow
    {
        private readonly List<Polygon> _polygons = new List<Polygon>();
        /// <summary>
        /// The polygon being drawn, or null between areas; it joins _polygons only in
        /// FinishCurrent.
        /// </summary>
        private Polygon _current;
        private Polygon _selected;
        // The canvas size the points refer to; they are rescaled when the canvas changes size.
        private Size _pointsSize;

        public MotionAreaWindow(string cameraName, string thumbPath, float rotateAngle, bool isReflect, IList<Polygon> areas, Size canvasSize)
        {
            InitializeComponent();
            Title = cameraName + " - " + Properties.Resources.MotionAreaWindow_MotionDetectionAreas;

            if (File.Exists(thumbPath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open, and
                // IgnoreImageCache rereads it instead of reusing an older decode of the same URI.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // GetFullPath is needed because Uri(string) throws on a relative path.
                bmp.UriSource = new Uri(System.IO.Path.GetFullPath(thumbPath));
                bmp.EndInit();
                _image.Source = bmp;
            }
            else
            {
                // No snapshot yet: the whole area is the canvas.
                _gridImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                _gridImage.VerticalAlignment = VerticalAlignment.Stretch;
            }

            // Same mirroring as the camera views: X at 0/180 degrees, Y at 90/270.
            bool isUpright = (rotateAngle / 90f) % 2f == 0;
            _scale.ScaleX = isReflect && isUpright ? -1 : 1;
            _scale.ScaleY = isReflect && !isUpright ? -1 : 1;
            _rotate.Angle = rotateAngle;

            // Set before the areas are added, so the first SizeChanged rescales them from the size
            // they were saved at; a zero size skips that rescale.
            _pointsSize = canvasSize;
            if (areas != null)
            {
                foreach (var area in areas)
                {
                    _current = NewPolygon(area.Points);
                    FinishCurrent();
                }
            }
        }

        public IList<Polygon> GetPolygons()
        {
            // An area still being drawn counts once it has three corners.
            FinishCurrent();
            // Copies carry only the points, with no brushes and no place on the canvas; their
            // corners are in the current canvas pixels that GetCanvasSize reports.
            return _polygons.Select(p => new Polygon { Points = p.Points.Clone() }).ToList<Polygon>();
        }

        public Size GetCanvasSize()
        {
            return new Size(_canvas.ActualWidth, _canvas.ActualHeight);
        }

        private Polygon NewPolygon(PointCollection points)
        {
            var polygon = new Polygon
            {
                Points = points.Clone(),
                Fill = new SolidColorBrush(Color.FromArgb(90, 231, 80, 90)),
                Stroke = Brushes.Orange,
                StrokeThickness = 2
            };
            _canvas.Children.Add(polygon);
            return polygon;
        }

        private void FinishCurrent()
        {
            if (_current == null)
                return;
            if (_current.Points.Count >= 3)
            {
                _current.Stroke = Brushes.Red;
                _polygons.Add(_current);
            }
            else
            {
                _canvas.Children.Remove(_current);
            }
            _current = null;
        }

        private void Select(Polygon polygon)
        {
            if (_selected != null)
                _selected.Stroke = Brushes.Red;
            _selected = polygon;
            if (_selected != null)
                _selected.Stroke = Brushes.Yellow;
            _buttonRemoveArea.IsEnabled = _selected != null;
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The closed polygons are the only ones selectable; during drawing, a click on any
            // shape adds a corner instead.
            if (_current == null && e.OriginalSource is Polygon polygon && _polygons.Contains(polygon))
            {
                Select(polygon);
                return;
            }

            Select(null);
            Point point = e.GetPosition(_canvas);
            if (_current == null)
            {
                _current = NewPolygon(new PointCollection());
            }
            else if (e.ClickCount == 2 || (_current.Points.Count >= 3 && (point - _current.Points[0]).Length < 8))
            {
                FinishCurrent();
                return;
            }
            _current.Points.Add(point);
        }

        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            FinishCurrent();
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With no known earlier size the division is skipped and only the new size is
            // recorded; from 400x300 to 800x600 every coordinate doubles, the unfinished polygon
            // included.
            if (_pointsSize.Width > 0 && _pointsSize.Height > 0)
            {
                double scaleX = e.NewSize.Width / _pointsSize.Width;
                double scaleY = e.NewSize.Height / _pointsSize.Height;
                foreach (Polygon polygon in _canvas.Children)
                {
                    polygon.Points = new PointCollection(polygon.Points.Select(p => new Point(p.X * scaleX, p.Y * scaleY)));
                }
            }
            _pointsSize = e.NewSize;
        }

        private void RemoveArea_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null)
                return;
            // Removed from both lists, since a finished area lives in each.
            _polygons.Remove(_selected);
            _canvas.Children.Remove(_selected);
            Select(null);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
