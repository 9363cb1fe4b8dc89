/*
 * A round numbered badge that raises PropertyChanged by hand for binding. Number and Diameter
 * notify under their own names, and Diameter also notifies LabelFontSize. BackColor notifies only
 * BackColorBrush, the computed brush that bindings read.
 */
using System.Windows;
using System.Windows.Media;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for NumberRounded.xaml
    /// </summary>
    public partial class NumberRounded : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public NumberRounded()
        {
            InitializeComponent();
        }

        private int _number = 0;

        public int Number
        {
            get { return _number; }
            set { _number = value; NotifyPropertyChanged("Number"); }
        }
        private int _diameter = 50;
        public int Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                NotifyPropertyChanged("Diameter");
                NotifyPropertyChanged("LabelFontSize");
            }
        }
        public float LabelFontSize
        {
            get
            {
                // Half the diameter; the default 50 gives 25.
                return (float)Diameter / 2.0f;
            }
        }
        /// <summary>
        /// string color example: #0095E8
        /// </summary>
        private string _backColor = "#0095E8";

        public Brush BackColorBrush
        {
            get
            {
                // Parses the color string on every read, so a string BrushConverter cannot parse
                // throws when this is read.
                return (SolidColorBrush)new BrushConverter().ConvertFrom(BackColor);
            }
        }

        public string BackColor
        {
            get { return _backColor; }
            set
            {
                _backColor = value;
                NotifyPropertyChanged("BackColorBrush");
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
