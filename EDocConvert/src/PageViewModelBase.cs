/*
 * Gives page view models access to their WPF page, its hosting navigation window and its title,
 * and shows message boxes through a task-dialog wrapper on the UI thread. Information, warning and
 * error boxes are queued without waiting, while the question box blocks until the user answers and
 * then returns the choice.
 */
using System;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;
using Ookii.Dialogs.Wpf;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace EDocConvert
{
    public abstract class PageViewModelBase : ViewModelBase
    {
        /// <summary>
        /// The page is held weakly so the view model does not keep it alive; once it is collected,
        /// Page, Window and Title all return null.
        /// </summary>
        private WeakReference m_Page;

        public PageViewModelBase(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            Page = page;
        }

        public Page Page
        {
            get => m_Page?.Target as Page;
            set => m_Page = (value != null) ? new WeakReference(value) : null;
        }

        /// <summary>
        /// Null whenever the page is not directly parented by a NavigationWindow.
        /// </summary>
        public NavigationWindow Window => Page?.Parent as NavigationWindow;

        public string Title => Window?.Title;

        #region メッセージボックス
        public void ShowInfomationMessageBox(string message, string windowTitle = null)
        {
            // CheckBeginInvokeOnUI runs the action at once on the UI thread and otherwise posts
            // it, so the caller returns before the dialog closes.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                TaskDialogWrapper.ShowMessageBox(Window, message, windowTitle ?? Title, TaskDialogIcon.Information, null);
            });
        }

        public void ShowWarningMessageBox(string message, string windowTitle = null)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                TaskDialogWrapper.ShowMessageBox(Window, message, windowTitle ?? Title, TaskDialogIcon.Warning, null);
            });
        }

        public void ShowErrorMessageBox(string message, string windowTitle = null)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                TaskDialogWrapper.ShowMessageBox(Window, message, windowTitle ?? Title, TaskDialogIcon.Error, null);
            });
        }

        public void ShowErrorMessageBox(string message, Exception exception, string windowTitle = null)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                TaskDialogWrapper.ShowMessageBox(Window, message, windowTitle ?? Title, TaskDialogIcon.Error, exception);
            });
        }

        public bool ShowQuestionMessageBox(string message, string windowTitle = null, bool yesDefault = true)
        {
            var result = false;

            // 答えを待つため、UI スレッドで同期的に実行する
            Application.Current.Dispatcher.Invoke(() =>
            {
                // yesDefault is passed as 0 when true and 1 otherwise; the result is captured
                // inside the synchronous Invoke so it is set before the method returns.
                result = TaskDialogWrapper.ShowQuestion(Window, message, windowTitle ?? Title, yesDefault ? 0 : 1);
            });

            return result;
        }
        #endregion
    }
}
