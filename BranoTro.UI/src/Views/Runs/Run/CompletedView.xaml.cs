/*
 * Forwards session data from the Prism region context to the CompletedViewModel set as this view's
 * DataContext. The subscription is made once in the constructor, and every non-null context value
 * is then assigned to InsData.
 */
using BranoTro.DataModel;
using Prism.Mvvm;
using Prism.Regions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Runs.Run
{
    /// <summary>
    /// Interaction logic for CompletedView.xaml
    /// </summary>
    public partial class CompletedView : UserControl
    {
        /// <summary>
        /// default
        /// </summary>
        public CompletedView()
        {
            this.InitializeComponent();

            var regionContext = RegionContext.GetObservableContext(this);
            regionContext.PropertyChanged += Context_PropertyChanged;
        }

        /// <summary>
        /// context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var regionContext = sender as Prism.Common.ObservableObject<object>;
            // Both checks guard the handler: the sender must be Prism's observable context object,
            // and a cleared (null) value changes nothing in the view model.
            if (regionContext != null && regionContext.Value != null)
            {
                var insData = (SessionInsData)regionContext.Value;

                var viewModel = this.DataContext as ViewModels.Runs.Run.CompletedViewModel;
                viewModel.InsData = insData;
            }
        }
    }
}
