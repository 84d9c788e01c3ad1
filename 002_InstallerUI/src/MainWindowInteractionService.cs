/*
 * Connects the installer's main WPF window to the rest of the program. It moves work onto a UI
 * dispatcher, swaps the window's content for extension content and back, shows dialogs or logs
 * them when silent, and drives shutdown. Initialize must run first to capture the window, its
 * handle and the detect context. RunInstallationFlow then either runs the flow without showing the
 * window (silent or help) or shows it through ShowGui. The window's Closing and Closed handlers
 * set a static quit flag that Quit and ShowGui check. GetUIDispatcher picks the dispatcher every
 * marshaling method uses, and each method falls back to a background or STA task when it finds
 * none.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using InstallerAPI.Common;
using InstallerAPI.Events;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerAPI.Messaging;
using InstallerUI.ModalWindows;
using InstallerUI.SetupEventHandlers.Interfaces;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using InstallerUI.Extensions;
using InstallerAPI.ContentContract;

namespace InstallerUI
{
    /// <summary>
    /// Exported as shared, so every MEF importer receives this same instance and sees the window
    /// state stored by Initialize.
    /// </summary>
    [Export(typeof(IUIInteractionService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class MainWindowInteractionService : IUIInteractionService
    {
        private readonly IEngineWrapper _engineWrapper;
        private readonly ISetupEventHandler _setupEventHandler;

        /// <summary>
        /// Zero until Initialize runs, so GetMainWindowHandle returns IntPtr.Zero before then.
        /// </summary>
        private nint _installerMainWindowHandle;
        private MainWindow _installerMainWindow;
        /// <summary>
        /// Overwritten on every SwitchContentTo call, so a second switch before SwitchContentBack
        /// saves the external content rather than the window's own.
        /// </summary>
        private object _defaultContent;
        /// <summary>
        /// Holds the value StartDetect returns in Initialize, which SwitchContentBack restores as
        /// the DataContext.
        /// </summary>
        private object _defaultContext;

        /// <summary>
        /// Static, so it is shared across instances; OnWindowClosing and OnWindowClosed set it, and
        /// it is never cleared here.
        /// </summary>
        private static bool _isQuit;

        [ImportingConstructor]
        public MainWindowInteractionService(IEngineWrapper engine, ISetupEventHandler setupEventHandler)
        {
            _engineWrapper = engine;
            _setupEventHandler = setupEventHandler;
        }

        /// <summary>
        /// ShowGui and RunInstallationFlow continue only while this is still 0 after detection.
        /// </summary>
        internal int ExitCode { get; set; }

        internal event EventHandler<int> WindowClosed;

        public void CloseUIAndExit(int exitCode)
        {
            ExitCode = exitCode;

            var uiDispatcher = GetUIDispatcher();
            
            if (uiDispatcher != null)
            {
                // Only the window is closed here; the exit code set above reaches listeners
                // through the Closed handler and WindowClosed.
                uiDispatcher.Invoke(() => { _installerMainWindow.Close(); });
            }
            else
            {
                Quit(exitCode);
            }
        }

        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
            try
            {
                _engineWrapper.LogVerbose(nameof(MainWindowInteractionService) + ":" + nameof(Quit));

                // UserQuit is skipped when the window is already closing or closed, or when the
                // user cancelled, so a quit in progress is not started again.
                if (!(_isQuit || MainWindow.CancelFromUser))
                {
                    _installerMainWindow?.UserQuit();
                }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(_engineWrapper, "Detected abnormal Quit.");
            }
            finally
            {
                // Runs even after a handled failure in UserQuit: the event handler is disposed,
                // the engine is told to quit, and the current thread's dispatcher is shut down, in
                // that order.
                _setupEventHandler?.Dispose();
                _engineWrapper.Log(LogLevel.Verbose, "Exiting custom WPF UI.");
                _engineWrapper.Quit(exitCode);
                // An InvalidOperationException from the shutdown goes to SkipErrors with the
                // engine wrapper instead of propagating.
                new Action(Dispatcher.CurrentDispatcher.InvokeShutdown).SkipErrors<InvalidOperationException>(_engineWrapper);
            }
        }

        /// <summary>
        /// Returns without waiting; BeginInvoke only queues the body, and with no usable dispatcher
        /// the body runs on a background task instead.
        /// </summary>
        public void RunOnUIThread(Action body, [CallerMemberName] string callerMember = null)
        {
            var uiDispatcher = GetUIDispatcher();
            if (uiDispatcher == null)
            {
                RunBackgroundTask(body, callerMember);
                return;
            }

            uiDispatcher.BeginInvoke(body);
        }

        public void RunOnUIThreadSynchronously(Action body, [CallerMemberName] string callerMember = null)
        {
            var uiDispatcher = GetUIDispatcher();
            if (uiDispatcher == null)
            {
                // Wraps the body as a Func returning null so that the STA-task fallback of the
                // generic overload is shared.
                RunOnUIThreadSynchronously<object>(() => { body(); return null; }, callerMember);
                return;
            }

            uiDispatcher.Invoke(body);
        }

        public T RunOnUIThreadSynchronously<T>(Func<T> body, [CallerMemberName] string callerMember = null)
        {
            var uiDispatcher = GetUIDispatcher();
            if (uiDispatcher == null)
            {
                try
                {
                    // Blocks the caller until the STA task finishes; only
                    // InvalidOperationException is caught, which yields default (null for
                    // reference types, 0 for int).
                    return body.StartStaTask().GetAwaiter().GetResult();
                }
                catch (InvalidOperationException e)
                {
                    e.HandleException(Mef.GetService<IEngineWrapper>(), callerMember + "->RunOnUIThread");
                    return default;
                }
            }

            return uiDispatcher.Invoke(body);
        }

        public IntPtr GetMainWindowHandle()
        {
            return _installerMainWindowHandle;
        }

        public bool SwitchContentTo(object content, object viewModel, ContentImportData data = null)
        {
            _engineWrapper.Log(LogLevel.Verbose, $"Switch content to external... {content}");
            // Saved before the loading event, so the restore target is recorded even when a
            // handler cancels the switch.
            _defaultContent = _installerMainWindow?.Content;

            var result = RaiseContentLoading(viewModel, data);
            
            // Returns true with nothing changed when there is no window and no handler cancelled.
            if (result && _installerMainWindow != null)
            {
                _installerMainWindow.Content = content;
                _installerMainWindow.DataContext = viewModel;
            }

            return result;
        }

        public void SwitchContentBack()
        {
            _engineWrapper.Log(LogLevel.Verbose, "Switch content back to main window...");
            if (_installerMainWindow == null)
            {
                return;
            }

            _installerMainWindow.Content = _defaultContent;
            _installerMainWindow.DataContext = _defaultContext;
        }

        public event MainWindowContentRenderedEventHandler MainWindowContentRendered;

        public event EventHandler<ContentLoadingEventArgs> ContentExtensionLoading;

        public bool? ShowDialog(string message, string caption, MessageBoxImage icon, IMessageBoxButtons buttons,
            Exception exception)
        {
            // A dialog appears only in an interactive process whose display mode is Full or
            // Passive; otherwise the details are logged and null is returned.
            if (Environment.UserInteractive && !IsRunningSilent())
            {
                return new CustomDialogWindow(_engineWrapper, message, caption, icon, buttons, exception).ShowDialog();
            }

            _engineWrapper?.LogVerbose(
                $"[{icon:G}] Silent {nameof(ShowDialog)} - {caption}{Environment.NewLine}:{message}{Environment.NewLine}{exception.ToText()}");
            return default;
        }

        public bool? ShowDialog(string message, string caption, MessageBoxImage icon, MessageBoxButton buttons,
            Exception exception)
        {
            if (Environment.UserInteractive && !IsRunningSilent())
            {
                return new CustomDialogWindow(_engineWrapper, message, caption, icon, buttons, exception).ShowDialog();
            }

            _engineWrapper?.LogVerbose(
                $"[{icon:G}] Silent {nameof(ShowDialog)} - {caption}{Environment.NewLine}:{message}{Environment.NewLine}{exception.ToText()}");
            return default;
        }

        public bool IsRunningSilent()
        {
            // When no bootstrapper application is imported, display is null, which differs from
            // Full and Passive, so the installer counts as silent.
            var display = GetBootstrapperApplication()?.Command.Display;
            return display != Display.Full
                   && display != Display.Passive;
        }

        public bool IsHelp()
        {
            // A null bootstrapper application gives null, which is not equal to Help, so the
            // result is false.
            return GetBootstrapperApplication()?.Command.Action == LaunchAction.Help;
        }

        /// <summary>
        /// Being async void, the caller cannot await it; only InvalidOperationException is caught
        /// and handled here.
        /// </summary>
        private static async void RunBackgroundTask(Action body, string callerMember)
        {
            try
            {
                await body.RunBackground();
            }
            catch (InvalidOperationException e)
            {
                e.HandleException(Mef.GetService<IEngineWrapper>(), callerMember + "->RunOnUIThread");
            }
        }

        /// <summary>
        /// Tries in order the window's dispatcher, then the application's or the current thread's,
        /// then that dispatcher's thread after setting it to STA; returns null if none passes
        /// IsThreadRunning.
        /// </summary>
        private Dispatcher GetUIDispatcher()
        {
            var dispatcher = _installerMainWindow?.Dispatcher;
            if (IsThreadRunning(dispatcher))
            {
                return dispatcher;
            }

            // Dispatcher.CurrentDispatcher creates a dispatcher for the calling thread if it has
            // none, so this is never null.
            dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (IsThreadRunning(dispatcher))
            {
                return dispatcher;
            }

            try
            {
                dispatcher.Thread.TrySetApartmentState(ApartmentState.STA);

                if (IsThreadRunning(dispatcher))
                {
                    return dispatcher;
                }
            }
            catch (Exception e) when (e.IsOverallHandledException())
            {
                e.HandleException(_engineWrapper, "Failed to GetUIDispatcher...");
            }

            return null;
        }

        /// <summary>
        /// A dispatcher is usable only on an STA thread that is running, in the background or in a
        /// wait as well.
        /// </summary>
        private static bool IsThreadRunning(Dispatcher dispatcher)
        {
            // Running is 0, so the mask allows only the Background and WaitSleepJoin flags:
            // Background|WaitSleepJoin masks to 0 and passes, while Background|Stopped leaves
            // Stopped and fails.
            return dispatcher != null
                   && dispatcher.Thread.GetApartmentState() == ApartmentState.STA
                   && (dispatcher.Thread.ThreadState & ~(ThreadState.Background | ThreadState.WaitSleepJoin)) == ThreadState.Running;
        }

        private BootstrapperApplication GetBootstrapperApplication()
        {
            // The out value is null when the import fails.
            Mef.TryImportValue<BootstrapperApplication>(out var bootstrapperApplication, _engineWrapper);
            return bootstrapperApplication;
        }

        internal void Initialize(MainWindow window)
        {
            // EnsureHandle creates the Win32 handle before the window is shown, so the handle
            // ShowGui publishes already exists.
            _installerMainWindowHandle = new WindowInteropHelper(window).EnsureHandle();
            _installerMainWindow = window;
            _defaultContext = _installerMainWindow?.StartDetect(); //switch context to the detect flow
            if (_installerMainWindow != null)
            {
                _installerMainWindow.ContentRendered += InstallerMainWindowOnContentRendered;
            }
        }

        internal void ShowGui()
        {
            if (_isQuit || MainWindow.CancelFromUser)
            {
                return;
            }

            _engineWrapper.Log(LogLevel.Verbose, $"Exit Code After all detect actions - {ExitCode}");

            if (ExitCode == 0)
            {
                // Publishes the window handle to the engine as a decimal string.
                _engineWrapper["SETUP_HWND_VALUE"] = GetMainWindowHandle().ToString();

                // The handlers are attached only on this path, so the quit flag and WindowClosed
                // depend on the window being shown with exit code 0.
                _installerMainWindow.Closing += (sender, args) => { OnWindowClosing(); };
                _installerMainWindow.Closed += (sender, args) => { OnWindowClosed(sender); };
                _installerMainWindow?.Show();
            }
        }

        internal void RunInstallationFlow()
        {
            // In silent or help mode the window's installation flow runs without the window being
            // shown.
            if (IsRunningSilent() || IsHelp())
            {
                _engineWrapper.Log(LogLevel.Verbose, $"Exit Code After all detect actions - {ExitCode}");
                if (_installerMainWindow != null && ExitCode == 0)
                {

                    _installerMainWindow.Closing += (sender, args) => { OnWindowClosing(); };
                    _installerMainWindow.Closed += (sender, args) => { OnWindowClosed(sender); };
                    _installerMainWindow.RunInstallationFlow();
                }
            }
            else
            {
                ShowGui();
            }
        }

        private void InstallerMainWindowOnContentRendered(object sender, EventArgs e)
        {
            RaiseMainWindowLoaded();
        }

        private void RaiseMainWindowLoaded()
        {
            // Subscribers receive the window's resource dictionary.
            MainWindowContentRendered?.Invoke(_installerMainWindow,
                new MainWindowContentRenderedEventArgs(_installerMainWindow.Resources));
        }

        private bool RaiseContentLoading(object viewModel, ContentImportData data = null)
        {
            var args = new ContentLoadingEventArgs(viewModel, data);
            ContentExtensionLoading?.Invoke(this, args);
            // All handlers share one args object, so the result reflects Cancel as left by the
            // last handler to run.
            return !args.Cancel;
        }

        private void OnWindowClosed(object sender = null)
        {
            _isQuit = true;
            // A null sender is replaced by this service.
            WindowClosed?.Invoke(sender ?? this, ExitCode);
        }

        private static void OnWindowClosing()
        {
            _isQuit = true;
        }
    }
}
