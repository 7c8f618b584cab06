/*
 * Collects an operator name and notes for saving a result, and checks a password against a
 * directory server when sign-in mode is on. OnDialogOpened fills the fields from the dialog
 * parameters and asks LdapHelper which mode applies. That mode decides both the prompt and whether
 * the password box is shown. OkCommand is enabled only while Username is non-empty. In sign-in
 * mode it passes the name and password to TryLogin on a worker thread; otherwise it closes the
 * dialog at once. TryLogin either closes the dialog with ButtonResult.OK through the dispatcher
 * captured at construction, or publishes AuthenticationFailedEvent with a message.
 */
using System;
using System.Diagnostics;
using SolmetoCal.UI.Events;
using BranoTro.Common;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolmetoCal.DataModel;
using log4net;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Dialog that asks for the operator name and notes before a result is saved, and checks the
    /// password against the directory when sign-in is required.
    /// </summary>
    internal class EnterUserNameViewModel : BaseViewModel, IDialogAware
    {
        /// <summary>
        /// Read once in the constructor from the running configuration; every login attempt binds
        /// to this same path.
        /// </summary>
        private readonly string _ldapUri;

        private readonly ILog LCLog = log4net.LogManager.GetLogger("UI");
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Dispatcher.CurrentDispatcher belongs to the thread that builds the view model. TryLogin
        /// runs on a pool thread and uses this dispatcher to raise RequestClose back on that
        /// thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private string _message;
        private bool _authenticationMode;
        private Visibility _passwordVisibility;
        private string _loginMessage;
        private Visibility _notesVisibility;
        private Visibility _warningVisibility;
        private bool _testPassed;
        /// <summary>
        /// The command parameter must be the PasswordBox itself, because OnOkCommand casts it and
        /// reads Password from it.
        /// </summary>
        public DelegateCommand<object> OkCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Cancel raises this with ButtonResult.Cancel and no parameters. A successful OK raises it
        /// with ButtonResult.OK and the "Username" and "Notes" parameters.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        public bool AuthenticationMode
        {
            get => _authenticationMode;
            set => SetProperty(ref _authenticationMode, value);
        }
        public Visibility PasswordVisibility
        {
            get => _passwordVisibility;
            set => SetProperty(ref _passwordVisibility, value);
        }
        public string Username
        {
            get => _username;
            set
            {
                SetProperty(ref _username, value);
                // CanSave depends on Username, so its change is raised by hand; OkCommand observes
                // it and is disabled while the name is empty.
                RaisePropertyChanged("CanSave");
            }
        }
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }
        public string LoginMessage
        {
            get => _loginMessage;
            set => SetProperty(ref _loginMessage, value);
        }
        /// <summary>
        /// Only the name gates the OK button; notes and password are checked later, in TryLogin.
        /// </summary>
        public bool CanSave => !String.IsNullOrEmpty(Username); 

        private string _username = string.Empty;
        private string _notes = string.Empty;
        public Visibility NotesVisibility
        {
            get => _notesVisibility;
            set => SetProperty(ref _notesVisibility, value);
        }
        public Visibility WarningVisibility
        {
            get => _warningVisibility;
            set => SetProperty(ref _warningVisibility, value);
        }
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }
        public bool TestPassed
        {
            get => _testPassed;
            set => SetProperty(ref _testPassed, value);
        }

        public EnterUserNameViewModel(IRegionManager regionManager) : base(regionManager)
        {
            OkCommand = new DelegateCommand<object>(OnOkCommand).ObservesCanExecute(()=> CanSave);

            CancelCommand = new DelegateCommand(OnCancelCommand);

            _ldapUri = RunningConfigManager.Config.SystemParameters.Software.LdapUri.Value;

            _eventAggregator = BranoTro.Common.UnityIoC.AppContainer.Resolve<IEventAggregator>();

            _dispatcher = Dispatcher.CurrentDispatcher;

            LCLog.Debug("EnterUserNameViewModel created");
        }

        private void OnCancelCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        /// <summary>
        /// Closing is never vetoed, so the dialog can be closed at any time, including while a
        /// login is still running.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// The caller supplies these keys. If Username arrives empty, OK stays disabled until a
        /// name is typed.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Username = parameters.GetValue<string>("Username");
            Message = parameters.GetValue<string>("Message");
            Title = parameters.GetValue<string>("Title");
            Notes = parameters.GetValue<string>("Notes");
            TestPassed = parameters.GetValue<bool>("TestPassed");

            // The visibility fields start at Visibility.Visible, the enum's zero value. A false or
            // absent flag therefore leaves the notes and warning sections shown.
            if (parameters.GetValue<bool>("HideNotes"))
            {
                NotesVisibility = Visibility.Collapsed;
            }
            if (parameters.GetValue<bool>("HideWarning"))
            {
                WarningVisibility = Visibility.Collapsed;
            }

            // Blocks the UI thread until the sign-in mode is known, so the prompt and password box
            // are set before the dialog is used.
            AuthenticationMode = Task.Run(LdapHelper.IsAuthMode).GetAwaiter().GetResult();

            if (AuthenticationMode)
            {
                LoginMessage = "Enter username/password to save the result.";
                PasswordVisibility = Visibility.Visible;
            }
            else
            {
                LoginMessage = "Enter username to save the result.";
                PasswordVisibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Runs on a worker thread; failures are not thrown but published as
        /// AuthenticationFailedEvent so the view can show the message.
        /// </summary>
        private Task TryLogin(string username, string password)
        {
            var invalidCredentialMessage = "The username or password is incorrect.\nPlease try again.";
            var invalidServerMessage = "Unable to reach authentication server.\nPlease check your connection and try again.";
            var unknowExceptionMessage = "Unknown exception occurred when trying to login.\nPlease try again.\nFor assistance contact support.";
            // An empty errorMsg means success. Any branch below that sets it causes exactly one
            // AuthenticationFailedEvent at the end.
            string errorMsg = string.Empty;

            // Checks run in a fixed order, and the first failure wins. For example, with
            // TestPassed false and Notes equal to DefaultNotes, the default-notes message is
            // published and the directory is never contacted.
            try
            {
                // Do some validation on the notes before logging on
                if (String.IsNullOrEmpty(Notes))
                {
                    errorMsg = "Notes field cannot be left empty";
                }
                else if (!TestPassed && Notes == DataModel.Constants.DefaultNotes)
                {
                    errorMsg = $"Notes field cannot be the default value ({DataModel.Constants.DefaultNotes}) when a test has failed";
                }
                else if (String.IsNullOrEmpty(password))
                {
                    errorMsg = invalidCredentialMessage;
                }
                else
                {
                    // The entry holds the path and credentials, and the FindOne call below makes
                    // them be used. Both objects are disposed even when the bind throws.
                    using (var directoryEntry = new DirectoryEntry(_ldapUri, username, password))
                    {
                        using (var directorySearcher = new DirectorySearcher(directoryEntry))
                        {
                            // The search only forces the bind with these credentials; its result
                            // is not used. Bad credentials surface as a COMException.
                            directorySearcher.FindOne();
                        }
                    }
                    // The result carries the username passed in at click time, not the current
                    // Username property.
                    var parameters = new DialogParameters();
                    parameters.Add("Username", username);
                    parameters.Add("Notes", Notes);
                    // RequestClose must be raised on the dialog's thread, captured at
                    // construction.
                    _dispatcher.Invoke(new Action(() =>
                    {
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                    }));
                }

            }
            catch (COMException ex)
            {
                // Known error codes map to the credential and server messages; any other code is
                // logged and shown as unknown.
                if (ex.ErrorCode == -2147023570)
                {
                    errorMsg = invalidCredentialMessage;
                }
                else if (ex.ErrorCode == -2147016646)
                {
                    errorMsg = invalidServerMessage;
                }
                else
                {
                    LCLog.Error("Error login user into AD/LDAP", ex);
                    errorMsg = unknowExceptionMessage;
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("Error login user into AD/LDAP", ex);
                errorMsg = unknowExceptionMessage;
            }

            // On success errorMsg stays empty, so no failure event is published after the dialog
            // has been asked to close.
            if (!string.IsNullOrEmpty(errorMsg))
            {
               _eventAggregator.GetEvent<AuthenticationFailedEvent>().Publish(errorMsg);
            }

            // All the work above is synchronous, so the returned task is already complete. Run
            // through Task.Run, the whole method executes on the pool thread.
            return Task.CompletedTask;
        }
        /// <summary>
        /// In sign-in mode the dialog stays open until TryLogin closes it; a failure leaves it open
        /// with the published message.
        /// </summary>
        private void OnOkCommand(object passwordBox)
        {
            var control = (PasswordBox)passwordBox;

            // Without sign-in the dialog closes at once and the notes checks done in TryLogin are
            // skipped.
            if (AuthenticationMode)
            {
                // Password is read here on the UI thread, before Task.Run, because a WPF control
                // may only be accessed from the thread that owns it.
                var password = control.Password;
                // The task is not awaited. The outcome reaches the view only through RequestClose
                // or AuthenticationFailedEvent.
                Task.Run(() => TryLogin(Username, password));
            }
            else
            {
                var parameters = new DialogParameters();
                parameters.Add("Username", _username);
                parameters.Add("Notes", Notes);
                // This branch already runs on the UI thread through the command, so Invoke runs
                // the delegate synchronously before OnOkCommand returns.
                _dispatcher.Invoke(new Action(() =>
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                }));
            }
        }

        
    }
}
