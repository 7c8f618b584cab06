// Stand-in for OxyPlot.Wpf's PlotView: the control that IxraNo's Fractionation, LevitationProfile and
// ProfileAnalysis views bind their view models' PlotModels to, through its Model property. The model is
// only held; no renderer draws it.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        /// <summary>The plot model shown in this view.</summary>
        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }
    }
}
