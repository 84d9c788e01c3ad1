/*
 * Matches pairs of package id and feature ids against every node of the given trees, which are
 * flattened into one set for the base container. GetEqualityValue finds the node for a pair, and
 * CheckValueMissed reports a pair with no node as missed and logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Extensions;
using InstallerUI.Graph;

namespace InstallerUI.Various
{
    internal sealed class PackageNameMatchNodeContainer : CheckMatchContainer<KeyValuePair<string, IEnumerable<string>>, Node>
    {

        /// <summary>
        /// Every root is flattened, so a node at any depth can match.
        /// </summary>
        public PackageNameMatchNodeContainer(IEnumerable<Node> nodeCollection)
            : base(nodeCollection.SelectMany(rootNode => rootNode.Flatten()), false)
        {
        }

        protected override bool CheckValueMissed(HashSet<Node> source, KeyValuePair<string, IEnumerable<string>> value)
        {
            Node node = GetEqualityValue(source, value);
            if (!EqualityComparer<Node>.Default.Equals(node, default(Node)))
            {
                return false;
            }
            // The engine is fetched only for logging; if the service is absent, the pair is still
            // reported as missed, just without a log line.
            var engine = Mef.GetService<IEngineWrapper>();
            engine?.LogDebug($"Undefined FeatureData in NodeCollection for package {value.Key} [features: {String.Join(", ", value.Value)}]");
            return true;
        }

        /// <summary>
        /// Tries the feature ids in their given order and returns the first node whose package and
        /// feature ids both match, ignoring case. For key PkgA with features F1 and F2, where only
        /// a node pkga/f2 exists, F1 gives null and the f2 node is returned. An empty feature list
        /// gives null.
        /// </summary>
        protected override Node GetEqualityValue(HashSet<Node> source, KeyValuePair<string, IEnumerable<string>> value)
        {
            var packageId = value.Key;
            return value.Value
                .Select(featureId => source.FirstOrDefault(node => StringComparer.InvariantCultureIgnoreCase.Equals(packageId, node.FeatureData.PackageId) && StringComparer.InvariantCultureIgnoreCase.Equals(featureId, node.FeatureData.FeatureId)))
                .FirstOrDefault(sourceValue => !EqualityComparer<Node>.Default.Equals(sourceValue, default(Node)));
        }

    }
}
