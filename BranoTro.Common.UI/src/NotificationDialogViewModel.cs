/*
 * Holds the text, button labels and severity of one message box, which the dialog service passes
 * in once through OnDialogOpened before the view binds to them. A button press runs OkCommand or
 * CancelCommand, and both end in CloseDialog, which raises RequestClose with the matching
 * ButtonResult. Setters go through SetProperty so bindings see changes, and CancelText also
 * notifies ShowCancelButton because that value is derived from it.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// Model of NotificationDialogView, the app's message box. Opened through IDialogService under
    /// the name "NotificationDialogView" with the parameters named below; only title and message are
    /// required. The OK button closes with ButtonResult.OK, the cancel button (shown only when a
    /// cancel label is given) with ButtonResult.Cancel.
    /// </summary>
    public class NotificationDialogViewModel : BindableBase, IDialogAware
    {
        public enum NotificationSeverities
        {
            Information,
            /// <summary>
            /// Info is an alias with the same value as Information, 0, so the two compare equal;
            /// Warning continues at 1.
            /// </summary>
            Info = Information,
            Warning,
            Critical,
            Error
        }

        public const string DialogName = "NotificationDialogView";
        public const string TitleParameter = "title";
        public const string MessageParameter = "message";
        public const string OkTextParameter = "okText";
        public const string CancelTextParameter = "cancelText";
        public const string SeverityParameter = "severity";

        /// <summary>
        /// Also replaces a missing or empty okText parameter, so a box given no label shows a
        /// single "OK" button.
        /// </summary>
        private const string DefaultOkText = "OK";

        private string _title = string.Empty;
        private string _message = string.Empty;
        private string _okText = DefaultOkText;
        /// <summary>
        /// Starts null, so ShowCancelButton is false until a cancel label arrives.
        /// </summary>
        private string _cancelText;
        private NotificationSeverities _severity = NotificationSeverities.Information;

        public NotificationDialogViewModel()
        {
            OkCommand = new DelegateCommand(() => CloseDialog(ButtonResult.OK));
            CancelCommand = new DelegateCommand(() => CloseDialog(ButtonResult.Cancel));
        }

        public event Action<IDialogResult> RequestClose;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string OkText
        {
            get => _okText;
            set => SetProperty(ref _okText, value);
        }

        /// <summary>
        /// Label of the cancel button; no cancel button is shown when it is empty.
        /// </summary>
        public string CancelText
        {
            get => _cancelText;
            set
            {
                // SetProperty returns true only when the value actually changed, and
                // ShowCancelButton has no setter of its own to raise its change.
                if (SetProperty(ref _cancelText, value))
                {
                    RaisePropertyChanged(nameof(ShowCancelButton));
                }
            }
        }

        public bool ShowCancelButton => !string.IsNullOrEmpty(CancelText);

        public NotificationSeverities Severity
        {
            get => _severity;
            set => SetProperty(ref _severity, value);
        }

        public DelegateCommand OkCommand { get; }

        public DelegateCommand CancelCommand { get; }

        /// <summary>
        /// Closing is never blocked, so closing the window ends the dialog without either command
        /// running.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // With no parameters the defaults stay: empty title and message, "OK", no cancel
            // button and Information.
            if (parameters == null)
            {
                return;
            }
            Title = parameters.GetValue<string>(TitleParameter) ?? string.Empty;
            Message = parameters.GetValue<string>(MessageParameter) ?? string.Empty;
            string okText = parameters.GetValue<string>(OkTextParameter);
            OkText = string.IsNullOrEmpty(okText) ? DefaultOkText : okText;
            // A missing parameter reads as null here, which hides the cancel button.
            CancelText = parameters.GetValue<string>(CancelTextParameter);
            // TryGetValue leaves Severity unchanged when no severity was passed.
            if (parameters.TryGetValue(SeverityParameter, out NotificationSeverities severity))
            {
                Severity = severity;
            }
        }

        private void CloseDialog(ButtonResult result)
        {
            // With no subscriber to RequestClose, a button press closes nothing.
            RequestClose?.Invoke(new DialogResult(result));
        }
    }
}
