/*
 * Hooks the main window onto the events of the WiX Burn bootstrapper engine, in three groups:
 * planning, applying and executing, and engine lifecycle. Every registration goes through
 * _setupEventHandler, which receives a window method or null, plus two lambdas that add or remove
 * a given delegate on one _bootstrapper event. The lambdas read _bootstrapper when they run, not
 * when these methods run. So the field must be set before either lambda runs, and reassigning it
 * later sends any removal to the new object. The alias below points StartupEventArgs at the
 * bootstrapper type, because System.Windows, which is also imported, has a type of the same name.
 */
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using StartupEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.StartupEventArgs;

namespace InstallerUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Registers the planning events, where Burn decides what to do with each package, feature
        /// and related bundle before anything is applied. Six events go to window methods, and the
        /// compatible-package and target-MSI events get null instead.
        /// </summary>
        void SetupEventHandlersForPlaning()
        {
            // Each call names its event twice, once in the add lambda and once in the remove
            // lambda. Both must name the same event, or the removal would detach from an event
            // other than the one subscribed.
            _setupEventHandler.SubscribeExceptionHandler<PlanBeginEventArgs>(
                PlanBegin,
                handler => _bootstrapper.PlanBegin += handler,
                handler => _bootstrapper.PlanBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanMsiFeatureEventArgs>(
                PlanMsiFeature,
                handler => _bootstrapper.PlanMsiFeature += handler,
                handler => _bootstrapper.PlanMsiFeature -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanPackageBeginEventArgs>(
                PlanPackageBegin,
                handler => _bootstrapper.PlanPackageBegin += handler,
                handler => _bootstrapper.PlanPackageBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanPackageCompleteEventArgs>(
                PlanPackageComplete,
                handler => _bootstrapper.PlanPackageComplete += handler,
                handler => _bootstrapper.PlanPackageComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanRelatedBundleEventArgs>(
                PlanRelatedBundle,
                handler => _bootstrapper.PlanRelatedBundle += handler,
                handler => _bootstrapper.PlanRelatedBundle -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanCompleteEventArgs>(
                PlanComplete,
                handler => _bootstrapper.PlanComplete += handler,
                handler => _bootstrapper.PlanComplete -= handler);

            // Null stands in for a window method here, so no window code handles this event
            // directly. Whatever is attached in that case is decided inside _setupEventHandler.
            _setupEventHandler.SubscribeExceptionHandler<PlanCompatiblePackageEventArgs>(
                null,
                handler => _bootstrapper.PlanCompatiblePackage += handler,
                handler => _bootstrapper.PlanCompatiblePackage -= handler);

            _setupEventHandler.SubscribeExceptionHandler<PlanTargetMsiPackageEventArgs>(
                null,
                handler => _bootstrapper.PlanTargetMsiPackage += handler,
                handler => _bootstrapper.PlanTargetMsiPackage -= handler);
        }

        /// <summary>
        /// Registers the events for applying the plan: overall and per-package progress, execute
        /// begin and end, and apply begin and complete. Eight events go to window methods. Five get
        /// null: MSI messages, patch targets, approved-exe launch begin and complete, and source
        /// resolution.
        /// </summary>
        void SetupEventHandlersForAction()
        {
            _setupEventHandler.SubscribeExceptionHandler<ProgressEventArgs>(
                 Progress,
                handler => _bootstrapper.Progress += handler,
                handler => _bootstrapper.Progress -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ApplyBeginEventArgs>(
                ApplyBegin,
                handler => _bootstrapper.ApplyBegin += handler,
                handler => _bootstrapper.ApplyBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecuteBeginEventArgs>(
                ExecuteBegin,
                handler => _bootstrapper.ExecuteBegin += handler,
                handler => _bootstrapper.ExecuteBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecutePackageBeginEventArgs>(
                ExecutePackageBegin,
                handler => _bootstrapper.ExecutePackageBegin += handler,
                handler => _bootstrapper.ExecutePackageBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecutePackageCompleteEventArgs>(
                ExecutePackageComplete,
                handler => _bootstrapper.ExecutePackageComplete += handler,
                handler => _bootstrapper.ExecutePackageComplete -= handler);

            // ExecuteProgress goes through SubscribeExceptionOnlyHandler, not
            // SubscribeExceptionHandler, and so does ExecuteMsiMessage below. These are the only
            // two events routed that way, so changing that variant affects just them.
            _setupEventHandler.SubscribeExceptionOnlyHandler<ExecuteProgressEventArgs>(
                ExecuteProgress,
                handler => _bootstrapper.ExecuteProgress += handler,
                handler => _bootstrapper.ExecuteProgress -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecuteCompleteEventArgs>(
                ExecuteComplete,
                handler => _bootstrapper.ExecuteComplete += handler,
                handler => _bootstrapper.ExecuteComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ApplyCompleteEventArgs>(
                 ApplyComplete,
                handler => _bootstrapper.ApplyComplete += handler,
                handler => _bootstrapper.ApplyComplete -= handler);

            _setupEventHandler.SubscribeExceptionOnlyHandler<ExecuteMsiMessageEventArgs>(
                null,
                handler => _bootstrapper.ExecuteMsiMessage += handler,
                handler => _bootstrapper.ExecuteMsiMessage -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecutePatchTargetEventArgs>(
                null,
                handler => _bootstrapper.ExecutePatchTarget += handler,
                handler => _bootstrapper.ExecutePatchTarget -= handler);

            _setupEventHandler.SubscribeExceptionHandler<LaunchApprovedExeBeginArgs>(
                null,
                handler => _bootstrapper.LaunchApprovedExeBegin += handler,
                handler => _bootstrapper.LaunchApprovedExeBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<LaunchApprovedExeCompleteArgs>(
                null,
                handler => _bootstrapper.LaunchApprovedExeComplete += handler,
                handler => _bootstrapper.LaunchApprovedExeComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ResolveSourceEventArgs>(
                null,
                handler => _bootstrapper.ResolveSource += handler,
                handler => _bootstrapper.ResolveSource -= handler);

        }

        /// <summary>
        /// Registers the engine lifecycle events: startup, shutdown, system shutdown and restart
        /// required. All four pass null, so none is tied to a window method in this file.
        /// </summary>
        void SetupEventHandlersForSystemEvents()
        {
            // StartupEventArgs here is the alias, so the type argument matches the bootstrapper's
            // Startup event rather than the WPF application type.
            _setupEventHandler.SubscribeExceptionHandler<StartupEventArgs>(
                null,
                handler => _bootstrapper.Startup += handler,
                handler => _bootstrapper.Startup -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ShutdownEventArgs>(
                null,
                handler => _bootstrapper.Shutdown += handler,
                handler => _bootstrapper.Shutdown -= handler);

            _setupEventHandler.SubscribeExceptionHandler<SystemShutdownEventArgs>(
                null,
                handler => _bootstrapper.SystemShutdown += handler,
                handler => _bootstrapper.SystemShutdown -= handler);

            _setupEventHandler.SubscribeExceptionHandler<RestartRequiredEventArgs>(
                null,
                handler => _bootstrapper.RestartRequired += handler,
                handler => _bootstrapper.RestartRequired -= handler);

        }
    }
}
