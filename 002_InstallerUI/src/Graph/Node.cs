/*
 * Feature-tree node behaviour plus a builder of silent-install arguments from the tree's check
 * states. When a Node's IsChecked changes, it refreshes its state image on the UI thread, based on
 * the scenario in its FeatureData. Unchecking a child also clears package dependencies.
 * SilentComponentsFlags snapshots every package and feature check state at construction, and
 * GenerateDiff turns later differences from that snapshot into -q, -pc= and -f= arguments.
 */
namespace InstallerUI.Graph
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;
    using ConfigActions;
    using Extensions;
    using InstallerAPI.Common;
    using InstallerAPI.Extensions;
    using InstallerAPI.MefImpl;
    using InstallerResources.Img;
    using NodeData;
    using Validation;
    using Validation.ValidationDataContracts;
    using Various;
    using ViewModel.Tree;
    using InstallerTools;

    public sealed partial class Node : BaseMarkGraphNodeViewModel<Node>, IGraphNode<Node>, IContravariantGraphNode<Node>, ICovariantGraphNode<Node>
    {
        private IUIInteractionService _interactionService;

        /// <summary>
        /// Converts the level to a default checked value with GetDefaultChecked and passes it to
        /// the constructor that takes that value.
        /// </summary>
        internal Node(int level)
            : this(level.GetDefaultChecked())
        {
        }

        internal Node(string level)
            : this(level.GetDefaultChecked())
        {
        }

        public FeatureDataContext FeatureData { get; }

        /// <summary>
        /// Runs the base check first. Only an explicit false, not null, also clears this node's
        /// dependencies. The result reports a change if either step changed something.
        /// </summary>
        protected override bool ValidateChildNodeChangingValue<TNode>(bool? newValue, TNode parentNode)
        {
            var isValueChanged = base.ValidateChildNodeChangingValue(newValue, parentNode);
            if (newValue == false)
            {
                isValueChanged |= PackagesDependencies.ClearDependencies(this, parentNode);
            }

            return isValueChanged;
        }

        protected override void OnPropertyChanged<T>(T oldValue, T newValue, string propertyName = null, bool handled = false)
        {
            base.OnPropertyChanged(oldValue, newValue, propertyName, handled);
            if (StringComparer.Ordinal.Equals(propertyName, nameof(IsChecked)))
            {
                // Work goes to a deferred executor created with a 110 ms delay and a key such as
                // "UpdateStateImage:5" built from the node Id, and then runs synchronously on the
                // UI thread. The null-conditional calls skip it when no UI service resolves or
                // FeatureData or StateModel is null.
                ActionExecutorFactory.GetDeferredExecutor(TimeSpan.FromMilliseconds(110))
                    .Engage(
                        () => UIService?.RunOnUIThreadSynchronously(
                            () => UpdateStateImage(FeatureData?.StateModel?.Scenario),
                            nameof(OnPropertyChanged)),
                        $"{nameof(UpdateStateImage)}:{Id}");
            }
        }

        private IUIInteractionService UIService
        {
            // The service is resolved from Mef on first read and kept in the field afterwards.
            get { return _interactionService ?? (_interactionService = Mef.GetService<IUIInteractionService>()); }
        }

        /// <summary>
        /// Install sets the dot image but hides it. Modify shows a star when unchecked and a dot
        /// otherwise. A null scenario or any other value only hides the image.
        /// </summary>
        private void UpdateStateImage(InstallerAPI.Enumeration.InitialPath? scenario)
        {
            if (scenario != null)
            {
                switch (scenario.Value)
                {
                    case InstallerAPI.Enumeration.InitialPath.Install:
                        ImagePath = ImageMap.Absolute[ImageAliases.Dot];
                        ImageIsVisible = false;
                        return;
                    case InstallerAPI.Enumeration.InitialPath.Modify:
                        ImagePath = IsChecked == false ? ImageMap.Absolute[ImageAliases.Star]
                            : ImageMap.Absolute[ImageAliases.Dot];
                        // Visible only for non-group nodes whose checked state differs from their
                        // installed state, e.g. installed but unchecked, or not installed but
                        // checked.
                        ImageIsVisible = !FeatureData.PackageGroup &&
                            ((FeatureData.StateModel.AlreadyInstalled &&
                                !this.HasCheckedState()) || (!FeatureData.StateModel.AlreadyInstalled &&
                                    this.HasCheckedState()));
                        return;
                }
            }

            ImageIsVisible = false;
        }

        /// <summary>
        /// Gives text like "Name [pkg.feat] [7]".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}.{2}] [{3}]", Text, FeatureData.PackageId, FeatureData.FeatureId, Id);
        }

        private void OnMarkPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            FeatureData.OnMarkPropertyChangedHandler(sender as Node);
        }
    }

    public sealed class SilentComponentsFlags : Interfaces.ISilentComponentsFlags
    {
        private readonly Dictionary<string, bool> _defaultPackagesPlan;

        private readonly Dictionary<string, Dictionary<string, bool>> _defaultFeaturesPlan;

        public SilentComponentsFlags(Interfaces.IMsiGraph graph)
        {
            _defaultPackagesPlan = new Dictionary<string, bool>();
            _defaultFeaturesPlan = new Dictionary<string, Dictionary<string, bool>>();
            graph.Nodes.ForEach(n => n.TunnelRecursiveExecute(node => AnalyzeIsNodePlanned(node, _defaultPackagesPlan, _defaultFeaturesPlan), false));
        }

        /// <summary>
        /// Rebuilds plans from the given nodes with the constructor's walk and diffs them against
        /// the snapshot. Every current package and feature must also be in the snapshot, or an
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public string GenerateDiff(IEnumerable<Node> nodes)
        {
            var packagePlan = new Dictionary<string, bool>();
            var featuresPlan = new Dictionary<string, Dictionary<string, bool>>();
            nodes.ForEach(n => n.TunnelRecursiveExecute(node => AnalyzeIsNodePlanned(node, packagePlan, featuresPlan), false));
            return GenerateFlags(packagePlan, featuresPlan, _defaultPackagesPlan, _defaultFeaturesPlan);
        }

        /// <summary>
        /// Group nodes are skipped. A main feature records its package state and starts a fresh,
        /// empty feature map, dropping any earlier one. So a package's main feature must be visited
        /// before its other features.
        /// </summary>
        private static void AnalyzeIsNodePlanned(Node item, IDictionary<string, bool> packagePlan, IDictionary<string, Dictionary<string, bool>> featuresPlan)
        {
            if (!IsFeatureNode(item)) return;
            var packageId = InstallProcess.PackageActions.PackageExtensions.GetTrimmedId(item.FeatureData.PackageId);
            if (item.FeatureData.MainFeature)
            {
                packagePlan[packageId] = item.HasCheckedState();
                featuresPlan[packageId] = new Dictionary<string, bool>();
            }
            else
            {
                featuresPlan[packageId][item.FeatureData.FeatureId] = item.HasCheckedState();
            }
        }

        private static bool IsFeatureNode(Node item)
        {
            return !item.FeatureData.PackageGroup;
        }

        private static string GenerateFlags(IReadOnlyDictionary<string, bool> currentPackagePlan,
            IReadOnlyDictionary<string, Dictionary<string, bool>> currentFeaturesPlan,
            IReadOnlyDictionary<string, bool> defaultPackagesPlan,
            IReadOnlyDictionary<string, Dictionary<string, bool>> defaultFeaturesPlan)
        {
            // Package id to feature list: empty when the package state itself changed, otherwise
            // the changed features separated by commas, with + marking those now checked.
            var packagesDiff = new Dictionary<string, string>();
            foreach (var package in currentPackagePlan)
            {
                if (currentPackagePlan[package.Key] != defaultPackagesPlan[package.Key])
                {
                    packagesDiff[package.Key] = string.Empty;
                }
                else
                {
                    var featureIdStringBuilder = new StringBuilder();
                    // Packages whose features all match the snapshot get no entry.
                    var differFeatures = currentFeaturesPlan[package.Key]
                        .Where(
                        feature =>
                            currentFeaturesPlan[package.Key][feature.Key] !=
                                defaultFeaturesPlan[package.Key][feature.Key]).ToList();
                    foreach (var differFeature in differFeatures)
                    {
                        if (featureIdStringBuilder.Length > 0)
                        {
                            featureIdStringBuilder.Append(",");
                        }

                        featureIdStringBuilder.Append(currentFeaturesPlan[package.Key][differFeature.Key]
                            ? "+" + differFeature.Key
                            : differFeature.Key);
                    }

                    if (differFeatures.Any())
                    {
                        packagesDiff[package.Key] = featureIdStringBuilder.ToString();
                    }
                }
            }

            // Example: packagesDiff {A: "", B: "+f1,f2"} gives "-pc=A,B," and "-f=;+f1,f2;", in
            // dictionary enumeration order.
            var packagesFlag = new StringBuilder("-pc=");
            var features = new StringBuilder("-f=");

            foreach (var packageDiff in packagesDiff)
            {
                packagesFlag.Append(packageDiff.Key + ",");
                features.Append(packageDiff.Value + ";");
            }

            // Drops the trailing comma, giving "-q -pc=A,B -f=;+f1,f2;" for the example. With no
            // differences, only "-q" is returned.
            packagesFlag = packagesFlag.Remove(packagesFlag.Length - 1, 1);
            return packagesDiff.Count > 0
                ? string.Format("-q {0} {1}", packagesFlag,
                    features)
                : "-q";
        }
    }
}
