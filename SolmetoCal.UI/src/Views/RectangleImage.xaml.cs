/*
 * Displays a bitmap zoomed by Scale, with a movable rectangle, DesignerItem, laid on a canvas over
 * it, and converts between canvas coordinates and unscaled image coordinates. A Scale change
 * recomputes ScaledWidth and ScaledHeight from the stored native image size, and moves and resizes
 * the rectangle by the ratio of the new scale to the previous one. The RectangleDrawingActual
 * properties read and write the rectangle in image coordinates by dividing or multiplying by
 * Scale. CenterX and CenterY hold the rectangle's centre on the canvas, ActualCenterX and
 * ActualCenterY that point divided by Scale, refreshed when the left button is released over the
 * rectangle.
 */
using SolmetoCal.DataModel;
using Prism.Events;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for RectangleImage.xaml
    /// </summary>
    public partial class RectangleImage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Image size at scale 1, rounded up to whole units; ScaledWidth and ScaledHeight are
        /// recomputed from these as Scale times the stored value.
        /// </summary>
        private double _nativeImageWidth;
        private double _nativeImageHeight;
        /// <summary>
        /// Scale that the rectangle's canvas geometry was last laid out at, starting at the default
        /// of 1.0. Zero means no usable scale, so the next change only records the value.
        /// </summary>
        private double _lastScale = 1.0;

        public RectangleImage()
        {
            InitializeComponent();
            // Sizes are read on Loaded because ActualWidth and ActualHeight stay zero until layout
            // has run; here the native size comes from the laid-out Image, not from the bitmap.
            this.Loaded += (s, e) =>
            {
                _nativeImageWidth = Math.Ceiling(ActiveImage.ActualWidth);
                _nativeImageHeight = Math.Ceiling(ActiveImage.ActualHeight);
                // The tunnelling Preview event is used, so the centre is recomputed before
                // handlers of the bubbling MouseLeftButtonUp on the rectangle run.
                DesignerItem.PreviewMouseLeftButtonUp += UpdateCenterPoints;
                ScaledWidth = (double)Scale * _nativeImageWidth;
                ScaledHeight = (double)Scale * _nativeImageHeight;
            };
        }


        public static readonly DependencyProperty ImgSrcProperty = DependencyProperty.Register("ImgSrc", typeof(BitmapImage), typeof(RectangleImage), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ImgSrcChanged));
        public BitmapImage ImgSrc
        {
            get { return (BitmapImage)GetValue(ImgSrcProperty); }
            set
            {
                SetValue(ImgSrcProperty, value);

            }
        }

        /// <summary>
        /// Recomputes the scaled size only when the rounded-up bitmap size differs from the stored
        /// one. Example: a 1023.4 x 767.2 bitmap is stored as 1024 x 768, and at Scale 0.5 gives
        /// ScaledWidth 512 and ScaledHeight 384. A null source leaves the stored size and scaled
        /// size unchanged.
        /// </summary>
        private static void ImgSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RectangleImage rectangleImage = d as RectangleImage;
            BitmapImage newValue = e.NewValue as BitmapImage;
            if (newValue != null)
            {
                if ((rectangleImage._nativeImageWidth != Math.Ceiling(newValue.Width)) ||
                    (rectangleImage._nativeImageHeight != Math.Ceiling(newValue.Height)))
                {
                    rectangleImage._nativeImageWidth = Math.Ceiling(newValue.Width);
                    rectangleImage._nativeImageHeight = Math.Ceiling(newValue.Height);
                    rectangleImage.ScaledWidth = (double)rectangleImage.Scale * rectangleImage._nativeImageWidth;
                    rectangleImage.ScaledHeight = (double)rectangleImage.Scale * rectangleImage._nativeImageHeight;
                }
            }
            // The dependency property already holds newValue here, so setting the same value again
            // does not re-enter this callback.
            rectangleImage.ImgSrc = newValue;
        }

        /// <summary>
        /// The default of 1.0 matches the starting _lastScale, so the first scale change rescales
        /// the rectangle relative to 1.0.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaleChanged));
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set
            {
                // The value is stored before UpdateMarkerPositions runs, and UpdateMarkerPositions
                // scales the rectangle by value divided by _lastScale, so it must run after the
                // old scale is still recorded in _lastScale.
                SetValue(ScaleProperty, value);
                OnPropertyChanged("Scale");
                OnPropertyChanged("ScaledWidth");
                OnPropertyChanged("ScaledHeight");
                UpdateMarkerPositions(value);
            }
        }

        /// <summary>
        /// Runs for any change to Scale, including ones made by a binding that bypass the CLR
        /// setter. Calling the setter here raises the notifications and rescales the rectangle;
        /// when the change began in the setter, the setter then calls UpdateMarkerPositions a
        /// second time, but _lastScale already equals the value, so the ratio is 1 and nothing
        /// moves.
        /// </summary>
        private static void ScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RectangleImage rectangleImage = d as RectangleImage;

            rectangleImage.Scale = (double)e.NewValue;
            rectangleImage.ScaledWidth = (double)rectangleImage.Scale * rectangleImage._nativeImageWidth;
            rectangleImage.ScaledHeight = (double)rectangleImage.Scale * rectangleImage._nativeImageHeight;
        }

        /// <summary>
        /// 800 by 600 is the scaled size until Loaded or a new bitmap replaces it with Scale times
        /// the native size.
        /// </summary>
        public static readonly DependencyProperty ScaledWidthProperty = DependencyProperty.Register("ScaledWidth", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(800.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaledWidthChanged));
        public double ScaledWidth
        {
            get { return (double)(GetValue(ScaledWidthProperty)); }
            set
            {
                SetValue(ScaledWidthProperty, value);
                OnPropertyChanged("ScaledWidth");
            }
        }

        /// <summary>
        /// Feeds the new value back through the CLR setter so that changes made directly on the
        /// dependency property also raise PropertyChanged; the repeated SetValue carries the same
        /// value and does not call back again.
        /// </summary>
        private static void ScaledWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).ScaledWidth = (double)e.NewValue;
        }

        public static readonly DependencyProperty ScaledHeightProperty = DependencyProperty.Register("ScaledHeight", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(600.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaledHeightChanged));
        public double ScaledHeight
        {
            get { return (double)(GetValue(ScaledHeightProperty)); }
            set
            {
                SetValue(ScaledHeightProperty, value);
                OnPropertyChanged("ScaledHeight");
            }
        }

        private static void ScaledHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).ScaledHeight = (double)e.NewValue;
        }


        /// <summary>
        /// The rectangle's centre in canvas coordinates, that is, already multiplied by Scale.
        /// </summary>
        public static readonly DependencyProperty CenterXProperty = DependencyProperty.Register("CenterX", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, CenterXChanged));
        public double CenterX
        {
            get { return (double)GetValue(CenterXProperty); }
            set
            {
                SetValue(CenterXProperty, value);
                OnPropertyChanged("CenterX");
            }
        }
        /// <summary>
        /// Keeps ActualCenterX as the centre in unscaled image coordinates. Example: at Scale 0.5,
        /// CenterX 150 gives ActualCenterX 300.
        /// </summary>
        private static void CenterXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RectangleImage rectangleImage = d as RectangleImage;
            rectangleImage.CenterX = (double)e.NewValue;
            rectangleImage.ActualCenterX = (double)e.NewValue / rectangleImage.Scale;
        }

        public static readonly DependencyProperty ActualCenterXProperty = DependencyProperty.Register("ActualCenterX", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, ActualCenterXChanged));
        public double ActualCenterX
        {
            get { return (double)GetValue(ActualCenterXProperty); }
            set
            {
                SetValue(ActualCenterXProperty, value);
                OnPropertyChanged("ActualCenterX");
            }
        }
        private static void ActualCenterXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).ActualCenterX = (double)e.NewValue;
        }


        public static readonly DependencyProperty CenterYProperty = DependencyProperty.Register("CenterY", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, CenterYChanged));
        public double CenterY
        {
            get { return (double)GetValue(CenterYProperty); }
            set
            {
                SetValue(CenterYProperty, value);
                OnPropertyChanged("CenterY");
            }
        }
        /// <summary>
        /// Same conversion as for X: at Scale 2, CenterY 400 gives ActualCenterY 200.
        /// </summary>
        private static void CenterYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RectangleImage rectangleImage = d as RectangleImage;
            rectangleImage.CenterY = (double)e.NewValue;
            rectangleImage.ActualCenterY = (double)e.NewValue / rectangleImage.Scale;
        }



        public static readonly DependencyProperty ActualCenterYProperty = DependencyProperty.Register("ActualCenterY", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, ActualCenterYChanged));
        public double ActualCenterY
        {
            get { return (double)GetValue(ActualCenterYProperty); }
            set
            {
                SetValue(ActualCenterYProperty, value);
                OnPropertyChanged("ActualCenterY");
            }
        }
        private static void ActualCenterYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).ActualCenterY = (double)e.NewValue;
        }



        /// <summary>
        /// The CLR accessors do not read or write the stored dependency value; they work on the
        /// rectangle's Canvas.Left, so a value set through the dependency property reaches the
        /// canvas only through the callback below.
        /// </summary>
        public static readonly DependencyProperty RectangleDrawingActualXProperty = DependencyProperty.Register("RectangleDrawingActualX", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, RectangleDrawingActualXChanged));
        public double RectangleDrawingActualX
        {
            // Converts the canvas position back to image coordinates. Example: Canvas.Left 200 at
            // Scale 0.5 reads as 400, and setting 400 at that scale places the rectangle at 200.
            get { return Canvas.GetLeft(DesignerItem) / Scale; }
            set
            {
                Canvas.SetLeft(DesignerItem, value * Scale);
            }
        }
        private static void RectangleDrawingActualXChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).RectangleDrawingActualX = (double)e.NewValue;
        }


        public static readonly DependencyProperty RectangleDrawingActualYProperty = DependencyProperty.Register("RectangleDrawingActualY", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, RectangleDrawingActualYChanged));
        public double RectangleDrawingActualY
        {
            get { return Canvas.GetTop(DesignerItem) / Scale; }
            set
            {
                Canvas.SetTop(DesignerItem, value * Scale);
            }
        }
        private static void RectangleDrawingActualYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).RectangleDrawingActualY = (double)e.NewValue;
        }


        /// <summary>
        /// As with the position, width is kept on DesignerItem in canvas units; at Scale 2 an image
        /// width of 50 becomes a rectangle 100 wide.
        /// </summary>
        public static readonly DependencyProperty RectangleDrawingActualWidthProperty = DependencyProperty.Register("RectangleDrawingActualWidth", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, RectangleDrawingActualWidthChanged));
        public double RectangleDrawingActualWidth
        {
            get { return DesignerItem.Width / Scale; }
            set
            {
                DesignerItem.Width = value * Scale;
            }
        }
        private static void RectangleDrawingActualWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).RectangleDrawingActualWidth = (double)e.NewValue;
        }




        public static readonly DependencyProperty RectangleDrawingActualHeightProperty = DependencyProperty.Register("RectangleDrawingActualHeight", typeof(double), typeof(RectangleImage), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, RectangleDrawingActualHeightChanged));
        public double RectangleDrawingActualHeight
        {
            get { return DesignerItem.Height / Scale; }
            set
            {
                DesignerItem.Height = value * Scale;
            }
        }
        private static void RectangleDrawingActualHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RectangleImage).RectangleDrawingActualHeight = (double)e.NewValue;
        }



        /// <summary>
        /// Centre is the rectangle's canvas left or top plus half its rendered size. Example: left
        /// 100 and ActualWidth 50 give CenterX 125. Setting CenterX and CenterY goes through their
        /// callbacks, which also refresh ActualCenterX and ActualCenterY.
        /// </summary>
        private void UpdateCenterPoints(object sender, MouseButtonEventArgs e)
        {
            ContentControl designerItem = sender as ContentControl;

            double halfWidth = designerItem.ActualWidth / 2;
            double halfHeight = designerItem.ActualHeight / 2;
            CenterX = Canvas.GetLeft(designerItem) + halfWidth;
            CenterY = Canvas.GetTop(designerItem) + halfHeight;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Moves and resizes the rectangle so it stays over the same part of the image after
        /// zooming. Example: with _lastScale 1.0 and new_scale 0.5, a rectangle at left 200 with
        /// width 100 becomes left 100 with width 50.
        /// </summary>
        private void UpdateMarkerPositions(double new_scale)
        {
            // A zero previous scale cannot be divided by, so this only stores the value and
            // avoids dividing by zero.
            if (_lastScale == 0)
            {
                _lastScale = new_scale;
                return;
            }

            double left = Canvas.GetLeft(DesignerItem);
            double top = Canvas.GetTop(DesignerItem);
            double width = DesignerItem.Width;
            double height = DesignerItem.Height;

            double newLeft = left * new_scale / _lastScale;
            double newTop = top * new_scale / _lastScale;
            double newWidth = width * new_scale / _lastScale;
            double newHeight = height * new_scale / _lastScale;

            Canvas.SetLeft(DesignerItem, newLeft);
            Canvas.SetTop(DesignerItem, newTop);
            DesignerItem.Width = newWidth;
            DesignerItem.Height = newHeight;

            // Recording the scale makes the next call scale relative to this one, and makes a
            // repeated call with the same value a no-op ratio of 1.
            _lastScale = new_scale;
        }
    }

}
