using System.Windows.Threading;
using InstallerAPI.Common;
using InstallerAPI.MefImpl;
using InstallerUI.InstallPrepare.Interfaces;

namespace InstallerUI
{
    public sealed partial class InstallerApplication
    {
        /// <summary>
        /// On this (UI) thread: the window and its interaction service, the package alerts before
        /// detection and before apply, detection, the checks, the flow (the window, or the silent
        /// plan), and the window's dispatcher until the window closes; the exit code is the one
        /// the interaction service ended with, or else the window's.
        /// </summary>
        partial void RunMainWindow(ref int exitCode)
        {
            var window = Mef.GetService<MainWindow>();
            var interactionService = (MainWindowInteractionService)Mef.GetService<IUIInteractionService>();

            var alertWizard = Mef.GetService<IAlertWizard>();
            if (alertWizard != null)
            {
                alertWizard.Initialize();
                window.InitializeStartBeforeDetectionEvent += alertWizard.BeforeActionEventHandler;
                window.PlanCompletedBeforeApplyingEvent += alertWizard.BeforeActionEventHandler;
            }

            interactionService.Initialize(window);
            if (window.CheckRunConditions())
            {
                interactionService.RunInstallationFlow();
            }
            else if (!MainWindow.CancelFromUser)
            {
                interactionService.CloseUIAndExit(interactionService.ExitCode);
            }

            // A window closed already (a cancel before detection) has shut its dispatcher down.
            if (!Dispatcher.CurrentDispatcher.HasShutdownStarted)
            {
                Dispatcher.Run();
            }
            // A final page closed with the title bar quits through no service call: the window's own code stands.
            exitCode = interactionService.ExitCode != 0 ? interactionService.ExitCode : window.ExitCode;
        }
    }
}
