/*
 * Helpers for dictionaries and strings. ContainsAndEqual checks a key's presence and value in one
 * call, and FirstCharToUpper capitalises the first character. OrderFeatures reorders each
 * package's inner feature dictionary to follow the feature order found in the MSI graph. The graph
 * overload only unwraps msiGraph.Nodes, passing null for a null graph, and hands them to the
 * collection overload.
 */
using InstallerUI.Graph;
using InstallerUI.InstallProcess.PackageActions;
using InstallerAPI.Extensions;
using gr = InstallerUI.Graph.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerUI.Extensions
{
    public static class DictionaryExtensions
    {
        public static bool ContainsAndEqual<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue expectedValue)
        {
            // TryGetValue short-circuits the check, so Equals runs only when the key is present.
            return source.TryGetValue(key, out var value) && (value.Equals(expectedValue));
        }

        public static Dictionary<string, Dictionary<string, TValue>> OrderFeatures<TValue>(this Dictionary<string, Dictionary<string, TValue>> featureList, gr.IMsiGraph msiGraph)
        {
            return OrderFeatures(featureList, msiGraph?.Nodes);
        }

        public static Dictionary<string, Dictionary<string, TValue>> OrderFeatures<TValue>(this Dictionary<string, Dictionary<string, TValue>> featureList, ICollection<Node> nodes)
        {
            if (featureList == null)
            {
                return new Dictionary<string, Dictionary<string, TValue>>();
            }

            // The loop enumerates a shallow copy so that entries of featureList can be reassigned
            // inside it. The method returns featureList itself, changed in place; a null
            // featureList has already been answered with a new empty dictionary.
            var copy = new Dictionary<string, Dictionary<string, TValue>>(featureList);
            foreach (var package in copy)
            {
                var node = nodes?.FindNode(n => n.FeatureData.PackageId.Contains(package.Key.GetTrimmedId()));
                // When no node matches, or nodes is null, the package keeps its inner dictionary
                // unchanged.
                if (node == null)
                {
                    featureList[package.Key] = package.Value;
                    continue;
                }
                // All feature ids under the matched node, trimmed and deduplicated, give the
                // target order for this package's features.
                var values = node.Flatten().Select(n => n.FeatureData.FeatureId.GetTrimmedId()).Distinct().ToList();
                var orderedEnumerable = package.Value.OrderLike(values, feature => feature.Key.GetTrimmedId());
                featureList[package.Key] = orderedEnumerable.ToDictionary();
            }
            return featureList;
        }

        public static string FirstCharToUpper(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            return input.First().ToString().ToUpperInvariant() + input.Substring(1);
        }
    }
}
