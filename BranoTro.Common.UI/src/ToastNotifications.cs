using System;
using System.Collections.Generic;
using log4net;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// Toasts raised from anywhere (UI, view models, controllers, worker threads). Each toast is
    /// logged and handed to the toast views' models (NotificationsViewModel) through ToastRaised;
    /// no WPF type is touched here, so it also works where no WPF Application exists. Toasts raised
    /// while no view model listens are kept and handed to the first one that subscribes.
    /// </summary>
    public static class ToastNotifications
    {
        private static readonly ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// At most this many toasts are kept while nobody listens; older ones are dropped.
        /// </summary>
        private const int MaxUndelivered = 50;

        private static readonly object _lock = new object();
        private static readonly Queue<ToastMessage> _undelivered = new Queue<ToastMessage>();
        private static EventHandler<ToastMessage> _toastRaised;

        /// <summary>
        /// Raised on the caller's thread for every toast. A new subscriber first receives the
        /// toasts that were raised while nobody was subscribed.
        /// </summary>
        public static event EventHandler<ToastMessage> ToastRaised
        {
            add
            {
                ToastMessage[] pending;
                lock (_lock)
                {
                    _toastRaised += value;
                    pending = _undelivered.ToArray();
                    _undelivered.Clear();
                }
                foreach (var toast in pending)
                {
                    value?.Invoke(null, toast);
                }
            }
            remove
            {
                lock (_lock)
                {
                    _toastRaised -= value;
                }
            }
        }

        /// <summary>
        /// Shows an information toast. keepOpen keeps it on screen until the user closes it.
        /// </summary>
        public static void ShowInfoToast(string message, bool keepOpen = false)
        {
            LCLog.Info("Toast: " + message);
            Raise(new ToastMessage(ToastSeverity.Info, message, keepOpen));
        }

        /// <summary>
        /// Shows a warning toast. keepOpen keeps it on screen until the user closes it.
        /// </summary>
        public static void ShowWarningToast(string message, bool keepOpen = false)
        {
            LCLog.Warn("Toast: " + message);
            Raise(new ToastMessage(ToastSeverity.Warning, message, keepOpen));
        }

        /// <summary>
        /// Shows an error toast. Error toasts stay until the user closes them.
        /// </summary>
        public static void ShowErrorToast(string message, bool keepOpen = false)
        {
            LCLog.Error("Toast: " + message);
            Raise(new ToastMessage(ToastSeverity.Error, message, keepOpen));
        }

        private static void Raise(ToastMessage toast)
        {
            EventHandler<ToastMessage> handler;
            lock (_lock)
            {
                handler = _toastRaised;
                if (handler == null)
                {
                    _undelivered.Enqueue(toast);
                    while (_undelivered.Count > MaxUndelivered)
                    {
                        _undelivered.Dequeue();
                    }
                    return;
                }
            }
            // A failing listener must not break the code that raised the toast.
            try
            {
                handler(null, toast);
            }
            catch (Exception ex)
            {
                LCLog.Error("Failed to show toast: " + ex.Message);
            }
        }
    }
}
