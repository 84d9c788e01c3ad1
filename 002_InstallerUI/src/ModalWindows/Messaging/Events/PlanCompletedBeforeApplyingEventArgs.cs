/*
 * Carries the packages planned before applying and fixes the Action reported to
 * BeforeActionEventArgs consumers to Apply.
 */
namespace InstallerUI.ModalWindows.Messaging.Events {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using InstallerAPI.Messaging.Events;
    using InstallerUI.InstallPrepare.BootstrapperModel;
    using InstallerUI.InstallProcess.PackageCommands;

    /// <summary>
    /// Инкапсуляция данных для события plan-completed-before-applying.
    /// </summary>
    public sealed class PlanCompletedBeforeApplyingEventArgs : BeforeActionEventArgs {
        internal PlanCompletedBeforeApplyingEventArgs(IList<PlannedPackageInfo> plannedPackages) {
            // A null list becomes an empty sequence, so PlannedPackages is never null and callers
            // can enumerate it without a check.
            this.PlannedPackages = plannedPackages ?? Enumerable.Empty<PlannedPackageInfo>();
            this.Action = "Apply";
        }

        /// <summary>
        /// Gets the planned packages.
        /// </summary>
        public IEnumerable<PlannedPackageInfo> PlannedPackages { get; }

        /// <inheritdoc />
        public override string Action { get; }
    }
}
