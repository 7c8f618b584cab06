/*
 * Displays a bitmap whose on-screen size is Scale times a stored default size, exposed as
 * ScaledWidth and ScaledHeight. The default size is taken on Loaded and replaced whenever a bitmap
 * of a different rounded-up size is assigned; a Scale change recomputes both scaled dimensions
 * from it. Each change callback writes back through the CLR setter so that changes made through
 * the dependency property system also raise PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolmetoCal.UI.Views
{
	/// <summary>
	/// Interaction logic for ScalableImage.xaml
	/// </summary>
	public partial class ScalableImage : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Rounded-up size at Scale 1; multiplied by Scale to give ScaledWidth and ScaledHeight.
		/// </summary>
		private double _defaultWidth;
		private double _defaultHeight; 

		/// <summary>
		/// The default size is taken on Loaded from the bitmap, or from the laid-out Image when no
		/// source is set. Because the Image is bound
		/// to ScaledWidth/Height, this is the size it got at the default 800x600 and not
		/// necessarily the bitmap size until a source change sets it.
		/// </summary>
		public ScalableImage()
		{
			InitializeComponent();
			this.Loaded += (s, e)=>
			{
				if (this.ImgSrc != null)
				{
					this._defaultWidth = Math.Ceiling(this.ImgSrc.Width);
					this._defaultHeight = Math.Ceiling(this.ImgSrc.Height);
				}
				else
				{
				 this._defaultWidth = Math.Ceiling(this.ActiveImage.ActualWidth);
				 this._defaultHeight = Math.Ceiling(this.ActiveImage.ActualHeight);
				}
				ScaledWidth = (double)Scale * _defaultWidth;
				ScaledHeight = (double)Scale * _defaultHeight;
			};
		}

		public static readonly DependencyProperty ImgSrcProperty = DependencyProperty.Register("ImgSrc", typeof(BitmapImage), typeof(ScalableImage), new FrameworkPropertyMetadata(null,	FrameworkPropertyMetadataOptions.AffectsRender, ImgSrcChanged));
		public BitmapImage ImgSrc
		{
			get { return (BitmapImage)GetValue(ImgSrcProperty); }
			set
			{
				// Notifications are raised only when both the old and the new bitmap are non-null
				// and their sizes differ. When ImgSrcChanged calls this setter, ImgSrc already
				// holds the new bitmap, so the comparison finds equal sizes and raises nothing.
				bool valueChanged = false;
				if (value != null && ImgSrc != null)
				{
					if (ImgSrc.Width != value.Width || ImgSrc.Height != value.Height)
					{
						valueChanged = true;
					}
				}

				SetValue(ImgSrcProperty, value);

				if (valueChanged)
				{
					OnPropertyChanged("Scale");
					OnPropertyChanged("ScaledWidth");
					OnPropertyChanged("ScaledHeight");
				}
			}
		}

		/// <summary>
		/// Compares rounded-up sizes, so a bitmap of 640.3 by 480 is stored as 641 by 480, and at
		/// Scale 2 gives ScaledWidth 1282 and ScaledHeight 960. A null source keeps the previous
		/// default size.
		/// </summary>
		private static void ImgSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ScalableImage scalableImage = d as ScalableImage;
			BitmapImage newValue = e.NewValue as BitmapImage;
			if (newValue != null)
			{
				if ((scalableImage._defaultWidth != Math.Ceiling(newValue.Width)) ||
					(scalableImage._defaultHeight != Math.Ceiling(newValue.Height)))
				{
					scalableImage._defaultWidth = Math.Ceiling(newValue.Width);
					scalableImage._defaultHeight = Math.Ceiling(newValue.Height);
					scalableImage.ScaledWidth = (double)scalableImage.Scale * scalableImage._defaultWidth;
					scalableImage.ScaledHeight = (double)scalableImage.Scale * scalableImage._defaultHeight;
				}
			}
			scalableImage.ImgSrc = newValue;
		}

		public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(ScalableImage), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaleChanged));
		public double Scale
		{
			get { return (double)GetValue(ScaleProperty); }
			set {
				SetValue(ScaleProperty, value);
				OnPropertyChanged("Scale");
				OnPropertyChanged("ScaledWidth");
				OnPropertyChanged("ScaledHeight");
			}
		}

		/// <summary>
		/// Reached for every Scale change; calling the setter raises the notifications, and the
		/// scaled size is then recomputed from the stored default size.
		/// </summary>
		private static void ScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ScalableImage scalableImage = d as ScalableImage;

			scalableImage.Scale = (double)e.NewValue;
			scalableImage.ScaledWidth = (double)scalableImage.Scale * scalableImage._defaultWidth;
			scalableImage.ScaledHeight = (double)scalableImage.Scale * scalableImage._defaultHeight;
		}

		public static readonly DependencyProperty ScaledWidthProperty = DependencyProperty.Register("ScaledWidth", typeof(double), typeof(ScalableImage), new FrameworkPropertyMetadata(800.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaledWidthChanged));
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
		/// Writing back through the setter raises PropertyChanged for values set directly on the
		/// dependency property; the same value stored again does not call back.
		/// </summary>
		private static void ScaledWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ScalableImage).ScaledWidth = (double)e.NewValue;
		}

		public static readonly DependencyProperty ScaledHeightProperty = DependencyProperty.Register("ScaledHeight", typeof(double), typeof(ScalableImage), new FrameworkPropertyMetadata(600.0, FrameworkPropertyMetadataOptions.AffectsRender, ScaledHeightChanged));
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
			(d as ScalableImage).ScaledHeight = (double)e.NewValue;
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

	}
}
