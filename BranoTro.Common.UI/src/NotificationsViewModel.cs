using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;

namespace BranoTro.Common.UI
{
    /// <summary>
    /// Model of NotificationsView (the view placed in "ToastRegion"): the toasts on screen, newest
    /// first. Toasts can arrive on any thread; they are added and removed on the thread that
    /// created this model (the UI thread, through its SynchronizationContext), or directly when
    /// that thread had none. Touches no WPF type.
    /// </summary>
    public class NotificationsViewModel : BindableBase, IDestructible
    {
        private readonly SynchronizationContext _synchronizationContext;
        private readonly object _lock = new object();

        public NotificationsViewModel()
        {
            _synchronizationContext = SynchronizationContext.Current;
            CloseToastCommand = new DelegateCommand<ToastMessage>(CloseToast);
            CloseAllCommand = new DelegateCommand(CloseAll);
            ToastNotifications.ToastRaised += OnToastRaised;
        }

        /// <summary>
        /// Toasts on screen, newest first.
        /// </summary>
        public ObservableCollection<ToastMessage> Toasts { get; } = new ObservableCollection<ToastMessage>();

        /// <summary>
        /// How long a toast that does not stay open remains on screen.
        /// </summary>
        public TimeSpan AutoCloseDelay { get; set; } = TimeSpan.FromSeconds(8);

        public bool HasToasts => Toasts.Count > 0;

        public DelegateCommand<ToastMessage> CloseToastCommand { get; }

        public DelegateCommand CloseAllCommand { get; }

        private void OnToastRaised(object sender, ToastMessage toast)
        {
            OnOwnerThread(() =>
            {
                lock (_lock)
                {
                    Toasts.Insert(0, toast);
                }
                RaisePropertyChanged(nameof(HasToasts));
            });
            if (!toast.StaysOpen)
            {
                Task.Delay(AutoCloseDelay).ContinueWith(_ => OnOwnerThread(() => CloseToast(toast)));
            }
        }

        private void CloseToast(ToastMessage toast)
        {
            bool removed;
            lock (_lock)
            {
                removed = toast != null && Toasts.Remove(toast);
            }
            if (removed)
            {
                RaisePropertyChanged(nameof(HasToasts));
            }
        }

        private void CloseAll()
        {
            lock (_lock)
            {
                Toasts.Clear();
            }
            RaisePropertyChanged(nameof(HasToasts));
        }

        private void OnOwnerThread(Action action)
        {
            if (_synchronizationContext == null || _synchronizationContext == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                _synchronizationContext.Post(_ => action(), null);
            }
        }

        /// <summary>
        /// Stops listening for toasts when the region removes the view.
        /// </summary>
        public void Destroy()
        {
            ToastNotifications.ToastRaised -= OnToastRaised;
        }
    }
}
