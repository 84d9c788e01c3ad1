/*
 * A graph of installable nodes built from bootstrapper packages, with queries over node sets and a
 * validation entry point. Nodes, NodesAlwaysInstall and NodeCollection expose the nodes in three
 * forms, and the indexer finds one by two string ids. Queries take IEnumerable<Node>, so callers
 * can test any subset rather than only the whole graph.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.Graph.Validation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using InstallerAPI.Enumeration;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.Graph.Interfaces
{
    public interface IMsiGraph
    {
        ObservableCollection<Node> Nodes { get; }

        ObservableCollection<Node> NodesAlwaysInstall { get; }

        IEnumerable<Node> NodeCollection { get; }

        /// <summary>
        /// Takes a package id and a feature id; what a missing pair yields depends on the
        /// implementation.
        /// </summary>
        Node this[string packageId, string featureId] { get; }

        void InitializeFromXml(ICollection<Package> externalPackages, IEnumerable<Package> packages);

        void CheckDisallowAbsent(IEnumerable<Node> items);

        bool IsCheckedTree(IEnumerable<Node> items);

        bool IsNotEqualInitialState(IEnumerable<Node> items);

        bool HasNewProductsToInstall(IEnumerable<Node> items);

        void CheckComponentsStateAndPrepareGraph(
            InitialPath initialPath,
            Dictionary<string, Dictionary<string, FeatureState>> currentFeatures,
            List<Package> allPreInstalledPackages
            );

        void CheckUsedComponents(
            Dictionary<string, Dictionary<string, bool>> usedComponents,
            Dictionary<string, bool> alwaysInstallInPackage,
            Dictionary<string, bool> usedPackages
            );

        /// <summary>
        /// callBack is a params array, so a call may pass none; each callback takes an
        /// IValidationResult.
        /// </summary>
        void Validate(IValidationDataContainer data, params System.Action<IValidationResult>[] callBack);

        /// <summary>
        /// Lets the caller choose which validators run instead of the default set.
        /// </summary>
        void Validate(IEnumerable<IValidator> validators, IValidationDataContainer data, params System.Action<IValidationResult>[] callBack);
    }
}
