/*
 * Stores, for each package Id, the actions assigned to that package, so that PackageActionFlow can
 * run them later. TryAssignActionToPackage checks the request first: the kind must be neither None
 * nor All, the factory must return an action, and the Id must not be blank. InternalAdd then
 * creates the package's entry on first use and rejects a second action of a kind that is already
 * stored. Each entry is an ActionFlowData that keeps the package together with a dictionary of its
 * actions sorted by kind. Engine is looked up through Mef each time a message is logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallProcess.PackageActions
{
    internal sealed class PackageActionDataStorage : ConcurrentDictionary<string, PackageActionDataStorage.ActionFlowData>
    {
        private static IEngineWrapper Engine => Mef.GetService<IEngineWrapper>();

        public bool TryAssignActionToPackage(AssignedActionKind action, Package package, Func<BasePackageAction> getActionFunc)
        {
            // The factory runs before the package Id is checked, so with a blank Id an action
            // object is still built and then dropped.
            var checkResult = InternalCheckAddConditions(action, getActionFunc, package?.Id);
            return InternalAdd(action, package, checkResult);
        }

        public ActionFlowData GetAssignActions(Package package)
        {
            // Returns null for a null package, a null Id or an Id that has no entry. Callers treat
            // null as meaning that no actions are assigned.
            if (package == null || package.Id == null || !TryGetValue(package.Id, out var assignActions))
            {
                return null;
            }

            return assignActions;
        }

        /// <summary>
        /// The Key of the returned pair is true when every check passes, and the Value then holds
        /// the built action. On failure the pair is (false, null).
        /// </summary>
        private KeyValuePair<bool, BasePackageAction> InternalCheckAddConditions(AssignedActionKind action,
            Func<BasePackageAction> getActionFunc, string packageId)
        {
            if (!CheckAction(action))
            {
                Engine.LogVerbose($"Error:{nameof(CheckAction)} detected wrong action {action:G}");
                return new KeyValuePair<bool, BasePackageAction>(false, null);
            }

            var assignedAction = getActionFunc();
            if (assignedAction == null)
            {
                Engine.LogVerbose($"Error:{getActionFunc.Method.Name} return null for action {action:G}");
                return new KeyValuePair<bool, BasePackageAction>(false, null);
            }

            if (String.IsNullOrWhiteSpace(packageId))
            {
                Engine.LogVerbose("Error: packageId is not defined");
                return new KeyValuePair<bool, BasePackageAction>(false, null);
            }

            return new KeyValuePair<bool, BasePackageAction>(true, assignedAction);
        }


        private bool CheckAction(AssignedActionKind action)
        {
            // All is the mask that PackageActionFlow uses to select every action, and None selects
            // nothing, so neither can be stored as a single action.
            return action != AssignedActionKind.None && action != AssignedActionKind.All;
        }


        private bool InternalAdd(AssignedActionKind action, Package package,
            KeyValuePair<bool, BasePackageAction> assignedAction)
        {
            // The Id is checked again here so that this failure gets its own error message,
            // separate from the combined check result.
            var packageExist = !String.IsNullOrWhiteSpace(package?.Id);
            if (!packageExist)
            {
                Engine.LogError($"{nameof(PackageActionFlow)}:{nameof(TryAdd)} can not assign action {action} to package. {nameof(package.Id)} is undefined.");
                return false;
            }

            if (!assignedAction.Key)
            {
                Engine.LogError($"{nameof(PackageActionFlow)}:{nameof(TryAdd)} can not assign action {action} to package {package.Id}");
                return false;
            }

            // The first action for a package creates its entry. If a concurrent add wins, its
            // entry is the one used.
            ActionFlowData assignActions = GetAssignActions(package);
            if (assignActions == null)
            {
                assignActions = new ActionFlowData(package);
                assignActions = GetOrAdd(package.Id, assignActions);
            }

            // Each kind is kept once per package. For example, a second CheckCache for the same
            // package returns false and the first action stays.
            if (assignActions.AssignedActions.ContainsKey(action))
            {
                Engine.LogVerbose($"{nameof(PackageActionFlow)}:{nameof(TryAdd)} action {action:G} already assign to {package.Id}");
                return false;
            }

            assignActions.AssignedActions.Add(action, assignedAction.Value);
            return true;
        }

        internal sealed class ActionFlowData
        {
            /// <summary>
            /// Sorted by enum value, so enumeration is in ascending kind order. PackageActionFlow
            /// applies in that order and rolls back in reverse.
            /// </summary>
            public SortedDictionary<AssignedActionKind, BasePackageAction> AssignedActions { get; } = new SortedDictionary<AssignedActionKind, BasePackageAction>();

            public ActionFlowData(Package package)
            {
                Package = package;
            }

            public Package Package { get; }
        }
    }
}
