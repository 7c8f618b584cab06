/*
 * Backs a Prism dialog that edits six temperature workflow settings as plain strings.
 * OnDialogOpened copies the caller's parameters into bindable properties. OkCommand packs the
 * possibly edited values back under the same keys and raises RequestClose with ButtonResult.OK. No
 * value is parsed or validated, so callers receive whatever text was typed.
 */
using log4net;
using Prism.Commands;
using Prism.Common;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;

namespace SolmetoCal.UI.ViewModels
{
    internal class TemperatureWorkflowParamsViewModel : BaseViewModel, IDialogAware
    {
        #region Logger
        /// <summary>
        /// This class creates its own logger named "UI" instead of using a shared one.
        /// </summary>
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        #endregion
        #region Properties

        private string targetTemp;
        private string ambientTemp;
        private string holdTime;
        private string cycles;
        private string threshold;
        private string timeout;

        #endregion
        public TemperatureWorkflowParamsViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Temperature Workflow";

            // OK is enabled at all times because no CanExecute condition is attached.
            OkCommand = new DelegateCommand(OnOkCommand);

            LCLog.Debug("TemperatureWorkflowParamsViewModel created");

        }

        public DelegateCommand OkCommand { get; private set; }

        public string TargetTemp
        {
            get => targetTemp;
            set => SetProperty(ref targetTemp, value);
        }

        public string AmbientTemp
        {
            get => ambientTemp;
            set => SetProperty(ref ambientTemp, value);
        }

        public string HoldTime
        {
            get => holdTime;
            set => SetProperty(ref holdTime, value);
        }

        public string Cycles
        {
            get => cycles;
            set => SetProperty(ref cycles, value);
        }

        public string Threshold
        {
            get => threshold;
            set => SetProperty(ref threshold, value);

        }

        public string Timeout
        {
            get => timeout;
            set => SetProperty(ref timeout, value);

        }

        /// <summary>
        /// Within this class, only OnOkCommand raises this event.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never vetoed, whatever the field contents.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The key names here must match both the caller's and those in OnOkCommand, since
            // values travel out and back under the same keys.
            TargetTemp = parameters.GetValue<string>("TargetTemp");
            AmbientTemp = parameters.GetValue<string>("AmbientTemp");
            HoldTime = parameters.GetValue<string>("HoldTime");
            Cycles = parameters.GetValue<string>("Cycles");
            Threshold = parameters.GetValue<string>("Threshold");
            Timeout = parameters.GetValue<string>("Timeout");
        }

        void OnOkCommand()
        {
            DialogParameters p = new DialogParameters
            {
                { "TargetTemp", TargetTemp },
                { "AmbientTemp", AmbientTemp },
                { "Threshold", Threshold },
                { "Timeout", Timeout },
                { "HoldTime", HoldTime },
                { "Cycles", Cycles }
            };

            // The null-conditional call skips raising the event when no handler is attached.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
        }
    }
}
