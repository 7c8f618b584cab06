using System.Windows;
using System.Windows.Controls;

namespace IxraNo.Controls
{
    /// <summary>
    /// Interaction logic for ImageRuler.xaml
    /// </summary>
    public partial class ImageRuler : UserControl
    {

        public ImageRuler()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to true through the registered metadata; XAML and bindings set the dependency
        /// property directly, so keep this wrapper free of logic.
        /// </summary>
        public bool ShowFullRange
        {
            get { return (bool)GetValue(ShowFullRangeProperty); }
            set { SetValue(ShowFullRangeProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ShowFullRange.
        public static readonly DependencyProperty ShowFullRangeProperty =
            DependencyProperty.Register("ShowFullRange", typeof(bool), typeof(ImageRuler), new PropertyMetadata(true));
    }
}
