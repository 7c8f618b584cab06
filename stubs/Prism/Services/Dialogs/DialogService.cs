// Stand-in for Prism 8 Prism.Services.Dialogs.DialogService, written from this repo's callers:
// opens the registered dialog view in a window with its view model and closes on RequestClose.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;
using Unity;

namespace Prism.Services.Dialogs
{
    internal class DialogService : IDialogService
    {
        private readonly IUnityContainer _container;

        public DialogService(IUnityContainer container)
        {
            _container = container;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowDialogWindow(name, parameters, callback, false);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowDialogWindow(name, parameters, callback, true);
        }

        /// <summary>
        /// Creates the view registered under name (wiring its view model by convention), hands
        /// the parameters to OnDialogOpened, then shows a window titled from the view model's
        /// Title. RequestClose closes the window unless CanCloseDialog refuses; closing the window
        /// any other way reports ButtonResult.None. After OnDialogClosed the callback gets the
        /// result.
        /// </summary>
        private void ShowDialogWindow(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool modal)
        {
            if (!_container.IsRegistered(typeof(object), name))
                throw new InvalidOperationException("No dialog is registered under the name " + name + ".");
            if (!(_container.Resolve(typeof(object), name) is FrameworkElement content))
                throw new InvalidOperationException("The dialog " + name + " is not a FrameworkElement.");
            ViewModelLocator.AutowireIfUnset(content);
            if (!(content.DataContext is IDialogAware dialogAware))
                throw new InvalidOperationException("The view model of dialog " + name + " must implement IDialogAware.");

            var window = new Window
            {
                Content = content,
                DataContext = dialogAware,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)));
            Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsLoaded) window.Owner = owner;
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            IDialogResult result = null;
            bool closeRequested = false;
            Action<IDialogResult> requestClose = r =>
            {
                result = r;
                closeRequested = true;
                if (window.IsLoaded) window.Close();
            };
            RoutedEventHandler loaded = null;
            loaded = (s, e) =>
            {
                window.Loaded -= loaded;
                if (closeRequested) window.Close();
            };
            window.Loaded += loaded;
            window.Closing += (s, e) =>
            {
                if (!dialogAware.CanCloseDialog()) e.Cancel = true;
            };
            window.Closed += (s, e) =>
            {
                dialogAware.RequestClose -= requestClose;
                dialogAware.OnDialogClosed();
                callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
                window.DataContext = null;
                window.Content = null;
            };
            dialogAware.RequestClose += requestClose;
            dialogAware.OnDialogOpened(parameters ?? new DialogParameters());

            if (modal) window.ShowDialog();
            else window.Show();
        }
    }
}
