/*
 * Dialog view model for choosing a jig. The view sets two check flags. OK requires at least one of
 * them, copies the origin flag into UsingOriginJig and closes the dialog with an OK result
 * carrying that value under "UsingOriginJig". The dialog can always be closed, and opening or
 * closing it does nothing else.
 */
using log4net;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Windows;
using Ookii.Dialogs.Wpf;

namespace SolmetoCal.UI.ViewModels
{
    internal class SelectJigViewModel : BaseViewModel, IDialogAware
    {
        private readonly ILog LCLog = LogManager.GetLogger("UI");
        public DelegateCommand OkCommand { get; private set; }

        public event Action<IDialogResult> RequestClose;

        private bool _usingOriginJig;
        public bool UsingOriginJig
        {
            get { return _usingOriginJig; }
            set { SetProperty(ref _usingOriginJig, value); }
        }
        public bool sysOriginJigChecked { get; set; }
        public bool periscopeJigChecked { get; set; }
        

        public SelectJigViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "Fluorescence Brightness Uniformity";

            OkCommand = new DelegateCommand(OnOkCommand);

            LCLog.Debug("SelectJigViewModel created");
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {

        }

        private void OnOkCommand()
        {
            // With neither jig checked, a message is shown and the dialog stays open.
            if (!sysOriginJigChecked && !periscopeJigChecked)
            {
                MessageBox.Show("Please select jig.", "Error");
                return;
            }
            // When both are checked the origin jig wins, so the result is true.
            UsingOriginJig = sysOriginJigChecked;
            DialogParameters parameters = new DialogParameters();
            parameters.Add("UsingOriginJig", UsingOriginJig);
            // The ?. skips the call when nothing is subscribed to RequestClose.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK,parameters));
        }

    }
}
