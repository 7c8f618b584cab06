/*
 * Hands session data from the Prism region context to the InstructionViewModel bound as
 * DataContext. The constructor registers the change handler, and each non-null context value is
 * then cast to SessionInsData and stored in InsData.
 */
using BranoTro.DataModel;
using Prism.Regions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Runs.Run
{
    /// <summary>
    /// Interaction logic for InstructionView.xaml
    /// </summary>
    public partial class InstructionView : UserControl
    {
        /// <summary>
        /// default
        /// </summary>
        public InstructionView()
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
            // The sender is the observable context obtained in the constructor, so the as-cast
            // only fails if the handler is raised by some other object.
            var regionContext = sender as Prism.Common.ObservableObject<object>;
            if (regionContext != null && regionContext.Value != null)
            {
                var insData = (SessionInsData)regionContext.Value;

                var viewModel = this.DataContext as ViewModels.Runs.Run.InstructionViewModel;
                viewModel.InsData = insData;
            }
        }
    }
}
