/*
 * Gives one shared instance that collects actions assigned to packages and later applies or rolls
 * them back as a group. Each Add overload passes the storage a lambda that calls the matching
 * factory overload, and the storage runs it only during its checks. The public Apply and RollBack
 * pass the All mask, so every action stored for the package runs: in ascending kind order for
 * Apply and in descending order for RollBack.
 */
using System;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerResources;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallProcess.PackageActions
{
    internal sealed class PackageActionFlow
    {
        private static IEngineWrapper Engine => Mef.GetService<IEngineWrapper>();

        /// <summary>
        /// The Lazy builds the instance on first access. In its default mode the factory runs only
        /// once even when threads race.
        /// </summary>
        public static PackageActionFlow Flow => InstanceFactory.Value;

        private static Lazy<PackageActionFlow> InstanceFactory { get; } = new Lazy<PackageActionFlow>(() => new PackageActionFlow());

        private  PackageActionDataStorage Storage { get; } = new PackageActionDataStorage();

        public void Apply(Package package)
        {
            Apply(AssignedActionKind.All, package);
        }

        public void RollBack(Package package)
        {
            RollBack(AssignedActionKind.All, package);
        }

        public bool Add(AssignedActionKind action, Package package)
        {
            return Storage.TryAssignActionToPackage(action, package, () => PackageActionFactory.GetAction(action));
        }

        public bool Add(AssignedActionKind action, Package package, string applyValue, string rollbackValue)
        {
            return Storage.TryAssignActionToPackage(action, package, () => PackageActionFactory.GetAction(action, applyValue, rollbackValue));
        }

        public bool Add(AssignedActionKind action, Package package, int applyValue, int rollbackValue)
        {
            return Storage.TryAssignActionToPackage(action, package, () => PackageActionFactory.GetAction(action, applyValue, rollbackValue));
        }

        private void Apply(AssignedActionKind action, Package package)
        {
            var packageAssignedActions = Storage.GetAssignActions(package);
            if (packageAssignedActions == null)
            {
                Engine.LogVerbose(nameof(PackageActionFlow) + ": actions not found for " + (package?.Id) + ". Skip...");
                return;
            }

            // HasFlag keeps the kinds whose bits are all set in the mask, so with All every stored
            // kind passes. The source is a SortedDictionary, so the list is in ascending kind
            // order.
            var actions = (from x in packageAssignedActions.AssignedActions where action.HasFlag(x.Key) select x.Value).ToList();

            Engine.LogVerbose($"{nameof(PackageActionFlow)}: {nameof(Apply)} [{actions.Count}] {nameof(actions)} for {package.Id}.");
            foreach (var assignedAction in actions)
                assignedAction.Apply(packageAssignedActions.Package);
        }

        private void RollBack(AssignedActionKind action, Package package)
        {
            var packageAssignedActions = Storage.GetAssignActions(package);

            // Unlike Apply, a package with no actions is skipped here without logging.
            if (packageAssignedActions == null)
                return;

            // Descending order undoes the last action first. For example, kinds applied as A, B, C
            // are rolled back as C, B, A.
            var actions = (from x in packageAssignedActions.AssignedActions where action.HasFlag(x.Key) orderby x.Key descending select x.Value).ToList();

            foreach (var basePackageAction in actions)
            {
                basePackageAction.RollBack(packageAssignedActions.Package);
            }
        }
    }
}
