/*
 * Declares what the logic needs from the user interface. It covers ending the run with an exit
 * code, running delegates on the UI thread either queued or synchronously, and giving the main
 * window handle. It also covers swapping the window's content and switching back, content events,
 * dialogs, and whether the run is silent or help.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using InstallerAPI.ContentContract;
using InstallerAPI.Events;
using InstallerAPI.Messaging;

namespace InstallerAPI.Common
{
    /// <summary>
    /// The installer's user interface as the logic sees it: its thread, its window, its dialogs and
    /// the way out.
    /// </summary>
    public interface IUIInteractionService
    {
        void CloseUIAndExit(int exitCode);

        void Quit(int exitCode);

        /// <summary>
        /// callerMember is filled by the compiler through CallerMemberName, so callers normally
        /// leave it out.
        /// </summary>
        void RunOnUIThread(Action body, [CallerMemberName] string callerMember = null);

        void RunOnUIThreadSynchronously(Action body, [CallerMemberName] string callerMember = null);

        /// <summary>
        /// This overload hands the delegate's result back to the thread that called it.
        /// </summary>
        T RunOnUIThreadSynchronously<T>(Func<T> body, [CallerMemberName] string callerMember = null);

        IntPtr GetMainWindowHandle();

        bool SwitchContentTo(object content, object viewModel, ContentImportData data = null);

        void SwitchContentBack();

        event MainWindowContentRenderedEventHandler MainWindowContentRendered;

        event EventHandler<ContentLoadingEventArgs> ContentExtensionLoading;

        bool? ShowDialog(string message, string caption, MessageBoxImage icon, IMessageBoxButtons buttons, Exception exception);

        bool? ShowDialog(string message, string caption, MessageBoxImage icon, MessageBoxButton buttons = MessageBoxButton.OK, Exception exception = null);

        bool IsRunningSilent();

        bool IsHelp();
    }
}
