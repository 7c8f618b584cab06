/*
 * Shows an image at an adjustable scale with the DesignerItem element placed on a canvas over it,
 * and converts that item's position between scaled display units and the image's native units. On
 * Loaded it records the image's native size and hooks the item's left-button release to recompute
 * its center. Every dependency property's change callback re-enters the matching CLR setter, so
 * those setters run whether a value comes from code or from WPF. Each of them raises
 * INotifyPropertyChanged, except the four OriginDrawingActual setters, and the Scale setter also
 * rescales the item. Setting CenterX or CenterY also sets the matching Actual value to the center
 * divided by Scale.
 */
#region Usings
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
#endregion

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for OriginImage.xaml
    /// </summary>
    public partial class OriginImage : UserControl, INotifyPropertyChanged
    {
        public OriginImage()
        {
            this.InitializeComponent();

            // Runs after layout, so ActualWidth and ActualHeight give the image's rendered size;
            // Math.Ceiling rounds them up, e.g. 799.2 becomes 800. Until this runs, ScaledWidth
            // and ScaledHeight hold whatever was set before, initially the registered defaults of
            // 800 by 600.
            this.Loaded += (s, e) =>
            {
                _nativeImageWidth = Math.Ceiling(ActiveImage.ActualWidth);
                _nativeImageHeight = Math.Ceiling(ActiveImage.ActualHeight);

                // A Preview (tunneling) event, so the center is recomputed on release even if a
                // child of the item handles the ordinary bubbling mouse-up.
                this.DesignerItem.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(this.UpdateCenterPoints);
                this.ScaledWidth = (this.Scale * this._nativeImageWidth);
                this.ScaledHeight = (this.Scale * this._nativeImageHeight);
            };
        }

        /// <summary>
        /// AffectsMeasure makes WPF re-measure the control whenever the source changes.
        /// </summary>
        public static readonly DependencyProperty ImgSrcProperty = DependencyProperty.Register(

             "ImgSrc", typeof(BitmapImage), typeof(OriginImage),
             new FrameworkPropertyMetadata(
                 null,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ImgSrcChanged))
         );

        // Use CLR property as wrapper for the DP.
        public BitmapImage ImgSrc
        {
            get { return (BitmapImage)GetValue(ImgSrcProperty); }
            set { SetValue(ImgSrcProperty, value); }
        }

        /// <summary>
        /// Rescales only when the new image's rounded-up size differs from the recorded native
        /// size; e.g. at Scale 0.5 a 1024.4 by 768 image replacing an 800 by 600 one sets native to
        /// 1025 by 768 and scaled to 512.5 by 384. A null image leaves all sizes untouched.
        /// </summary>
        static void ImgSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            BitmapImage image = (BitmapImage)e.NewValue;
            if (image != null)
            {
                if (instance._nativeImageWidth != Math.Ceiling(image.Width) || instance._nativeImageHeight != Math.Ceiling(image.Height))
                {
                    instance._nativeImageWidth = Math.Ceiling(image.Width);
                    instance._nativeImageHeight = Math.Ceiling(image.Height);
                    instance.ScaledWidth = (instance.Scale * instance._nativeImageWidth);
                    instance.ScaledHeight = (instance.Scale * instance._nativeImageHeight);
                }
            }
            // Re-sets the value that is already current; WPF does not raise the change callback
            // again for an equal value, so this does not recurse.
            instance.ImgSrc = image;
        }

        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(

             "Scale", typeof(double), typeof(OriginImage),
             new FrameworkPropertyMetadata(
                 1d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ScaleChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double Scale
        {
            get
            {
                return (Double)GetValue(ScaleProperty);
            }
            // A Scale set from code passes through this setter twice, once directly and once when
            // SetValue triggers ScaleChanged; the second UpdateCirclePositions call finds
            // _lastScale already equal to value, so it scales by 1 and changes nothing.
            set
            {
                SetValue(ScaleProperty, value);
                this.OnPropertyChanged("Scale");
                // When reached through ScaleChanged, these announce ScaledWidth and ScaledHeight
                // before they are recomputed; their own setters announce them again afterwards.
                this.OnPropertyChanged("ScaledWidth");
                this.OnPropertyChanged("ScaledHeight");
                this.UpdateCirclePositions(value);
            }
        }

        // When the DP is set, adjust our Scale properties
        static void ScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.Scale = (Double)e.NewValue;
            // Scaled size is native size times Scale, e.g. a native width of 800 at Scale 1.5
            // gives 1200.
            instance.ScaledWidth = (instance.Scale * instance._nativeImageWidth);
            instance.ScaledHeight = (instance.Scale * instance._nativeImageHeight);
        }

        public static readonly DependencyProperty ScaledWidthProperty = DependencyProperty.Register(

            "ScaledWidth", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 800d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ScaledWidthChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double ScaledWidth
        {
            get { return (Double)GetValue(ScaledWidthProperty); }
            set
            {
                SetValue(ScaledWidthProperty, value);
                this.OnPropertyChanged("ScaledWidth");
            }
        }

        /// <summary>
        /// Routes values set on the dependency property by bindings, styles or other WPF sources
        /// through the CLR setter so PropertyChanged is raised; the repeated SetValue inside it is
        /// a no-op.
        /// </summary>
        static void ScaledWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.ScaledWidth = (Double)e.NewValue;
        }

        public static readonly DependencyProperty ScaledHeightProperty = DependencyProperty.Register(

            "ScaledHeight", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 600d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ScaledHeightChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double ScaledHeight
        {
            get { return (Double)GetValue(ScaledHeightProperty); }
            set
            {
                SetValue(ScaledHeightProperty, value);
                this.OnPropertyChanged("ScaledHeight");
            }
        }

        static void ScaledHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.ScaledHeight = (Double)e.NewValue;
        }


        public static readonly DependencyProperty CenterXProperty = DependencyProperty.Register(

            "CenterX", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(CenterXChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double CenterX
        {
            get { return (Double)GetValue(CenterXProperty); }
            set
            {
                SetValue(CenterXProperty, value);
                this.OnPropertyChanged("CenterX");
            }
        }

        /// <summary>
        /// Converts the center from scaled canvas units to native image units: CenterX 300 at Scale
        /// 1.5 gives ActualCenterX 200. With Scale 0 the double division yields infinity or NaN
        /// rather than an exception.
        /// </summary>
        static void CenterXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.CenterX = (Double)e.NewValue;
            instance.ActualCenterX = (Double)e.NewValue / instance.Scale;
        }

        /// <summary>
        /// Setting ActualCenterX directly leaves CenterX unchanged; the conversion runs only from
        /// CenterX to ActualCenterX.
        /// </summary>
        public static readonly DependencyProperty ActualCenterXProperty = DependencyProperty.Register(

            "ActualCenterX", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ActualCenterXChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double ActualCenterX
        {
            get { return (Double)GetValue(ActualCenterXProperty); }
            set
            {
                SetValue(ActualCenterXProperty, value);
                this.OnPropertyChanged("ActualCenterX");
            }
        }

        static void ActualCenterXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.ActualCenterX = (Double)e.NewValue;
        }

        public static readonly DependencyProperty CenterYProperty = DependencyProperty.Register(

            "CenterY", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(CenterYChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double CenterY
        {
            get { return (Double)GetValue(CenterYProperty); }
            set
            {
                SetValue(CenterYProperty, value);
                this.OnPropertyChanged("CenterY");
            }
        }

        /// <summary>
        /// Uses the Scale in effect when CenterY changes; a later Scale change does not recompute
        /// ActualCenterY.
        /// </summary>
        static void CenterYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.CenterY = (Double)e.NewValue;
            instance.ActualCenterY = (Double)e.NewValue / instance.Scale;
        }

        public static readonly DependencyProperty ActualCenterYProperty = DependencyProperty.Register(

            "ActualCenterY", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(ActualCenterYChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double ActualCenterY
        {
            get { return (Double)GetValue(ActualCenterYProperty); }
            set
            {
                SetValue(ActualCenterYProperty, value);
                this.OnPropertyChanged("ActualCenterY");
            }
        }

        static void ActualCenterYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.ActualCenterY = (Double)e.NewValue;
        }

        /// <summary>
        /// The value stored in this property is not what the CLR getter returns: the getter
        /// recomputes from the item's Canvas.Left, so the stored value and the getter's result can
        /// differ once the item moves without this property being set.
        /// </summary>
        public static readonly DependencyProperty OriginDrawingActualXProperty = DependencyProperty.Register(

            "OriginDrawingActualX", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(OriginDrawingActualXChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double OriginDrawingActualX
        {
            get
            {
                // Canvas.Left divided by Scale gives the left edge in native units, e.g. Left 150
                // at Scale 1.5 is 100; if Left was never set, Canvas.GetLeft returns NaN and so
                // does this.
                return (Double)Canvas.GetLeft(this.DesignerItem) / this.Scale;
            }
            set
            {
                // Inverse of the getter: native 100 at Scale 1.5 places the item at Left 150.
                // Nothing is written to the dependency property here.
                Canvas.SetLeft(this.DesignerItem, (Double)value * this.Scale);
            }
        }

        static void OriginDrawingActualXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.OriginDrawingActualX = (Double)e.NewValue;
        }

        public static readonly DependencyProperty OriginDrawingActualYProperty = DependencyProperty.Register(

            "OriginDrawingActualY", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(OriginDrawingActualYChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double OriginDrawingActualY
        {
            get
            {
                return (Double)Canvas.GetTop(this.DesignerItem) / this.Scale;
            }
            set
            {
                Canvas.SetTop(this.DesignerItem, (Double)value * this.Scale);
            }
        }

        static void OriginDrawingActualYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.OriginDrawingActualY = (Double)e.NewValue;
        }

        public static readonly DependencyProperty OriginDrawingActualWidthProperty = DependencyProperty.Register(

            "OriginDrawingActualWidth", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(OriginDrawingActualWidthChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double OriginDrawingActualWidth
        {
            get
            {
                // Uses the item's set Width, not ActualWidth; Width is NaN while the item is
                // auto-sized, which makes this NaN too.
                return (Double)(this.DesignerItem).Width/this.Scale;
            }
            set
            {
                (this.DesignerItem).Width = (Double)value * this.Scale;
            }
        }

        static void OriginDrawingActualWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.OriginDrawingActualWidth = (Double)e.NewValue;
        }

        public static readonly DependencyProperty OriginDrawingActualHeightProperty = DependencyProperty.Register(

            "OriginDrawingActualHeight", typeof(double), typeof(OriginImage), new FrameworkPropertyMetadata(
                 0d,
                 FrameworkPropertyMetadataOptions.AffectsMeasure,
                 new PropertyChangedCallback(OriginDrawingActualHeightChanged))
         );

        // Use CLR property as wrapper for the DP.
        public double OriginDrawingActualHeight
        {
            get
            {
                return (Double)(this.DesignerItem).Height / this.Scale;
            }
            set
            {
                (this.DesignerItem).Height = (Double)value * this.Scale;
            }
        }

        static void OriginDrawingActualHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OriginImage instance = d as OriginImage;
            instance.OriginDrawingActualHeight = (Double)e.NewValue;
        }

        /// <summary>
        /// Computes the item's center in canvas units from its left and top plus half its rendered
        /// size, e.g. Left 100 and ActualWidth 40 give CenterX 120; at Scale 2 the CenterX callback
        /// then sets ActualCenterX to 60.
        /// </summary>
        void UpdateCenterPoints(object sender, MouseButtonEventArgs e)
        {
            ContentControl item = sender as ContentControl;
            double widthdiv2 = item.ActualWidth / 2;
            double heightdiv2 = item.ActualHeight / 2;
            double centerX = Canvas.GetLeft(item) + widthdiv2;
            double centerY = Canvas.GetTop(item) + heightdiv2;
            CenterX = centerX;
            CenterY = centerY;
        }

        /// <summary>
        /// Unscaled image size in whole units, taken from the laid-out image on Loaded and replaced
        /// when ImgSrc brings a different size; Scale multiplies it into ScaledWidth and
        /// ScaledHeight.
        /// </summary>
        private Double _nativeImageWidth = 0d;
        private Double _nativeImageHeight = 0d;
        /// <summary>
        /// Starts at the default Scale of 1, the scale at which the XAML places the marker. If it is
        /// zero, the next UpdateCirclePositions call only records the scale, which avoids a divide
        /// by zero.
        /// </summary>
        private Double _lastScale = 1d;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised alongside the dependency properties so listeners using INotifyPropertyChanged see
        /// the same changes; with no subscribers it does nothing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion //INotifyPropertyChanged Members

        /// <summary>
        /// Keeps the item at the same native-image position and size when Scale changes, by
        /// multiplying its left, top, width and height by new_scale / _lastScale.
        /// </summary>
        private void UpdateCirclePositions(Double new_scale)
        {
            // After a zero scale, the next scale is treated as the baseline, and the marker is left
            // where it is.
            if (_lastScale == 0)
            {
                _lastScale = new_scale;
                return;
            }
            // E.g. going from Scale 1 to 2 moves Left 50 to 100 and Width 30 to 60, so Left /
            // Scale stays 50 and OriginDrawingActualX is unchanged. A Left or Width that was never
            // set is NaN and stays NaN.
            double cLeft = Canvas.GetLeft(DesignerItem);
            double cTop = Canvas.GetTop(DesignerItem);
            double cWidth = DesignerItem.Width;
            double cHeight = DesignerItem.Height;
            double newcLeft = (cLeft * new_scale)/_lastScale;
            double newcTop = (cTop * new_scale) / _lastScale;
            double newcWidth = (cWidth * new_scale) / _lastScale;
            double newcHeight = (cHeight * new_scale) / _lastScale;
            Canvas.SetLeft(DesignerItem, newcLeft);
            Canvas.SetTop(DesignerItem, newcTop);
            DesignerItem.Width = newcWidth;
            DesignerItem.Height = newcHeight;
            // Recording the applied scale makes a repeat call with the same value a ratio of 1,
            // leaving the item as it is.
            _lastScale = new_scale;
        }
    }

}
