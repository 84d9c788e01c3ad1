namespace InstallerUI.src.Graph
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Class maintains generation of silent parameters
    /// </summary>
    public class SilentComponentsFlags
    {
        /// <summary>
        /// Keeps InitialPackagePlan as PackageId to default behaviour dictionary
        /// </summary>
        private readonly Dictionary<string, bool> _defaultPackagesPlan;

        /// <summary>
        /// Keeps InitialFeaturesPlan as PackageId to Dictionary of FeatureId to default behaviour
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, bool>> _defaultFeaturesPlan;

        /// <summary>
        /// Initializes a new instance of the <see cref="SilentComponentsFlags"/> class.
        /// </summary>
        /// <param name="graph">installation graph to loadd default configuration from</param>
        public SilentComponentsFlags(MsiGraph graph)
        {
            this._defaultPackagesPlan = new Dictionary<string, bool>();
            this._defaultFeaturesPlan = new Dictionary<string, Dictionary<string, bool>>();

            // loadinig default configuration
            this.AnalyzeGraph(graph.Nodes, this._defaultPackagesPlan, this._defaultFeaturesPlan);
        }

        /// <summary>
        /// Iterates the graph and fill the plan with current state
        /// </summary>
        /// <param name="nodes">graph with installation information</param>
        /// <param name="packagePlan">collection to fill package to state mapping</param>
        /// <param name="featuresPlan">collection of maps feature ids to states related to a package</param>
        private void AnalyzeGraph(
            ObservableCollection<Node> nodes,
            Dictionary<string, bool> packagePlan,
            Dictionary<string, Dictionary<string, bool>> featuresPlan)
        {
            foreach (var node in nodes)
            {
                // Removing "_x32" and "_x64" lets both architecture variants of a package share
                // one key, e.g. "Core_x64" and "Core_x32" both become "Core".
                var actualPackageId = node.PackageId.Replace("_x32", string.Empty).Replace("_x64", string.Empty);
                // A main-feature node sets the package state and starts an empty feature map, and
                // an unset IsChecked counts as false. A later node with the same stripped id
                // overwrites both.
                if (node.MainFeature && !node.PackageGroup)
                {
                    packagePlan[actualPackageId] = (bool)(node.IsChecked ?? false);
                    featuresPlan[actualPackageId] = new Dictionary<string, bool>();
                }

                // A main-feature node of the same package must be visited first, or this indexer
                // throws KeyNotFoundException.
                if (!node.MainFeature && !node.PackageGroup)
                {
                    featuresPlan[actualPackageId][node.FeatureId] = (bool)(node.IsChecked ?? false);
                }

                // Group nodes record nothing themselves, but their children are still walked.
                if (node.Children.Count != 0)
                {
                    this.AnalyzeGraph(node.Children, packagePlan, featuresPlan);
                }
            }
        }

        /// <summary>
        /// Generates diff of changed packages and features
        /// </summary>
        /// <param name="nodes">graph with installation information</param>
        /// <returns>changes string</returns>
        public string GenerateDiff(ObservableCollection<Node> nodes)
        {
            Dictionary<string, bool> currentPackagePlan = new Dictionary<string, bool>();
            Dictionary<string, Dictionary<string, bool>> currentFeaturesPlan = new Dictionary<string, Dictionary<string, bool>>();

            // Analazing current state
            this.AnalyzeGraph(nodes, currentPackagePlan, currentFeaturesPlan);

            Dictionary<string, string> packagesDiff = new Dictionary<string, string>();

            // Every package in the current graph must also be in the default plan, or the lookups
            // below throw KeyNotFoundException.
            foreach (var package in currentPackagePlan)
            {
                // Main feature changed state - add package to changed.

                if (currentPackagePlan[package.Key] != this._defaultPackagesPlan[package.Key])
                {
                    // An empty feature list means the package switch alone carries the change.
                    packagesDiff[package.Key] = string.Empty;
                }
                else
                {
                    // Comparing features in package
                    foreach (var feature in currentFeaturesPlan[package.Key])
                    {
                        if (currentFeaturesPlan[package.Key][feature.Key] != this._defaultFeaturesPlan[package.Key][feature.Key])
                        {
                            // The first changed feature starts the entry and later ones add a
                            // comma. Enabled features get a "+" prefix and disabled ones stay
                            // bare, e.g. "+A,B".
                            packagesDiff[package.Key] = packagesDiff.ContainsKey(package.Key) ? $"{packagesDiff[package.Key]}," : string.Empty;
                            packagesDiff[package.Key] +=
                                currentFeaturesPlan[package.Key][feature.Key]
                                    ? $"+{feature.Key}"
                                    : $"{feature.Key}";
                        }
                    }
                }
            }

            // Generate Changes String
            StringBuilder packagesId = new StringBuilder("-pc=");
            StringBuilder features = new StringBuilder("-f=");

            // Both switches are built in one loop, so the n-th package lines up with the n-th
            // feature list. E.g. toggled P1 and P2 with feature A enabled give "-q -pc=P1,P2
            // -f=;+A;", and the final ";" stays.
            foreach (var packageDiff in packagesDiff)
            {
                packagesId.Append($"{packageDiff.Key},");
                features.Append($"{packageDiff.Value};");
            }

            // cutting unnecessary last character - ","
            packagesId = packagesId.Remove(packagesId.Length - 1, 1);

            // If no any changes no need to use -pc=
            return packagesDiff.Count > 0 ? $"-q {packagesId} {features}" : "-q";
        }
    }
}
