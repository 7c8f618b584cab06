/*
 * A WPF user control that shows a bitmap, computes its scaled display size, and turns four ruler
 * marker fractions into positions in unscaled image units. Every property is a two-way dependency
 * property, and each change callback routes the new value back through the CLR setter. That setter
 * applies the clamping rules and raises INotifyPropertyChanged, so listeners of either mechanism
 * see the change. The fields _defaultWidth and _defaultHeight hold the unscaled image size, and
 * every derived value is computed from them. The control fills them when it loads and again
 * whenever an image of a different size is assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolmetoCal.UI.Views
{
	/// <summary>
	/// Interaction logic for MeasureableImage.xaml
	/// </summary>
	public partial class MeasureableImage : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Unscaled image size, rounded up to whole units; ScaledWidth and X1Val/X2Val are computed
		/// from it. It is zero until Loaded or ImgSrcChanged sets it, so marker values computed
		/// before then come out as 0.
		/// </summary>
		private double _defaultWidth;
		private double _defaultHeight;

		public MeasureableImage()
		{
			this.InitializeComponent();
			// The rendered size of ActiveImage is only known after layout, so the size and all
			// four marker values are first computed here rather than in the constructor.
			this.Loaded += (s, e) =>
			{
				this._defaultWidth = Math.Ceiling(this.ActiveImage.ActualWidth);
				this._defaultHeight = Math.Ceiling(this.ActiveImage.ActualHeight);
				// For example, Scale 1.5 and a width of 800 give ScaledWidth 1200.
				this.ScaledWidth = this.Scale * this._defaultWidth;
				this.ScaledHeight = this.Scale * this._defaultHeight;
				this.UpdateX1Val();
				this.UpdateX2Val();
				this.UpdateY1Val();
				this.UpdateY2Val();
			};
		}

		public BitmapImage ImgSrc
		{
			get => (BitmapImage)this.GetValue(ImgSrcProperty);
			set => this.SetValue(ImgSrcProperty, value);
		}
		public static readonly DependencyProperty ImgSrcProperty = DependencyProperty
			.Register("ImgSrc", typeof(BitmapImage), typeof(MeasureableImage),
			new FrameworkPropertyMetadata(default(BitmapImage), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ImgSrcChanged)
		);
		/// <summary>
		/// Called when ImgSrc changes by any route, including bindings, which bypass the CLR
		/// setter.
		/// </summary>
		private static void ImgSrcChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MeasureableImage control = d as MeasureableImage;
			BitmapImage newBitmap = (BitmapImage)e.NewValue;

			// A null bitmap keeps the previous size and marker values. The recalculation is
			// skipped when the rounded-up size is unchanged, for example when swapping between two
			// 800x600 images.
			if (newBitmap != null)
			{
				if (control._defaultWidth != Math.Ceiling(newBitmap.Width)
					||
					control._defaultHeight != Math.Ceiling(newBitmap.Height))
				{
					control._defaultWidth = Math.Ceiling(newBitmap.Width);
					control._defaultHeight = Math.Ceiling(newBitmap.Height);
					control.ScaledWidth = control.Scale * control._defaultWidth;
					control.ScaledHeight = control.Scale * control._defaultHeight;
					control.UpdateX1Val();
					control.UpdateX2Val();
					control.UpdateY1Val();
					control.UpdateY2Val();
				}
			}

			// This writes the value the property already holds, so no second change callback
			// fires.
			control.ImgSrc = newBitmap;
		}

		public double Scale
		{
			get => (double)this.GetValue(ScaleProperty);
			// ScaledWidth and ScaledHeight are announced here as well because they depend on
			// Scale. Their values are actually recomputed in ScaleChanged.
			set
			{
				this.SetValue(ScaleProperty, value);
				this.OnPropertyChanged(nameof(this.Scale));
				this.OnPropertyChanged(nameof(this.ScaledWidth));
				this.OnPropertyChanged(nameof(this.ScaledHeight));
			}
		}
		public static readonly DependencyProperty ScaleProperty = DependencyProperty
			.Register("Scale", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ScaleChanged)
		);
		/// <summary>
		/// Sets Scale through its CLR setter so PropertyChanged fires, then recomputes the scaled
		/// size from the stored unscaled size.
		/// </summary>
		private static void ScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MeasureableImage control = d as MeasureableImage;
			control.Scale = (double)e.NewValue;
			control.ScaledWidth = control.Scale * control._defaultWidth;
			control.ScaledHeight = control.Scale * control._defaultHeight;
		}

		public double ScaledWidth
		{
			get => (double)this.GetValue(ScaledWidthProperty);
			set
			{
				this.SetValue(ScaledWidthProperty, value);
				this.OnPropertyChanged(nameof(this.ScaledWidth));
			}
		}
		public static readonly DependencyProperty ScaledWidthProperty = DependencyProperty
			.Register("ScaledWidth", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)800, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ScaledWidthChanged)
		);
		/// <summary>
		/// As in the other callbacks below, the setter rewrites the same value, which causes no
		/// further callback, and raises PropertyChanged.
		/// </summary>
		private static void ScaledWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).ScaledWidth = (double)e.NewValue;
		}

		public double ScaledHeight
		{
			get => (double)this.GetValue(ScaledHeightProperty);
			set
			{
				this.SetValue(ScaledHeightProperty, value);
				this.OnPropertyChanged(nameof(this.ScaledHeight));
			}
		}

		public static readonly DependencyProperty ScaledHeightProperty = DependencyProperty.Register(
			"ScaledHeight", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)600, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ScaledHeightChanged)
		);
		private static void ScaledHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).ScaledHeight = (double)e.NewValue;
		}

        public double RulerMarkerX1_Percent
        {
            get => (double)this.GetValue(RulerMarkerX1_PercentProperty);
			set
			{
				// X1 is kept at or below X2. A value at or past X2 is replaced by X2's current
				// value.
				if (value < this.RulerMarkerX2_Percent)
				{
					this.SetValue(RulerMarkerX1_PercentProperty, value);
				}
				else
				{
					this.SetValue(RulerMarkerX1_PercentProperty, this.RulerMarkerX2_Percent);
				}
				this.OnPropertyChanged(nameof(this.RulerMarkerX1_Percent));
			}
        }

		public static readonly DependencyProperty RulerMarkerX1_PercentProperty = DependencyProperty.Register(
				"RulerMarkerX1_Percent", typeof(double), typeof(MeasureableImage),
				new FrameworkPropertyMetadata(0.093576, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, RulerMarkerX1_Percent_Changed)
			);
		/// <summary>
		/// Trace with X2 = 0.9 and a bound value of 0.95: the setter stores 0.9, which re-enters
		/// this callback. There the setter stores 0.9 again, the value does not change, and the
		/// recursion ends. X1Val is then recomputed from 0.9.
		/// </summary>
		private static void RulerMarkerX1_Percent_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
            (d as MeasureableImage).RulerMarkerX1_Percent = (double)e.NewValue;
			(d as MeasureableImage).UpdateX1Val();
		}

		public double RulerMarkerX2_Percent
		{
			get => (double)this.GetValue(RulerMarkerX2_PercentProperty);
			set
			{
				// Mirrors X1: X2 is kept at or above X1, and a smaller value is replaced by X1's
				// current value.
				if (value > this.RulerMarkerX1_Percent)
				{
					this.SetValue(RulerMarkerX2_PercentProperty, value);
				}
				else
				{
					this.SetValue(RulerMarkerX2_PercentProperty, this.RulerMarkerX1_Percent);
				}
				this.OnPropertyChanged(nameof(this.RulerMarkerX2_Percent));
			}
		}

		public static readonly DependencyProperty RulerMarkerX2_PercentProperty = DependencyProperty.Register(
				"RulerMarkerX2_Percent", typeof(double), typeof(MeasureableImage),
				new FrameworkPropertyMetadata(0.9, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, RulerMarkerX2_Percent_Changed)
			);
		private static void RulerMarkerX2_Percent_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).RulerMarkerX2_Percent = (double)e.NewValue;
			(d as MeasureableImage).UpdateX2Val();
		}

		public double RulerMarkerY1_Percent
		{
			get => (double)this.GetValue(RulerMarkerY1_PercentProperty);
			set
			{
				// The Y rule runs the opposite way from X: Y1 is kept at or above Y2, because Y
				// fractions are measured upward from the bottom edge. A value below Y2 is replaced
				// by Y2's current value.
				if (value > this.RulerMarkerY2_Percent)
				{
					this.SetValue(RulerMarkerY1_PercentProperty, value);
				}
				else
				{
					this.SetValue(RulerMarkerY1_PercentProperty, this.RulerMarkerY2_Percent);
				}
				this.OnPropertyChanged(nameof(this.RulerMarkerY1_Percent));
			}
		}

		public static readonly DependencyProperty RulerMarkerY1_PercentProperty = DependencyProperty.Register(
				"RulerMarkerY1_Percent", typeof(double), typeof(MeasureableImage),
				new FrameworkPropertyMetadata(0.093576, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, RulerMarkerY1_Percent_Changed)
			);
		private static void RulerMarkerY1_Percent_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).RulerMarkerY1_Percent = (double)e.NewValue;
			(d as MeasureableImage).UpdateY1Val();
		}

		public double RulerMarkerY2_Percent
		{
			get => (double)this.GetValue(RulerMarkerY2_PercentProperty);
			set
			{
				// Y2 is kept at or below Y1; a larger value is replaced by Y1's current value.
				if (value < this.RulerMarkerY1_Percent)
				{
					this.SetValue(RulerMarkerY2_PercentProperty, value);
				}
				else
				{
					this.SetValue(RulerMarkerY2_PercentProperty, this.RulerMarkerY1_Percent);
				}
				this.OnPropertyChanged(nameof(this.RulerMarkerY2_Percent));
			}
		}

		public static readonly DependencyProperty RulerMarkerY2_PercentProperty = DependencyProperty.Register(
				"RulerMarkerY2_Percent", typeof(double), typeof(MeasureableImage),
				new FrameworkPropertyMetadata(0.32685688, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, RulerMarkerY2_Percent_Changed)
			);
		private static void RulerMarkerY2_Percent_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).RulerMarkerY2_Percent = (double)e.NewValue;
			(d as MeasureableImage).UpdateY2Val();
		}

		/// <summary>
		/// X1Val to Y2Val are outputs computed by the Update methods, in unscaled image units
		/// rather than scaled display units.
		/// </summary>
		public double X1Val
		{
			get => (double)this.GetValue(X1ValProperty);
			set
			{
				this.SetValue(X1ValProperty, value);
				this.OnPropertyChanged(nameof(this.X1Val));
			}
		}
		public static readonly DependencyProperty X1ValProperty = DependencyProperty
			.Register("X1Val", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, X1Changed)
		);
		private static void X1Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).X1Val = (double)e.NewValue;
		}

		/// <summary>
		/// Unlike X1Val and Y1Val, this setter raises no PropertyChanged, so only
		/// dependency-property listeners see the change; the same holds for Y2Val.
		/// </summary>
		public double X2Val
		{
			get => (double)this.GetValue(X2ValProperty);
			set
			{
				this.SetValue(X2ValProperty, value);
			}
		}
		public static readonly DependencyProperty X2ValProperty = DependencyProperty
			.Register("X2Val", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, X2Changed)
		);
		private static void X2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).X2Val = (double)e.NewValue;
		}

		public double Y1Val
		{
			get => (double)this.GetValue(Y1ValProperty);
			set
			{
				this.SetValue(Y1ValProperty, value);
				this.OnPropertyChanged(nameof(this.Y1Val));
			}
		}
		public static readonly DependencyProperty Y1ValProperty = DependencyProperty
			.Register("Y1Val", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Y1Changed)
		);
		private static void Y1Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).Y1Val = (double)e.NewValue;
		}

		public double Y2Val
		{
			get => (double)this.GetValue(Y2ValProperty);
			set
			{
				this.SetValue(Y2ValProperty, value);
			}
		}
		public static readonly DependencyProperty Y2ValProperty = DependencyProperty
			.Register("Y2Val", typeof(double), typeof(MeasureableImage),
			new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Y2Changed)
		);
		private static void Y2Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as MeasureableImage).Y2Val = (double)e.NewValue;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The null-conditional call makes raising the event a no-op when nothing is subscribed.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Fraction of the unscaled width: 0.5 of width 800 gives 400. Scale is not applied here.
		/// </summary>
		private void UpdateX1Val()
		{
			this.X1Val = (this.RulerMarkerX1_Percent) * this._defaultWidth;
		}

		private void UpdateX2Val()
		{
			this.X2Val = (this.RulerMarkerX2_Percent) * this._defaultWidth;
		}

		/// <summary>
		/// WPF's y axis runs downward from the top, so the fraction measured from the bottom is
		/// flipped. Height 600 and fraction 0.25 give 600 - 150 = 450.
		/// </summary>
		private void UpdateY1Val()
		{
			this.Y1Val = (this._defaultHeight) - (this.RulerMarkerY1_Percent) * this._defaultHeight;
		}

		/// <summary>
		/// Same flip as Y1: fraction 0 maps to the bottom edge (the full height) and fraction 1
		/// maps to 0.
		/// </summary>
		private void UpdateY2Val()
		{
			this.Y2Val = (this._defaultHeight) - (this.RulerMarkerY2_Percent) * this._defaultHeight;
		}
	}
}
