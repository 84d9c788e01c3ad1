using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InstallerAPI.Extensions;
using InstallerUI.Graph;
using InstallerUI.ViewModel.Tree;

namespace InstallerUI.Extensions
{
    /// <summary>
    /// Walks and queries over the feature tree. A walk goes from a node down through its
    /// children, each node before its children.
    /// </summary>
    internal static class NodeExtensions
    {
        /// <summary>
        /// Runs the action on the node (unless skipRoot) and on every node below it.
        /// </summary>
        public static void TunnelRecursiveExecute(this Node node, Action<Node> action, bool skipRoot = false)
        {
            if (!skipRoot)
            {
                action(node);
            }
            foreach (var child in node.Children.ToList())
            {
                child.TunnelRecursiveExecute(action);
            }
        }

        /// <summary>
        /// The node and every node below it.
        /// </summary>
        public static IEnumerable<Node> Flatten(this Node node)
        {
            return new[] { node }.Concat(node.Children.SelectMany(child => child.Flatten()));
        }

        /// <summary>
        /// The node and every node below it, through the untyped links.
        /// </summary>
        public static IEnumerable Flatten(this IGraphNode node)
        {
            return new[] { node }.Concat(node.OutputLinks.SelectMany(child => child.Flatten().Cast<IGraphNode>()));
        }

        /// <summary>
        /// The first node, in these trees, that matches; null when none does.
        /// </summary>
        public static Node FindNode(this IEnumerable<Node> nodes, Func<Node, bool> predicate)
        {
            return nodes.SelectMany(node => node.Flatten()).FirstOrDefault(predicate);
        }

        public static Node FindNode(this Node node, Func<Node, bool> predicate)
        {
            return node.Flatten().FirstOrDefault(predicate);
        }

        /// <summary>
        /// The nearest of the node and the nodes above it that matches; null when none does.
        /// </summary>
        public static Node FindParentNode(this Node node, Func<Node, bool> predicate)
        {
            if (predicate(node))
            {
                return node;
            }
            return node.Parent.Select(parent => parent.FindParentNode(predicate)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Checked or partly checked; false for no node.
        /// </summary>
        public static bool HasCheckedState(this Node node)
        {
            return node != null && node.IsChecked != false;
        }

        public static bool IsPackageNameMatch(this Node node, string packageId)
        {
            return StringComparer.InvariantCultureIgnoreCase.Equals(node.FeatureData.PackageId, packageId);
        }

        public static bool IsFeatureNameMatch(this Node node, string featureId)
        {
            return StringComparer.InvariantCultureIgnoreCase.Equals(node.FeatureData.FeatureId, featureId);
        }

        /// <summary>
        /// Sets the node's own mark and updates the nodes above it; its children keep theirs.
        /// </summary>
        public static void SetNewMarkValue(this Node node, bool? value)
        {
            node.SetMark(value, false);
        }

        /// <summary>
        /// The trees as text, a node a line, indented by its depth from level.
        /// </summary>
        public static string ToText(this ICollection<Node> nodes, int level)
        {
            var text = new StringBuilder();
            nodes.ForEach(node => AppendText(text, node, level));
            return text.ToString();
        }

        /// <summary>
        /// A feature's Level as its default mark: level 1 is installed by default (the installer's
        /// install level), 0 and higher levels are not; null when the level is no number.
        /// </summary>
        public static bool? GetDefaultChecked(this int level)
        {
            return level == 1;
        }

        public static bool? GetDefaultChecked(this string level)
        {
            return int.TryParse(level, out var value) ? value.GetDefaultChecked() : null;
        }

        private static void AppendText(StringBuilder text, Node node, int level)
        {
            text.Append(' ', level * 2).AppendLine(node.ToString());
            node.Children.ForEach(child => AppendText(text, child, level + 1));
        }
    }
}
