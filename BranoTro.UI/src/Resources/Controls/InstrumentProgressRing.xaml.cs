/*
 * A progress ring control that exposes a percentage, a status text and a remaining-time text as
 * dependency properties, so its markup and any host can bind to them.
 */
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Resources.Controls
{
    /// <summary>
    /// Interaction logic for InstrumentProgressRing.xaml
    /// </summary>
    public partial class InstrumentProgressRing : UserControl
    {
        public InstrumentProgressRing()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Until it is set, the ring reports 65 percent, since that is the registered default;
        /// Status and TimeRemaining start as null.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty =
        DependencyProperty.Register("Percentage", typeof(double), typeof(InstrumentProgressRing),
        new PropertyMetadata(65d));

        /// <summary>
        /// The CLR wrapper only forwards to GetValue and SetValue; bindings go to the dependency
        /// property directly, so logic added here would be bypassed.
        /// </summary>
        public double Percentage
        {
            get { return (double)this.GetValue(PercentageProperty); }
            set { this.SetValue(PercentageProperty, value); }
        }

        public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register("Status", typeof(string), typeof(InstrumentProgressRing),
        new PropertyMetadata(null));

        public string Status
        {
            get { return (string)this.GetValue(StatusProperty); }
            set { this.SetValue(StatusProperty, value); }
        }

        public static readonly DependencyProperty TimeRemainingProperty =
        DependencyProperty.Register("TimeRemaining", typeof(string), typeof(InstrumentProgressRing),
        new PropertyMetadata(null));

        public string TimeRemaining
        {
            get { return (string)this.GetValue(TimeRemainingProperty); }
            set { this.SetValue(TimeRemainingProperty, value); }
        }
    }
}
