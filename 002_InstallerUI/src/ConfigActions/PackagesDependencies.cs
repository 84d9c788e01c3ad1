/*
 * Keeps feature dependencies between bundle packages consistent, both in the interactive feature
 * tree and in a plain feature-state map for silent runs. The constructor builds one
 * PackageDependencies entry per package that has dependency data. Validate pulls the graph, the
 * already installed features, the changed node and the chosen path out of the validation
 * container, then calls Check. Check first repeats the double-dependency pass until nothing
 * changes, then does the same for single dependencies. Single dependencies record the requiring
 * feature in the target node's RequiredList, and double dependencies copy a check state across.
 * Visual state is applied later on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.NodeData;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.Various;
using InstallerUI.ViewModel.Tree;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions {
    /// <summary>
    /// One shared instance serves all three exported contracts. CheckNodeForDependenceTypeSingle
    /// reads installed features and the chosen path back through the IDependenciesValidationData
    /// service.
    /// </summary>
    [Export(typeof(IDependencies))]
    [Export(typeof(IValidator))]
    [Export(typeof(IDependenciesValidationData))]
    [ExportMetadata("OrderPriority", (byte)ValidationOrderPriority.FeaturesDependencies)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class PackagesDependencies : IDependencies, IValidator, IDependenciesValidationData, IValidationData {
        /// <summary>
        /// Create all packages dependencies
        /// </summary>
        [ImportingConstructor]
        public PackagesDependencies([Import(typeof(IEngineWrapper))] IEngineWrapper engine, [Import(typeof(IUsefulData))] IUsefulData usefulData) {
            _engine = engine;
            _usefulData = usefulData;
            Data = new Dictionary<string, PackageDependencies>();
            // The keys are copied with ToList before iteration. A package whose
            // PackageDependencies has null Data is left out, so Data only holds packages with
            // dependency definitions, and IsDependentMainFeatureNode relies on that.
            foreach (var packageId in _usefulData.PackageFeaturesList.Keys.ToList()) {
                var item = new PackageDependencies(engine, packageId);
                if (item.Data == null) {
                    continue;
                }
                Data[packageId] = item;
            }
        }

        public Dictionary<string, PackageDependencies> Data { get; }

        /// <summary>
        /// Check dependencies
        /// </summary>
        /// <returns>Return validation result</returns>
        public bool CheckValid() {
            // Every package must pass CheckDependency. An empty Data counts as valid, because All
            // returns true on an empty sequence.
            var ret = Data?.All(obj => obj.Value.CheckDependency(_engine, obj.Key, _usefulData)) == true;

            if (ret) {
                return true;
            }
            _engine.LogVerbose("Failed to check dependencies");
            return false;
        }

        /// <summary>
        /// Silent counterpart of Check that works on feature ids of the form "package_feature"
        /// instead of tree nodes. It handles single dependencies only and only turns features on,
        /// never off.
        /// </summary>
        public void CheckSilent(Dictionary<string, FeatureInformation> featureStates) {
            foreach (var pair in Data) {
                string packageId = pair.Key;
                foreach (DependenciesData dep in pair.Value.Data) {
                    if (!dep.IsSingleDependencyType()) {
                        continue;
                    }
                    string featureId = $"{packageId}_{dep.F}";
                    if (!featureStates.ContainsKey(featureId)) {
                        continue;
                    }

                    bool? willBeInstalled = featureStates[featureId].FeatureWillBeInstalled;
                    if (willBeInstalled != true) {
                        continue;
                    }

                    // This builds the cross product of Dp packages with every feature in every Df
                    // list. For example, Dp ["B","C"] with Df [["x"],["y"]] gives B_x, B_y, C_x
                    // and C_y.
                    var allFeaturesThatMustBeInstalled = dep.Dp.SelectMany(dp => {
                        return dep.Df.SelectMany(featureDependencies => {
                            return featureDependencies.Select(df => dp + "_" + df);
                        });
                    });
                    foreach (var featureToInstall in allFeaturesThatMustBeInstalled) {
                        // A derived package_feature key missing from featureStates is skipped.
                        if (!featureStates.ContainsKey(featureToInstall)) {
                            continue;
                        }
                        _engine.LogVerbose($"{featureToInstall} will be installed because of single dependency: {featureId}");
                        featureStates[featureToInstall].FeatureWillBeInstalled = true;
                    }
                }
            }
        }

        /// <summary>
        /// The double pass runs first because it can change check states that the single pass then
        /// reads. Each loop ends once a full sweep reports no change. With a null node the double
        /// pass changes nothing, so its loop ends after one sweep.
        /// </summary>
        public void Check(ObservableCollection<Node> items, Node node = null) {
            bool hasChanges;
            do {
                hasChanges = CheckDependenciesByType(DependenciesData.DoubleDependency, items, node);
            }
            while (hasChanges);
            do {
                hasChanges = CheckDependenciesByType(DependenciesData.SingleDependency, items);
            }
            while (hasChanges);
        }

        /// <summary>
        /// hasChanges is captured by the lambda and ORed across every main feature node found by
        /// walking each top-level item recursively. The sweep reports a change if any dependency
        /// was applied.
        /// </summary>
        private bool CheckDependenciesByType(string type, ICollection<Node> items, Node pressedNode = null) {
            bool hasChanges = false;
            items.ForEach(n => {
                n.TunnelRecursiveExecute(node => {
                    if (!IsDependentMainFeatureNode(node)) {
                        return;
                    }
                    string packageId = node.FeatureData.PackageId;
                    switch (type) {
                        case DependenciesData.SingleDependency:
                            // The Data[packageId] lookup cannot throw, because
                            // IsDependentMainFeatureNode has already checked ContainsKey.
                            hasChanges |= SetDependenciesValuesSingle(items, packageId, Data[packageId].Data);
                            break;
                        case DependenciesData.DoubleDependency:
                            hasChanges |= SetDependenciesValuesDouble(items, packageId, Data[packageId].Data, pressedNode);
                            break;
                        default:
                            _engine.LogSeverity($"[CheckDependenciesByType]: unsupported type {type}.");
                            break;
                    }
                });
            });
            return hasChanges;
        }

        private bool IsDependentMainFeatureNode(Node node) {
            return node.FeatureData.MainFeature && !node.FeatureData.PackageGroup && Data.ContainsKey(node.FeatureData.PackageId);
        }

        private static bool IsPackageNodeMatch(Node node, string packageId) {
            // A node matches on its package name or on ReorderedPackageId, compared
            // case-insensitively. A null node never matches.
            return node != null && (node.IsPackageNameMatch(packageId) || StringComparer.InvariantCultureIgnoreCase.Equals(packageId, node.FeatureData.ReorderedPackageId));
        }

        /// <summary>
        /// Double dependencies are only evaluated for the package of the node that was just
        /// changed. For its own feature, the pressed node's check state is used directly. For the
        /// other features, the state of that feature's node in the tree is looked up.
        /// </summary>
        private bool SetDependenciesValuesDouble(ICollection<Node> items, string packageId, IEnumerable<DependenciesData> dependencies, Node pressedNode) {
            if (!IsPackageNodeMatch(pressedNode, packageId)) {
                return false;
            }
            bool hasChanges = false;
            IEnumerable<DependenciesData> doubleDependencies = from dep in dependencies
                                                               where dep.IsDoubleDependencyType()
                                                               select dep;
            foreach (DependenciesData dep in doubleDependencies) {
                if (pressedNode.IsFeatureNameMatch(dep.F)) {
                    hasChanges |= SetDependenciesValue(items, dep, pressedNode.HasCheckedState(), packageId);
                }
                else {
                    hasChanges |= SetDependenciesValue(items, dep, IsCheckedDependenciesKey(items, dep.F, packageId), packageId);
                }
            }
            return hasChanges;
        }

        private bool SetDependenciesValuesSingle(ICollection<Node> items, string packageId, IEnumerable<DependenciesData> dependencies) {
            var singleDependencies = from dep in dependencies
                                     where dep.IsSingleDependencyType()
                                     select dep;
            // The non-short-circuit | makes every single dependency apply even after an earlier
            // one has reported a change.
            return singleDependencies.Aggregate(
                false,
                (hasChanges, dep) => hasChanges | SetDependenciesValue(items, dep, IsCheckedDependenciesKey(items, dep.F, packageId), packageId)
            );
        }

        private static bool IsCheckedDependenciesKey(IEnumerable<Node> items, string featureId, string packageId) {
            return items.FindNode(n => IsPackageNodeMatch(n, packageId) && n.IsFeatureNameMatch(featureId)).HasCheckedState();
        }

        /// <summary>
        /// For each target package in dep.Dp, the package's node is found and its subtree is
        /// searched for features listed in each dep.Df group. Targets that are missing or are
        /// package-group nodes are skipped. The source feature's identity pair is what goes into a
        /// target's RequiredList.
        /// </summary>
        private bool SetDependenciesValue(ICollection<Node> items, DependenciesData dep, bool value, string packageId) {
            bool hasChanges = false;
            foreach (string package in dep.Dp) {
                var node = items.FindNode(n => n.IsPackageNameMatch(package));
                if (node?.FeatureData.PackageGroup ?? true) {
                    continue;
                }
                var dependencyIdentity = FeatureDataContext.IdentificationDataGetter(packageId, dep.F);
                foreach (var featureDependencies in dep.Df) {
                    node.TunnelRecursiveExecute(n => {
                        hasChanges |= CheckNodeForDependence(n, featureDependencies, value, dep.Type, dependencyIdentity);
                    });
                }
            }
            return hasChanges;
        }

        private bool CheckNodeForDependence(Node node, ICollection<string> featureDependencies, bool value, string type, KeyValuePair<string, string> parentDep) {
            switch (type) {
                case DependenciesData.SingleDependency:
                    if (featureDependencies.Contains(node.FeatureData.FeatureId)) {
                        return CheckNodeForDependenceTypeSingle(node, value, parentDep);
                    }
                    break;
                case DependenciesData.DoubleDependency:
                    if (featureDependencies.Contains(node.FeatureData.FeatureId)) {
                        return CheckNodeForDependenceTypeDouble(node, value);
                    }
                    break;
                default:
                    _engine.LogSeverity("[CheckNodeForDependence]: unsupported type " + type);
                    break;
            }
            return false;
        }

        /// <summary>
        /// value true adds the source identity to RequiredList without duplicates, and false
        /// removes it. A change is reported only when the node is unchecked while something still
        /// requires it. The node is then marked as checked, which makes the next sweep report no
        /// change and so ends Check's loop. UpdateInterface runs whether or not anything changed.
        /// </summary>
        private static bool CheckNodeForDependenceTypeSingle(Node node, bool value, KeyValuePair<string, string> parentDep) {
            if (value) {
                if (!node.FeatureData.StateModel.RequiredList.Contains(parentDep)) {
                    node.FeatureData.StateModel.RequiredList.Add(parentDep);
                }
            }
            else {
                node.FeatureData.StateModel.RequiredList?.Remove(parentDep);
            }
            bool hasChanges = !node.HasCheckedState() && node.FeatureData.StateModel.RequiredList?.Any() == true;

            if (hasChanges) {
                var parent = node.FindParentNode(n => n.FeatureData.MainFeature || n.IsRoot);
                var validationData = Mef.GetService<IDependenciesValidationData>();
                // All of these must hold: the parent package is in AlreadyInstalledFeatures, the
                // path is Install or Repair, and the parent main or root node is disabled but
                // checked.
                if (validationData?.AlreadyInstalledFeatures?.ContainsKey(parent.FeatureData.PackageId) == true &&
                    (validationData.InstallChosenPath == ChosenPath.Install || validationData.InstallChosenPath == ChosenPath.Repair) &&
                    !parent.IsEnabled && parent.HasCheckedState()) {
                    // ignore single dependency feature node, because all its features was installed before with other package
                    // and all these features has never been loaded into tree structure,
                    // therefore we can't mark it as such by default,
                    // enough that parent node was checked/installed before,
                    // otherwise it breaks essential scenario -> repair-installation
                    hasChanges = false;
                }
                else {
                    node.SetNewMarkValue(true);
                }
            }
            UpdateInterface(node);
            return hasChanges;
        }

        /// <summary>
        /// Clear dependencies if packageGroup removed features children
        /// </summary>
        /// <param name="node">Node with features</param>
        /// <param name="parentNode">Root/groups node</param>
        /// <returns>Return true if dependencies were been cleared</returns>
        internal static bool ClearDependencies(Node node, IGraphNode parentNode) {
            // This only applies to a node that is checked, visible, disabled, allowed to be absent
            // and marked required.
            if (!node.HasCheckedState() || !node.IsVisible || node.IsEnabled || node.FeatureData.IsDisallowAbsent || !node.FeatureData.StateModel.IsRequired) {
                return false;
            }
            var parentRequiredList = parentNode.Flatten().OfType<Node>().Select(FeatureDataContext.IdentificationDataGetter).ToList();
            // The list is cleared only when both lists are non-empty and every identity in
            // RequiredList belongs to a node yielded by parentNode.Flatten(). In other words,
            // everything that required this node lies inside the group being removed.
            if (!(parentRequiredList.Any() && node.FeatureData.StateModel.RequiredList.Any() && node.FeatureData.StateModel.RequiredList.IsTrueForAll(parentRequiredList.Contains))) {
                return false;
            }
            node.FeatureData.StateModel.RequiredList.Clear();
            UpdateInterface(node);
            return true;
        }

        private static void UpdateInterface(Node node) {
            // The update is deferred by 90 ms on a background executor, tagged with the node id,
            // and then marshalled to the UI thread. If no UI service is available, nothing is
            // updated.
            ActionExecutorFactory.GetDeferredExecutor(TimeSpan.FromMilliseconds(90.0)).EngageBackground(delegate {
                UIService?.RunOnUIThread(delegate {
                    // A node that is still required is disabled, and is flagged must-be-installed
                    // while it is unchecked. Otherwise it is enabled unless it is external or
                    // disallow-absent, in which case its current IsEnabled is kept.
                    if (node.FeatureData.StateModel.RequiredList?.Any() == true) {
                        node.IsEnabled = false;
                        node.FeatureData.StateModel.IsRequired = true;
                        node.FeatureData.StateModel.IsMustBeInstalled = !node.HasCheckedState();
                    }
                    else {
                        // do not change IsEnabled state because it was explicitly defined as disabled
                        node.IsEnabled = (!node.FeatureData.IsExternal && !node.FeatureData.IsDisallowAbsent) || node.IsEnabled;
                        node.FeatureData.StateModel.IsRequired = false;
                        node.FeatureData.StateModel.IsMustBeInstalled = false;
                    }
                }, "UpdateInterface");
            }, "PackagesDependenciesUpdateInterface:" + node.Id);
        }

        /// <summary>
        /// The service is resolved lazily and cached in a static field. A null result is not
        /// cached, so the lookup is tried again on the next access.
        /// </summary>
        private static IUIInteractionService UIService => _interactionService ?? (_interactionService = Mef.GetService<IUIInteractionService>());

        private static bool CheckNodeForDependenceTypeDouble(Node node, bool value) {
            //you cannot unmark obsolete feature node
            bool hasChanges = (value || (!node.FeatureData.IsExternal && !node.FeatureData.IsDisallowAbsent)) && node.HasCheckedState() != value;
            if (hasChanges) {
                node.SetNewMarkValue(value);
            }
            return hasChanges;
        }

        public IValidationResult Validate(IValidationDataContainer data) {
            // A non-null result here is the empty result for a missing graph or chosen path, and
            // Validate returns it unchanged. Otherwise Check runs on data.Graph.Nodes, with
            // MarkChangedNode acting as the pressed node for double dependencies.
            var validationResult = ExtractData(data);
            if (validationResult != null) {
                _engine.LogVerbose($"{nameof(IDependenciesValidationData)}: No data - validation is skipped...");
                return validationResult;
            }
            Check(data.Graph.Nodes, this.MarkChangedNode);
            return ValidationResultFactory.CreateSuccess(data);
        }

        /// <summary>
        /// Graph data collection to be checked for dependencies
        /// </summary>
        private ICollection<Node> Graph { get; set; }

        /// <summary>
        /// Target chosen path of the Bundle
        /// </summary>
        public ChosenPath InstallChosenPath { get; private set; }

        /// <summary>
        /// The packages with installed features - needed to preserve downgrading scenario by enabling obsolete feature nodes that are still installed
        /// </summary>
        /// <remarks>PackageId/FeatureId/FeatureState</remarks>
        public Dictionary<string, Dictionary<string, FeatureState>> AlreadyInstalledFeatures { get; private set;}

        /// <summary>
        /// Feature node to be suggested to process of changed missed dependencies
        /// </summary>
        public Node MarkChangedNode { get; private set; }

        /// <summary>
        /// Acquire data needed for validation
        /// </summary>
        /// <param name="data">Validation data container</param>
        /// <returns>Negative validation result</returns>
        private IValidationResult ExtractData(IValidationDataContainer data) {
            // Graph, AlreadyInstalledFeatures and MarkChangedNode are overwritten on every call,
            // even with null. InstallChosenPath is only updated once both the graph and the path
            // are present, so otherwise it keeps its previous value.
            Graph = data?.Graph?.NodeCollection?.ToList();
            AlreadyInstalledFeatures = data?.GetData<Dictionary<string, Dictionary<string, FeatureState>>>(nameof(IDependenciesValidationData), nameof(AlreadyInstalledFeatures));
            MarkChangedNode = data?.GetData<Node>(nameof(IDependenciesValidationData), nameof(MarkChangedNode));
            var installChosenPath = data?.GetData<ChosenPath?>(nameof(IDependenciesValidationData), nameof(InstallChosenPath));
            if (Graph?.Any() != true || installChosenPath == null) {
                return ValidationResultFactory.CreateEmpty(this);
            }
            InstallChosenPath = installChosenPath.Value;
            return null;
        }
        System.Collections.IEnumerable IValidationData.Nodes {
            get {
                // This is null until ExtractData has run at least once.
                return Graph;
            }
        }
        public bool RepeatableValidation => true;

        private readonly IEngineWrapper _engine;
        private readonly IUsefulData _usefulData;
        private static IUIInteractionService _interactionService;
    }
}
