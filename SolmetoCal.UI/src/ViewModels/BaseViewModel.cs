using BranoTro.Common;
using Prism;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using Unity;
using SolmetoCal.Controls;

namespace SolmetoCal.UI.ViewModels
{
    /// <summary>
    /// Base for the tool's view models: the event aggregator comes from the shared Unity container
    /// rather than the constructor, so derived classes only need to pass the region manager.
    /// </summary>
    public abstract class BaseViewModel : BindableBase, INavigationAware, IDestructible, IActiveAware, ICanClose
    {
        private string _title = String.Empty;
        private bool _isActive;

        protected IRegionManager RegionManager { get; }
        public IEventAggregator EventAggregator { get; }

        //Property for inserting header on GUI
        public string Title
        {
            get { return _title; }
            protected set { SetProperty(ref _title, value); }
        }


        public event EventHandler IsActiveChanged;

        public bool IsActive
        {
            get { return _isActive; }
            // The callback runs only when the value actually changes, so IsActiveChanged is not
            // raised when a tab is re-activated with the same value.
            set { SetProperty(ref _isActive, value, RaiseIsActiveChanged); }
        }

        protected virtual void RaiseIsActiveChanged()
        {
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        public BaseViewModel(IRegionManager regionManager)
        {
            RegionManager = regionManager;
            // Resolved from the application container, so every view model publishes and
            // subscribes on the same aggregator instance.
            EventAggregator = UnityIoC.AppContainer.Resolve<IEventAggregator>();
        }

        //You need to override the IsNavigationTarget method. This is like a filter indicating the current view/viewmodel accepts navigation to it or not.
        //It doesn't matter in this scenario so just return true.
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true; //ready to accept
        }

        // The framework will call your implementation of the OnNavigatedFrom,
        // before navigating away from this view.
        // You can perform clean up operations at this time.
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        //The framework will call your implementation of the OnNavigatedTo, once the navigation has been completed.
        //You can set up your view/viewmodel at this time.
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        //trigger Destroy() in call to RegionManager.Regions[region].Remove(view);
        //The Destroy is an implementation that is inside a class inheriting interface IDestructible. 
        //The base view model class is the Prism interfaces thus it shall support Destroy()
        //https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/interfaces/abstract-members#implement-the-interface
        //https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/classes-and-structs/implicit-and-explicit-interface-implementation#similarities-and-differences
        public virtual void Destroy()
        {
            
        }

        /// <summary>
        /// Returns false if the app should not be closed.
        /// Returns true if the app is safe to close.
        /// This base method always returns true.
        /// </summary>
        public virtual bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// Cleanup hook for derived viewmodels.
        /// This base method does nothing.
        /// </summary>
        public virtual void Cleanup()
        {

        }

        // Username is shared among all viewmodels, remebered until app is closed.
        private static string _username = string.Empty;
        /// <summary>
        /// Returns true only when the operator pressed OK; on any other result the last remembered
        /// username is still handed back and notes come back empty.
        /// </summary>
        /// The later parameters are the names some callers use: passed, isPass and isApproved mean
        /// testPassed; evaluateFail marks the test failed; showRepeatTestWarning or
        /// shouldWarnBeforeSaving set to false hide the warning; noDialog skips the prompt and
        /// reuses the remembered username. allowCancel and requireUserID are accepted, but this
        /// dialog always offers Cancel and always asks for the username.
        protected bool TryGetUsernameFromPopup(out string username, out string notes, string message = null, string title = null,
            bool hideNotes = false, bool hideWarning = false, bool testPassed = false,
            bool passed = false, bool isPass = false, bool isApproved = false, bool evaluateFail = false,
            bool showRepeatTestWarning = true, bool shouldWarnBeforeSaving = true, bool noDialog = false,
            bool allowCancel = true, bool requireUserID = true)
        {
            testPassed = (testPassed || passed || isPass || isApproved) && !evaluateFail;
            hideWarning = hideWarning || !showRepeatTestWarning || !shouldWarnBeforeSaving;
            if (noDialog)
            {
                username = _username;
                notes = string.Empty;
                return true;
            }

            // These locals are written inside the dialog callback; ShowDialog is modal, so the
            // callback has run by the time the out values are assigned below.
            var result = false;
            string userNotes = string.Empty;
            var dialogService = UnityIoC.AppContainer.Resolve<IDialogService>();

            // The dialog is pre-filled with the username remembered from the last OK, while the
            // notes field always starts from the default notes.
            dialogService.ShowDialog("EnterUserNameView", new DialogParameters {
                { "Username", _username },
                { "Message", message },
                { "Title", title },
                { "Notes", DataModel.Constants.DefaultNotes },
                { "HideNotes", hideNotes },
                { "HideWarning", hideWarning },
                { "TestPassed", testPassed }
            },
            r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // Kept in the static field so the next prompt in any view model starts with
                    // this name.
                    _username = r.Parameters.GetValue<string>("Username");
                    userNotes = r.Parameters.GetValue<string>("Notes");
                    result = true;
                }
            });

            username = _username;
            notes = userNotes;
            return result;
        }

        /// <summary>
        /// Returns null when the dialog is not confirmed with OK; otherwise true or false as read
        /// from the "UsingOriginJig" parameter.
        /// </summary>
        protected virtual bool? GetJigFromPopup()
        {
            var dialogService = UnityIoC.AppContainer.Resolve<IDialogService>();
            bool? UsingOriginJig = null;

            dialogService.ShowDialog("SelectJigView",
                r =>
                {
                    if(r.Result == ButtonResult.OK)
                    {
                        UsingOriginJig = r.Parameters.GetValue<bool>("UsingOriginJig");
                    }
                });
            return UsingOriginJig;
        }
    }
}
