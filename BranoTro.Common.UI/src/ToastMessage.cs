using System;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// How serious a toast is; NotificationsView colours the toast by it.
    /// </summary>
    public enum ToastSeverity
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// One toast raised through ToastNotifications and listed by NotificationsViewModel.
    /// </summary>
    public class ToastMessage
    {
        public ToastMessage(ToastSeverity severity, string message, bool keepOpen)
        {
            Severity = severity;
            Message = message ?? string.Empty;
            KeepOpen = keepOpen;
            Time = DateTime.Now;
        }

        public ToastSeverity Severity { get; }

        public string Message { get; }

        /// <summary>
        /// The caller's keepOpen flag as given.
        /// </summary>
        public bool KeepOpen { get; }

        public DateTime Time { get; }

        /// <summary>
        /// True when the toast stays until the user closes it: the caller asked to keep it open,
        /// or it is an error (error toasts are never closed automatically).
        /// </summary>
        public bool StaysOpen => KeepOpen || Severity == ToastSeverity.Error;
    }
}
