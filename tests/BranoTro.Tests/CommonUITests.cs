/*
 * Tests the shared UI helpers through their public calls. Toasts are raised through the static
 * ToastNotifications methods and read from a NotificationsViewModel, which collects them, closes
 * some by itself and lets the user close the rest. The OK/Cancel, OK and Accept message boxes run
 * against a fake dialog service that plays the user's click on a real NotificationDialogViewModel.
 * PagedCollectionView is checked for paging, filtering and empty input. Toasts go through a static
 * entry point, so each toast test looks for a message unique to it, reads the list only through
 * WaitFor, and destroys its view model in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoTro.Common.UI;
using Prism.Services.Dialogs;
using Xunit;

namespace BranoTro.Tests
{
    public class CommonUITests
    {
        /// <summary>
        /// Stands in for the app's dialog service: opens the real NotificationDialogViewModel with
        /// the parameters it is given and lets the test act as the user on it.
        /// </summary>
        private class FakeDialogService : IDialogService
        {
            private readonly Action<NotificationDialogViewModel> _user;

            public FakeDialogService(Action<NotificationDialogViewModel> user)
            {
                _user = user;
            }

            /// <summary>
            /// Name of the last dialog asked for, so a test can check which registered view was
            /// requested.
            /// </summary>
            public string ShownName { get; private set; }

            /// <summary>
            /// The view model built by the last ShowDialog. It is kept after closing so its title,
            /// texts and button settings can still be asserted.
            /// </summary>
            public NotificationDialogViewModel Dialog { get; private set; }

            /// <summary>
            /// Show runs the same synchronous sequence as ShowDialog, so either call returns only
            /// after the callback has run.
            /// </summary>
            public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                ShowDialog(name, parameters, callback);
            }

            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                ShownName = name;
                Dialog = new NotificationDialogViewModel();
                // Starts as None, so a dialog the user leaves without any command reports None, as
                // closing the window would.
                IDialogResult result = new DialogResult(ButtonResult.None);
                // Only this handler replaces the None result. When OkCommand leads to OK in the
                // first message-box test, that result must have arrived through RequestClose.
                Dialog.RequestClose += r => result = r;
                // The caller's parameters go in before the user acts, so the commands see the
                // dialog as the caller set it up.
                Dialog.OnDialogOpened(parameters);
                _user(Dialog);
                // Closing comes after the user and before the result goes back; a null callback is
                // skipped.
                Dialog.OnDialogClosed();
                callback?.Invoke(result);
            }
        }

        /// <summary>
        /// Other tests' instruments may still raise toasts from their own threads while a test reads the
        /// list, so a read that meets a change is tried again.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 200 tries 10 ms apart, about two seconds, before the final check decides.
            for (int i = 0; i < 200 && !Holds(condition); i++)
            {
                Thread.Sleep(10);
            }
            // Checked once more, so a condition that comes true during the last sleep still
            // passes.
            return Holds(condition);
        }

        /// <summary>
        /// Enumerating a list while it changes throws InvalidOperationException, and that counts as
        /// not yet true. Any other exception still fails the test.
        /// </summary>
        private static bool Holds(Func<bool> condition)
        {
            try { return condition(); }
            catch (InvalidOperationException) { return false; }
        }

        [Fact]
        public void ToastFromWorkerThreadIsRecordedWithSeverityAndText()
        {
            var model = new NotificationsViewModel();
            try
            {
                // Wait() makes sure the worker's toast call has returned before the list is read.
                Task.Run(() => ToastNotifications.ShowErrorToast("CommonUITests: pump stalled", false)).Wait();

                ToastMessage toast = null;
                // A duplicate message makes SingleOrDefault throw, which Holds turns into false,
                // so the toast must appear exactly once. The lambda stores the match for the
                // checks below.
                Assert.True(WaitFor(() => (toast = model.Toasts.SingleOrDefault(t => t.Message == "CommonUITests: pump stalled")) != null));
                Assert.Equal(ToastSeverity.Error, toast.Severity);
                Assert.True(model.HasToasts);
            }
            finally
            {
                // Runs even when an assertion fails, so the view model is destroyed either way.
                model.Destroy();
            }
        }

        [Fact]
        public void ToastsCloseByThemselvesUnlessKeptOpenOrErrors()
        {
            // A 30 ms delay keeps the auto-close part of the test short.
            var model = new NotificationsViewModel { AutoCloseDelay = TimeSpan.FromMilliseconds(30) };
            try
            {
                ToastNotifications.ShowInfoToast("CommonUITests: info closes");
                ToastNotifications.ShowWarningToast("CommonUITests: warning kept", keepOpen: true);
                ToastNotifications.ShowErrorToast("CommonUITests: error stays", false);

                // The info toast, raised with default options, must go away by itself.
                Assert.True(WaitFor(() => model.Toasts.All(t => t.Message != "CommonUITests: info closes")));
                // 100 ms is more than three times the 30 ms delay, so the warning and error are
                // checked after any auto-close would have happened.
                Thread.Sleep(100);
                Assert.True(WaitFor(() => model.Toasts.Any(t => t.Message == "CommonUITests: warning kept" && t.Severity == ToastSeverity.Warning)));
                Assert.True(WaitFor(() => model.Toasts.Any(t => t.Message == "CommonUITests: error stays")));

                ToastMessage kept = null;
                Assert.True(WaitFor(() => (kept = model.Toasts.FirstOrDefault(t => t.Message == "CommonUITests: warning kept")) != null));
                // The kept warning leaves only when the user closes it, here through
                // CloseToastCommand with the toast itself as parameter.
                model.CloseToastCommand.Execute(kept);
                Assert.True(WaitFor(() => model.Toasts.All(t => t.Message != "CommonUITests: warning kept")));
            }
            finally
            {
                model.Destroy();
            }
        }

        [Fact]
        public void ToastsRaisedWhileNoViewListensReachTheNextView()
        {
            // Raised before any NotificationsViewModel exists. The test checks that such a toast
            // is not lost but shows in the view model created next.
            ToastNotifications.ShowWarningToast("CommonUITests: raised before the view", true);
            var model = new NotificationsViewModel();
            try
            {
                Assert.True(WaitFor(() => model.Toasts.Any(t => t.Message == "CommonUITests: raised before the view" && t.Severity == ToastSeverity.Warning)));
            }
            finally
            {
                model.Destroy();
            }
        }

        [Fact]
        public void OkCancelReturnsOkWhenTheUserAccepts()
        {
            // The fake user clicks OK.
            var dialogs = new FakeDialogService(d => d.OkCommand.Execute());

            // The second argument is the message and the third the title, as the asserts on
            // Message and Title below show.
            ButtonResult result = BranoTroMessageBoxes.ShowMessageBoxOKCancel(dialogs, "Delete run 7?", "Delete run", "Yes", "No",
                NotificationDialogViewModel.NotificationSeverities.Warning);

            Assert.Equal(ButtonResult.OK, result);
            Assert.Equal("NotificationDialogView", dialogs.ShownName);
            Assert.Equal("Delete run", dialogs.Dialog.Title);
            Assert.Equal("Delete run 7?", dialogs.Dialog.Message);
            Assert.Equal("Yes", dialogs.Dialog.OkText);
            Assert.Equal("No", dialogs.Dialog.CancelText);
            Assert.True(dialogs.Dialog.ShowCancelButton);
            Assert.Equal(NotificationDialogViewModel.NotificationSeverities.Warning, dialogs.Dialog.Severity);
        }

        [Fact]
        public void OkCancelReturnsCancelWhenRefusedOrClosed()
        {
            var refused = new FakeDialogService(d => d.CancelCommand.Execute());
            // Does nothing, like a user closing the window, so the fake reports None.
            var closed = new FakeDialogService(d => { });

            Assert.Equal(ButtonResult.Cancel, BranoTroMessageBoxes.ShowMessageBoxOKCancel(refused, "m", "t", "Open", "Cancel"));
            // Closing the window gives None; callers test both "== Cancel" and "!= OK", so it must read as Cancel.
            Assert.Equal(ButtonResult.Cancel, BranoTroMessageBoxes.ShowMessageBoxOKCancel(closed, "m", "t", "Open", "Cancel"));
            // With no dialog service at all, the call still returns Cancel rather than OK.
            Assert.Equal(ButtonResult.Cancel, BranoTroMessageBoxes.ShowMessageBoxOKCancel(null, "m", "t", "Open", "Cancel"));
        }

        [Fact]
        public void OkAndAcceptBoxesShowOneButton()
        {
            var ok = new FakeDialogService(d => d.OkCommand.Execute());
            var accept = new FakeDialogService(d => d.OkCommand.Execute());

            // Info is passed here, but the dialog is asserted to hold Information, so Info must
            // reach the dialog as Information.
            Assert.Equal(ButtonResult.OK, BranoTroMessageBoxes.ShowMessageBoxOK(ok, "Not licensed", "Pre-check",
                NotificationDialogViewModel.NotificationSeverities.Info));
            Assert.Equal(ButtonResult.OK, BranoTroMessageBoxes.ShowMessageBoxAccept(accept, "Cannot close", "Exit", "Close",
                NotificationDialogViewModel.NotificationSeverities.Critical));

            Assert.False(ok.Dialog.ShowCancelButton);
            // With no button text given, the OK box labels its button OK.
            Assert.Equal("OK", ok.Dialog.OkText);
            Assert.Equal(NotificationDialogViewModel.NotificationSeverities.Information, ok.Dialog.Severity);
            Assert.False(accept.Dialog.ShowCancelButton);
            Assert.Equal("Close", accept.Dialog.OkText);
            Assert.Equal(NotificationDialogViewModel.NotificationSeverities.Critical, accept.Dialog.Severity);
        }

        [Fact]
        public void PagedViewPagesAListAsTheHistoryListDoes()
        {
            // 45 items at 20 a page give pages of 20, 20 and 5, indexed 0 to 2.
            List<int> runs = Enumerable.Range(1, 45).ToList();
            var view = new PagedCollectionView(runs) { PageSize = 20 };
            int pageChanges = 0;
            view.PageChanged += (s, e) => pageChanges++;
            // Four page changes are counted from five calls: this Refresh, two moves forward, a
            // refused move past the last page and one move back.
            view.Refresh();

            Assert.Equal(0, view.PageIndex);
            Assert.Equal(45, view.ItemCount);
            Assert.Equal(Enumerable.Range(1, 20), view.Cast<int>());

            Assert.True(view.MoveToNextPage());
            Assert.True(view.MoveToNextPage());
            Assert.Equal(2, view.PageIndex);
            // The last page holds the remaining 5 items, 41 to 45.
            Assert.Equal(Enumerable.Range(41, 5), view.Cast<int>());
            // A move past the last page returns false and leaves the index at 2.
            Assert.False(view.MoveToNextPage());
            Assert.Equal(2, view.PageIndex);

            Assert.True(view.MoveToPreviousPage());
            Assert.Equal(Enumerable.Range(21, 20), view.Cast<int>());
            Assert.Equal(4, pageChanges);
        }

        [Fact]
        public void PagedViewFiltersAndKeepsThePageInRange()
        {
            List<int> runs = Enumerable.Range(1, 45).ToList();
            var view = new PagedCollectionView(runs) { PageSize = 20 };
            // Starts on page 2, so the filter has to pull the index back into range.
            view.MoveToPage(2);

            // Every third number keeps 15 of the 45, which fit on page 0 at 20 a page, so the
            // index must drop from 2 to 0 and no next page exists.
            view.Filter = x => (int)x % 3 == 0;

            Assert.Equal(15, view.ItemCount);
            Assert.Equal(0, view.PageIndex);
            Assert.Equal(new[] { 3, 6, 9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 39, 42, 45 }, view.Cast<int>());
            Assert.False(view.MoveToNextPage());

            // Without a page size every item is on page 0.
            var unpaged = new PagedCollectionView(runs);
            Assert.Equal(45, unpaged.Cast<int>().Count());
        }

        [Fact]
        public void PagedViewOfAnEmptyListHasNoPagesToMoveTo()
        {
            // An empty list: the page index stays 0 and neither move succeeds.
            var view = new PagedCollectionView(new List<object>()) { PageSize = 20 };

            Assert.Equal(0, view.PageIndex);
            Assert.Equal(0, view.ItemCount);
            Assert.True(view.IsEmpty);
            Assert.False(view.MoveToNextPage());
            Assert.False(view.MoveToPreviousPage());
        }
    }
}
