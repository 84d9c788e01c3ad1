using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Extensions;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.NodeData;
using InstallerUI.Graph.Validation;
using InstallerUI.InstallPrepare.BootstrapperModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.Graph
{
    /// <summary>
    /// The component graph the user chooses from: the selectable trees (Nodes) and the trees of
    /// always-installed features (NodesAlwaysInstall), built from the bundle packages. Package
    /// groups, and the node over a package's several root features, are wrappers, not features of
    /// the package.
    /// </summary>
    [Export(typeof(IMsiGraph))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class ComponentsGraph : IMsiGraph
    {
        private readonly IEngineWrapper _engine;
        private readonly Dictionary<string, HashSet<string>> _features = new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);

        [ImportingConstructor]
        public ComponentsGraph([Import(typeof(IEngineWrapper))] IEngineWrapper engine)
        {
            _engine = engine;
        }

        public ObservableCollection<Node> Nodes { get; } = new ObservableCollection<Node>();

        public ObservableCollection<Node> NodesAlwaysInstall { get; } = new ObservableCollection<Node>();

        /// <summary>
        /// The roots of both trees.
        /// </summary>
        public IEnumerable<Node> NodeCollection => Nodes.Concat(NodesAlwaysInstall);

        public Node this[string packageId, string featureId] =>
            NodeCollection.FindNode(n => n.IsPackageNameMatch(packageId) && n.IsFeatureNameMatch(featureId));

        public void InitializeFromXml(ICollection<Package> externalPackages, IEnumerable<Package> packages)
        {
            _engine.LogVerbose($"Operating system x64: {Various.SystemInfo.Is64BitOperatingSystem}");
            NodeFactory.GetFeaturesMsiGraph(Nodes, NodesAlwaysInstall, packages, externalPackages, _engine);
            _features.Clear();
            foreach (var package in (packages ?? Enumerable.Empty<Package>()).Concat(externalPackages ?? Enumerable.Empty<Package>()))
            {
                if (!_features.ContainsKey(package.Id))
                {
                    _features[package.Id] = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                }
                package.PackageFeatures?.ForEach(feature => _features[package.Id].Add(feature.Feature));
            }
        }

        /// <summary>
        /// Below a checked package node, features that may not be absent are checked and locked;
        /// their size is hidden when their parent is an already-installed (external) one.
        /// </summary>
        public void CheckDisallowAbsent(IEnumerable<Node> items)
        {
            foreach (var item in items)
            {
                if (!item.FeatureData.MainFeature && item.HasParent)
                {
                    if (item.FeatureData.IsDisallowAbsent)
                    {
                        item.IsChecked = true;
                        item.IsEnabled = false;

                        // Only the first parent decides whether the size is hidden.
                        if (item.Parent.First().FeatureData.IsExternal)
                        {
                            item.FeatureData.SizeModel.SizeIsVisible = false;
                        }
                    }

                    CheckDisallowAbsent(item.Children);
                }
                else if (item.HasChildren && item.HasCheckedState())
                {
                    CheckDisallowAbsent(item.Children);
                }
            }
        }

        /// <summary>
        /// Checked or partly checked features count; already-installed (external) ones do not.
        /// </summary>
        public bool IsCheckedTree(IEnumerable<Node> items)
        {
            return FeatureNodes(items).Any(node => node.HasCheckedState() && !node.FeatureData.IsExternal);
        }

        /// <summary>
        /// Whether a mark differs from the one the nodes had when the graph was prepared; a null
        /// mark differs from false.
        /// </summary>
        public bool IsNotEqualInitialState(IEnumerable<Node> items)
        {
            return items.SelectMany(n => n.Flatten()).Any(node => node.IsChanged(nameof(Node.IsChecked)));
        }

        /// <summary>
        /// Whether a package none of whose features is installed gets a feature.
        /// </summary>
        public bool HasNewProductsToInstall(IEnumerable<Node> items)
        {
            return FeatureNodes(items).GroupBy(node => node.FeatureData.PackageId)
                .Any(package => package.Any(node => node.HasCheckedState()) && !package.Any(node => node.FeatureData.StateModel.AlreadyInstalled));
        }

        /// <summary>
        /// Gives every node the scenario and whether its feature is installed (state Local); on
        /// Modify the marks become the installed states. Packages installed before lock their
        /// nodes with the upgrade text, features that may not be absent are locked, and the marks
        /// so prepared become the initial state.
        /// </summary>
        public void CheckComponentsStateAndPrepareGraph(InitialPath initialPath, Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, List<Package> allPreInstalledPackages)
        {
            _engine.LogVerbose($"[{nameof(CheckComponentsStateAndPrepareGraph)}]: {initialPath}.");
            NodeCollection.ForEach(root => root.TunnelRecursiveExecute(node =>
            {
                node.FeatureData.StateModel.Scenario = initialPath;
                node.FeatureData.StateModel.AlreadyInstalled = currentFeatures != null
                    && currentFeatures.TryGetValue(node.FeatureData.PackageId, out var features)
                    && features.TryGetValue(node.FeatureData.FeatureId, out var state)
                    && state == FeatureState.Local;
                if (initialPath == InitialPath.Modify)
                {
                    node.SetNewMarkValue(node.FeatureData.StateModel.AlreadyInstalled);
                }
            }));
            allPreInstalledPackages?.ForEach(package => Nodes.ForEach(root => root.TunnelRecursiveExecute(node => FeatureDataContext.SetWillUpgradeState(node, package))));
            CheckDisallowAbsent(Nodes);
            NodeFactory.InitializeNodes(NodeCollection);
        }

        /// <summary>
        /// Writes each feature's mark (checked or partly checked) into usedComponents, and whether
        /// anything of a package is installed into alwaysInstallInPackage and usedPackages. The
        /// always-installed features go with their package.
        /// </summary>
        public void CheckUsedComponents(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> alwaysInstallInPackage, Dictionary<string, bool> usedPackages)
        {
            foreach (var package in FeatureNodes(Nodes).GroupBy(node => node.FeatureData.PackageId))
            {
                if (!usedComponents.ContainsKey(package.Key))
                {
                    usedComponents[package.Key] = new Dictionary<string, bool>();
                }
                package.ForEach(node => usedComponents[package.Key][node.FeatureData.FeatureId] = node.HasCheckedState());
                var somethingInstall = usedComponents[package.Key].Values.Contains(true);
                alwaysInstallInPackage[package.Key] = somethingInstall;
                usedPackages[package.Key] = somethingInstall;
            }
            foreach (var node in FeatureNodes(NodesAlwaysInstall))
            {
                if (!usedComponents.ContainsKey(node.FeatureData.PackageId))
                {
                    usedComponents[node.FeatureData.PackageId] = new Dictionary<string, bool>();
                }
                usedComponents[node.FeatureData.PackageId][node.FeatureData.FeatureId] = alwaysInstallInPackage.ContainsAndEqual(node.FeatureData.PackageId, true);
            }
            _engine.LogVerbose($"[{nameof(CheckUsedComponents)}]: {Newtonsoft.Json.JsonConvert.SerializeObject(usedComponents)}");
        }

        /// <summary>
        /// Runs the exported validators in the order of their OrderPriority.
        /// </summary>
        public void Validate(IValidationDataContainer data, params Action<IValidationResult>[] callBack)
        {
            if (!Mef.TryImportValues<IValidator, IValidatorMetaInfo>(out var validators, _engine))
            {
                return;
            }
            Validate(validators.OrderBy(v => v.Metadata.OrderPriority).Select(v => v.Value).ToList(), data, callBack);
        }

        /// <summary>
        /// Runs each validator in turn and hands each result to every callback.
        /// </summary>
        public void Validate(IEnumerable<IValidator> validators, IValidationDataContainer data, params Action<IValidationResult>[] callBack)
        {
            foreach (var validator in validators)
            {
                var result = validator.Validate(data);
                _engine.LogVerbose($"[{nameof(Validate)}]: {validator.GetType().Name}: {result?.Status}.");
                callBack?.ForEach(action => action?.Invoke(result));
            }
        }

        /// <summary>
        /// The nodes of the trees that are features of their package.
        /// </summary>
        private IEnumerable<Node> FeatureNodes(IEnumerable<Node> items)
        {
            return items.SelectMany(n => n.Flatten())
                .Where(node => !node.FeatureData.PackageGroup && node.FeatureData.PackageId != null
                    && _features.TryGetValue(node.FeatureData.PackageId, out var features) && features.Contains(node.FeatureData.FeatureId));
        }
    }
}
