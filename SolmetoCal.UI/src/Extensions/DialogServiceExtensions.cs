/*
 * Extension methods that open the dialog registered as "DefaultDialog" through Prism's
 * IDialogService. Each passes the message, title, button captions and icon as named parameters.
 * The OK/Cancel, Yes/No and free-caption variants differ only in the captions they send. Each of
 * them turns the dialog's outcome into a bool inside the result callback, then forwards the full
 * IDialogResult to an optional caller callback. ShowOkDialog sends no cancel caption and registers
 * no callback, so it reports nothing back.
 */
using System;
using Prism.Services.Dialogs;
using System.Windows;

namespace SolmetoCal.UI.Extensions
{
    public static class DialogServiceExtensions
    {
        public static bool ShowOkCancelDialog(this IDialogService dialogService, string message, string title, MessageBoxImage icon = MessageBoxImage.None, Action<IDialogResult> callback = null)
        {
            // Stays false unless the callback has run before the return below and the dialog
            // reported ButtonResult.OK; Cancel, None or any other result also gives false.
            var result = false;
            dialogService.ShowDialog(
                                "DefaultDialog",
                                new DialogParameters
                                {
                                    { "message", message },
                                    { "title", title },
                                    { "okButton", "OK" },
                                    { "cancelButton", "Cancel" },
                                    { "icon", icon },
                                },
                                dialogResult =>
                                {
                                    // The bool is set before the caller's callback runs, and that
                                    // callback gets the whole IDialogResult, so it can still read
                                    // the parameters or a result other than OK.
                                    result = dialogResult.Result == ButtonResult.OK;
                                    callback?.Invoke(dialogResult);
                                });

            return result;
        }

        public static bool ShowYesNoDialog(this IDialogService dialogService, string message, string title, MessageBoxImage icon = MessageBoxImage.None, Action<IDialogResult> callback = null)
        {
            var result = false;
            dialogService.ShowDialog(
                                "DefaultDialog",
                                new DialogParameters
                                {
                                    { "message", message },
                                    { "title", title },
                                    { "okButton", "Yes" },
                                    { "cancelButton", "No" },
                                    { "icon", icon },
                                },
                                dialogResult =>
                                {
                                    // The Yes caption travels in the okButton slot, so Yes maps to
                                    // ButtonResult.OK and true, and any other outcome gives false.
                                    result = dialogResult.Result == ButtonResult.OK;
                                    callback?.Invoke(dialogResult);
                                });

            return result;
        }

        public static void ShowOkDialog(this IDialogService dialogService, string message, string title = "", MessageBoxImage icon = MessageBoxImage.None)
        {
            // No cancelButton parameter is sent and no callback is registered, so the outcome of
            // this dialog is not observed by the caller.
            dialogService.ShowDialog(
                   "DefaultDialog",
                   new DialogParameters
                   {
                        { "message", message },
                        { "title", title },
                        { "okButton", "OK" },
                        { "icon", icon }
                   });
        }

        /// <summary>
        /// General form of the two methods above with caller-chosen captions; okButton is the
        /// caption whose press yields true.
        /// </summary>
        public static bool ShowDialog(this IDialogService dialogService, string message, string title, string okButton, string cancelButton, MessageBoxImage icon = MessageBoxImage.None, Action<IDialogResult> callBack = null)
        {
            var result = false;
            dialogService.ShowDialog(
                                "DefaultDialog",
                                new DialogParameters
                                {
                                    { "message", message },
                                    { "title", title },
                                    { "okButton", okButton },
                                    { "cancelButton", cancelButton },
                                    { "icon", icon },
                                },
                                dialogResult =>
                                {
                                    result = dialogResult.Result == ButtonResult.OK;
                                    callBack?.Invoke(dialogResult);
                                });

            return result;
        }
    }
}
