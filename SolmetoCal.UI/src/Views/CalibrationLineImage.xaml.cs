/*
 * Shows a bitmap with overlay elements (MagnetLineOptimal, MagnetLineRangeEnd and DesignerItem)
 * that stay aligned with the image as Scale zooms it. Each dependency property's change callback
 * passes the new value into its CLR setter, so values set by bindings or XAML get the same side
 * effects as values set in code. Magnet values are kept in unscaled image units and multiplied by
 * Scale when drawn. When Scale changes, DesignerItem is rescaled by the ratio to _lastScale and
 * the lines are then redrawn from the result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Markup;


namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for CalibrationLineImage.xaml
    /// </summary>
    public partial class CalibrationLineImage : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Both are rounded up with Math.Ceiling and are set on Loaded and again when an image of a
        /// different size arrives; before that they are 0, so a Scale change at that point yields
        /// ScaledWidth and ScaledHeight of 0.
        /// </summary>
        private double _defaultWidth;      // Store size of actual Image
        private double _defaultHeight;     // Store size of actual Image
        /// <summary>
        /// Starts at the default Scale of 1.0, the scale at which overlay positions set before any
        /// scale change were placed. A value of 0 means there are no earlier positions to convert from.
        /// </summary>
        private double _lastScale = 1.0;     // Store the last scale to scale canvas positions properly

        /// <summary>
        /// Raised by the CLR setters of Scale, ScaledWidth, ScaledHeight and MagnetOptimalPos,
        /// alongside WPF's own dependency property notifications.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public CalibrationLineImage()
        {
            InitializeComponent();
            // The sizes are read on Loaded because ActualWidth and ActualHeight are 0 before
            // layout; for example, an image laid out at 640.3 by 480 is stored as 641 by 480 and
            // gives a ScaledWidth of 961.5 at Scale 1.5.
            this.Loaded += (s, e) =>
            {
                _defaultWidth = Math.Ceiling(ActiveImage.ActualWidth);
                _defaultHeight = Math.Ceiling(ActiveImage.ActualHeight);
                ScaledWidth = Scale * _defaultWidth;
                ScaledHeight = Scale * _defaultHeight;
            };
        }

        public BitmapImage ImgSrc
        {
            get { return (BitmapImage)GetValue(ImgSrcProperty); }
            set { SetValue(ImgSrcProperty, value); }
        }

        /// <summary>
        /// Scaled sizes are recomputed only when the rounded-up size differs from the stored one,
        /// so an image of the same size leaves them as they are and a null image keeps the previous
        /// size.
        /// </summary>
        private static void ImgSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            BitmapImage newImg = (BitmapImage)e.NewValue;
            if (newImg != null)
                if ((control._defaultWidth != Math.Ceiling(newImg.Width)) || (control._defaultHeight != Math.Ceiling(newImg.Height)))
                {
                    control._defaultWidth = Math.Ceiling(newImg.Width);
                    control._defaultHeight = Math.Ceiling(newImg.Height);
                    control.ScaledWidth = control.Scale * control._defaultWidth;
                    control.ScaledHeight = control.Scale * control._defaultHeight;

                }
            // The property already holds this value, and WPF does not call the change callback for
            // an unchanged value, so this line does not recurse.
            control.ImgSrc = newImg;
        }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            // When code assigns Scale, UpdateCanvasPositions runs twice: once through ScaleChanged
            // and once here. The second call finds _lastScale already equal to the value, so its
            // ratio is 1 and nothing moves.
            set
            {
                SetValue(ScaleProperty, value);
                OnPropertyChanged("Scale");
                OnPropertyChanged("ScaledWidth");
                OnPropertyChanged("ScaledHeight");
                UpdateCanvasPositions(value);
            }
        }

        public double ScaledWidth
        {
            get { return (double)(GetValue(ScaledWidthProperty)); }
            set
            {
                SetValue(ScaledWidthProperty, value);
                OnPropertyChanged("ScaledWidth");
            }
        }

        public double ScaledHeight
        {
            get { return (double)(GetValue(ScaledHeightProperty)); }
            set
            {
                SetValue(ScaledHeightProperty, value);
                OnPropertyChanged("ScaledHeight");
            }
        }

        /// <summary>
        /// Both size callbacks go through the setters so that a bound value also raises
        /// PropertyChanged; the repeated SetValue is a no-op and does not trigger the callback
        /// again.
        /// </summary>
        private static void ScaledWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            control.ScaledWidth = (double)e.NewValue;
        }

        private static void ScaledHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            control.ScaledHeight = (double)e.NewValue;
        }

        /// <summary>
        /// The Scale setter, which rescales the overlays, runs before the sizes are recomputed; for
        /// example, an 800 by 600 image at Scale 0.5 gives 400 by 300.
        /// </summary>
        private static void ScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage Line = d as CalibrationLineImage;
            Line.Scale = (double)e.NewValue;
            Line.ScaledWidth = Line.Scale * Line._defaultWidth;
            Line.ScaledHeight = Line.Scale * Line._defaultHeight;
        }

        public double MagnetOptimalPos
        {
            get { return (double)GetValue(MagnetOptimalPosProperty); }
            // Both endpoints get the same Y, so the line is horizontal at the unscaled position
            // times Scale; 120 at Scale 0.5 places it at Y 60.
            set
            {
                MagnetLineOptimal.Y1 = value * Scale;
                MagnetLineOptimal.Y2 = value * Scale;
                SetValue(MagnetOptimalPosProperty, value);
                OnPropertyChanged("MagnetOptimalPos");
            }
        }

        private static void MagnetOptimalPosChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            control.MagnetOptimalPos = (double)e.NewValue;
        }

        public double MagnetUpperLimit
        {
            // The upper limit is read back from DesignerItem's canvas top divided by Scale, not
            // from the dependency property; a top of 100 at Scale 2 reads as 50.
            get { return (double)Canvas.GetTop(DesignerItem) / Scale; }
            set
            {
                Canvas.SetTop(DesignerItem, value * Scale);
            }
        }

        private static void MagnetUpperLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            control.MagnetUpperLimit = (double)e.NewValue;
        }

        public double MagnetLowerLimit
        {
            // The lower limit is stored as DesignerItem's height, so it is a length within the
            // item and not a canvas coordinate.
            get { return (double)DesignerItem.Height / Scale; }
            set
            {
                DesignerItem.Height = value * Scale;
                MagnetLineRangeEnd.Y1 = DesignerItem.Height;
                MagnetLineRangeEnd.Y2 = DesignerItem.Height;
            }
        }

        private static void MagnetLowerLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationLineImage control = d as CalibrationLineImage;
            control.MagnetLowerLimit = (double)e.NewValue;
        }

        /// <summary>
        /// Uses the ratio of the new scale to _lastScale, so the unscaled values are not needed.
        /// For example, going from 1.0 to 2.0 turns a top of 50 and a height of 30 into 100 and 60.
        /// </summary>
        private void UpdateCanvasPositions(double new_scale)
        {
            // With no previous scale, the scale is only recorded. Returning here also prevents dividing
            // by zero below.
            if (_lastScale == 0)
            {
                _lastScale = new_scale;
                return;
            }

            // If Canvas.Left or Canvas.Top was never set, GetLeft or GetTop returns NaN and the
            // result stays NaN.
            double oldLeft = Canvas.GetLeft(DesignerItem);
            double oldTop = Canvas.GetTop(DesignerItem);
            double oldHeight = DesignerItem.Height;

            double newLeft = oldLeft * new_scale / _lastScale;
            double newTop = oldTop * new_scale / _lastScale;
            double newHeight = oldHeight * new_scale / _lastScale;

            Canvas.SetLeft(DesignerItem, newLeft);
            Canvas.SetTop(DesignerItem, newTop);
            DesignerItem.Height = newHeight;

            // This must come after the height update because the range-end line copies the new
            // DesignerItem.Height, and _lastScale is recorded afterwards so that the ratios above
            // used the previous scale.
            UpdateLinePositions(new_scale);
            _lastScale = new_scale;
        }

        /// <summary>
        /// The optimal line is recomputed from its unscaled value instead of by ratio, so it does
        /// not drift after repeated scale changes.
        /// </summary>
        private void UpdateLinePositions(double new_scale)
        {
            MagnetLineOptimal.Y1 = MagnetOptimalPos * new_scale;
            MagnetLineOptimal.Y2 = MagnetOptimalPos * new_scale;

            MagnetLineRangeEnd.Y1 = DesignerItem.Height;
            MagnetLineRangeEnd.Y2 = DesignerItem.Height;
        }


        #region Dependency Properties
        /// <summary>
        /// Scale starts at 1.0, which matches the initial _lastScale. ScaledWidth and ScaledHeight
        /// start at 800 and 600 until Loaded replaces them with values based on the image.
        /// </summary>
        public static readonly DependencyProperty ImgSrcProperty =
            DependencyProperty.Register("ImgSrc", typeof(BitmapImage), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender, ImgSrcChanged));

        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register("Scale", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.AffectsRender, ScaleChanged));

        public static readonly DependencyProperty ScaledWidthProperty =
            DependencyProperty.Register("ScaledWidth", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(800.0,
            FrameworkPropertyMetadataOptions.AffectsRender, ScaledWidthChanged));

        public static readonly DependencyProperty ScaledHeightProperty =
            DependencyProperty.Register("ScaledHeight", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(600.0,
            FrameworkPropertyMetadataOptions.AffectsRender, ScaledHeightChanged));

        public static readonly DependencyProperty MagnetOptimalPosProperty =
            DependencyProperty.Register("MagnetOptimalPos", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsRender, MagnetOptimalPosChanged));

        public static readonly DependencyProperty MagnetUpperLimitProperty =
            DependencyProperty.Register("MagnetUpperLimit", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsRender, MagnetUpperLimitChanged));

        public static readonly DependencyProperty MagnetLowerLimitProperty =
            DependencyProperty.Register("MagnetLowerLimit", typeof(double), typeof(CalibrationLineImage),
            new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsRender, MagnetLowerLimitChanged));
        #endregion
    }
}
