/*
 * Login input view that locks its fields while a sign-in is pending and unlocks them with an error
 * message when an authentication-failed event arrives. The click handler disables input, the event
 * handler restores it, and Dispose ends the event subscription.
 */
using SolmetoCal.UI.Events;
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.Views
{
    public partial class EnterUserNameView : UserControl, IDisposable
    {
        private readonly IEventAggregator _eventAggregator;
        private SubscriptionToken _subscription;

        public EnterUserNameView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _eventAggregator = eventAggregator;

            // The token is kept so Dispose can unsubscribe this exact handler.
            _subscription = _eventAggregator.GetEvent<AuthenticationFailedEvent>().Subscribe(OnAuthenticationFailed);

            Loaded += OnLoaded;
        }

        private void OnAuthenticationFailed(string message)
        {
            // Runs on the view's UI thread, so the controls can be changed whichever thread
            // publishes the event.
            Dispatcher.Invoke(new Action(() =>
            {
                okButton.IsEnabled = true;
                tbUsername.IsEnabled = true;
                tbPasssword.IsEnabled = true;
                pleaseWaitLbl.Visibility = Visibility.Collapsed;
                errorLbl.Visibility = Visibility.Visible;
                errorLbl.Content = message;
            }));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            tbUsername.Focus();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Also clears any earlier error so it does not stay visible during the new attempt.
            okButton.IsEnabled = false;
            tbUsername.IsEnabled = false;
            tbPasssword.IsEnabled = false;
            pleaseWaitLbl.Visibility = Visibility.Visible;
            errorLbl.Visibility = Visibility.Collapsed;
            errorLbl.Content = null;
        }

        public void Dispose()
        {
            // A null token means the view is already disposed, so repeated calls do nothing.
            if (_subscription == null) return;

            _eventAggregator.GetEvent<AuthenticationFailedEvent>().Unsubscribe(_subscription);
            _subscription = null;
        }
    }
}
