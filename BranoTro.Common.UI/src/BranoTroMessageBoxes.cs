using log4net;
using Prism.Services.Dialogs;
using static BranoTro.Common.UI.NotificationDialogViewModel;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// Modal message boxes shown through Prism's dialog service as the "NotificationDialogView"
    /// dialog. Every box returns ButtonResult.OK when the user accepted it and ButtonResult.Cancel
    /// for any other ending (cancel button, window closed, no dialog service), so callers that test
    /// "== Cancel" and callers that test "!= OK" take the same path.
    /// </summary>
    public static class BranoTroMessageBoxes
    {
        private static readonly ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// A message with a single OK button.
        /// </summary>
        public static ButtonResult ShowMessageBoxOK(IDialogService dialogService, string messageBoxMessage, string caption,
            NotificationSeverities severity = NotificationSeverities.Information)
        {
            return Show(dialogService, messageBoxMessage, caption, null, null, severity);
        }

        /// <summary>
        /// A question with an accept button (okText) and a refuse button (cancelText).
        /// </summary>
        public static ButtonResult ShowMessageBoxOKCancel(IDialogService dialogService, string messageBoxMessage, string caption,
            string okText, string cancelText, NotificationSeverities severity = NotificationSeverities.Information)
        {
            return Show(dialogService, messageBoxMessage, caption, okText, cancelText, severity);
        }

        /// <summary>
        /// A message the user acknowledges with a single button labelled okText.
        /// </summary>
        public static ButtonResult ShowMessageBoxAccept(IDialogService dialogService, string messageBoxMessage, string caption,
            string okText, NotificationSeverities severity = NotificationSeverities.Information)
        {
            return Show(dialogService, messageBoxMessage, caption, okText, null, severity);
        }

        private static ButtonResult Show(IDialogService dialogService, string message, string caption, string okText, string cancelText,
            NotificationSeverities severity)
        {
            if (dialogService == null)
            {
                LCLog.Error("No dialog service to show message box: " + caption + ": " + message);
                return ButtonResult.Cancel;
            }

            var parameters = new DialogParameters();
            parameters.Add(TitleParameter, caption ?? string.Empty);
            parameters.Add(MessageParameter, message ?? string.Empty);
            if (!string.IsNullOrEmpty(okText))
            {
                parameters.Add(OkTextParameter, okText);
            }
            if (!string.IsNullOrEmpty(cancelText))
            {
                parameters.Add(CancelTextParameter, cancelText);
            }
            parameters.Add(SeverityParameter, severity);

            ButtonResult result = ButtonResult.None;
            dialogService.ShowDialog(DialogName, parameters, r => result = r?.Result ?? ButtonResult.None);
            return ToCallerResult(result);
        }

        /// <summary>
        /// OK is an acceptance; anything else, including None from closing the window, is a refusal.
        /// </summary>
        private static ButtonResult ToCallerResult(ButtonResult dialogResult)
        {
            return dialogResult == ButtonResult.OK ? ButtonResult.OK : ButtonResult.Cancel;
        }
    }
}
