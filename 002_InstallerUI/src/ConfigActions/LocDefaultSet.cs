/*
 * Works out which features start checked, using per-package default-set rules read at
 * construction. The constructor walks the node tree and, for each main feature node, looks for a
 * rule under a name built from the "Lang" value and the package Id, then stores it in Data.
 * SetComponents applies the rules to the interactive tree. SetComponentsSilentInstall writes the
 * same choices into a package-to-feature map of booleans. A rule lists either the features to
 * check ("set") or the ones to leave unchecked ("exclude").
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// One rule: Type chooses how F is read, and F lists feature Ids, plus, for exclude in the
    /// tree, package Ids.
    /// </summary>
    public class LocDefaultSetData
    {
        /// <summary>
        /// A Type value that matches neither constant is logged as an error, and the nodes or map
        /// entries of its package are left unchanged.
        /// </summary>
        public const string SetType = "set";

        public const string ExcludeType = "exclude";

        public string Type { get; set; }

        public List<string> F { get; set; }
    }

    public sealed class LocDefaultSet : ConfigActionsCommon, ILocDefaultSet
    {
        private readonly IEngineWrapper _engine;
        /// <summary>
        /// Keyed by "&lt;Lang&gt;_&lt;PackageId&gt;_DefaultSet", so there is one rule per package,
        /// and a later rule for the same package replaces the earlier one.
        /// </summary>
        public Dictionary<string, LocDefaultSetData> Data { get; } = new Dictionary<string, LocDefaultSetData>();

        /// <summary>
        /// Data is filled here, so it is complete before SetComponents or
        /// SetComponentsSilentInstall runs; the log shows the loaded rules as JSON.
        /// </summary>
        public LocDefaultSet(IEngineWrapper engine, IEnumerable<Node> items) : base(engine)
        {
            _engine = engine;
            _engine.Log(LogLevel.Standard, "Checking default set of components");
            LoadComponentsDefaultSetData(items);
            _engine.Log(LogLevel.Standard, "Loc default set - " + JsonConvert.SerializeObject(Data));
        }

        /// <summary>
        /// With no loaded data, every node gets its DefaultChecked value. Otherwise nodes of
        /// packages without a rule, outside the subtree of a rule, get DefaultChecked via
        /// SetNewMarkValue, and only main feature nodes of packages with a rule apply that rule to
        /// themselves and their subtree.
        /// </summary>
        public void SetComponents(IEnumerable<Node> items, IEnumerable<string> preInstalledPackages, ChosenPath scenario)
        {
            var emptyData = !Data.Any();
            if (!emptyData)
            {
                items.ForEach(n => n.TunnelRecursiveExecute(node =>
                {
                    // The key is built from the node's own package, so nodes of different packages
                    // in one subtree are looked up separately.
                    var packageDefaultSetName = GetPackageDefaultSetMsiName(node.FeatureData.PackageId);
                    if (!Data.ContainsKey(packageDefaultSetName))
                    {
                        // A node under the main feature of a package with a rule keeps the mark
                        // that rule gave it.
                        if (node.FindParentNode(p => IsMainFeatureNode(p) && Data.ContainsKey(GetPackageDefaultSetMsiName(p.FeatureData.PackageId))) == null)
                        {
                            node.SetNewMarkValue(node.DefaultChecked);
                        }
                        return;
                    }
                    else
                    if (!IsMainFeatureNode(node))
                    {
                        return;
                    }

                    _engine.Log(LogLevel.Standard, $"Package default set: {packageDefaultSetName} found.");
                    LocDefaultSetData locDefaultSetData = Data[packageDefaultSetName];
                    // Lowercasing makes the Type match against the lowercase constants
                    // case-insensitive.
                    var locDefaultSetDataType = locDefaultSetData.Type.ToLowerInvariant();
                    switch (locDefaultSetDataType)
                    {
                        case LocDefaultSetData.SetType:
                            // The main node is set through IsChecked, while its descendants get
                            // SetNewMarkValue. Example: F = ["Core", "Docs"] checks main feature
                            // "Core", marks child "Docs" and unmarks child "Tools".
                            node.IsChecked = locDefaultSetData.F.Contains(node.FeatureData.FeatureId);
                            SetType(node.Children, locDefaultSetData);
                            break;
                        case LocDefaultSetData.ExcludeType:
                            // The main node is tested on FeatureId only, while descendants are
                            // also unmarked when F lists their PackageId. Example: F = ["Docs"]
                            // keeps main "Core" and child "Tools" checked and unmarks "Docs".
                            node.IsChecked = !locDefaultSetData.F.Contains(node.FeatureData.FeatureId);
                            ExcludeType(node.Children, locDefaultSetData);
                            break;
                        default:
                            _engine.LogError($"[{nameof(SetComponents)}]: unsupported actionType {locDefaultSetDataType} for {packageDefaultSetName}.");
                            break;
                    }
                }, false));
                // Returning here means the DefaultChecked pass below runs only when no rule was
                // loaded.
                return;
            }

            items.ForEach(n => n.TunnelRecursiveExecute(node =>
            {
                node.IsChecked = node.DefaultChecked;
            }, false));
        }

        /// <summary>
        /// Fills usedComponents in place; the graph supplies the package order and the
        /// DefaultChecked values.
        /// </summary>
        public void SetComponentsSilentInstall(IMsiGraph graph, Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            FillSetOfComponents(graph, currentFeatures, usedComponents);
        }

        private void FillSetOfComponents(IMsiGraph graph, Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, IDictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _engine.Log(LogLevel.Standard, "Set default set of components for silent install");

            // Packages are taken in the order OrderFeatures gives for the graph.
            foreach (var package in currentFeatures.OrderFeatures(graph))
            {
                // Every listed package gets an inner map, even when nothing ends up written to it.
                if (!usedComponents.ContainsKey(package.Key))
                {
                    usedComponents[package.Key] = new Dictionary<string, bool>();
                }

                var packageDefaultSetName = GetPackageDefaultSetMsiName(package.Key);
                if (Data.ContainsKey(packageDefaultSetName))
                {
                    _engine.Log(LogLevel.Standard, "packageDefaultSetName: " + packageDefaultSetName + " found.");

                    LocDefaultSetData locDefaultSetData = Data[packageDefaultSetName];
                    var locDefaultSetDataType = locDefaultSetData.Type.ToLowerInvariant();
                    switch (locDefaultSetDataType)
                    {
                        case LocDefaultSetData.SetType:
                            // A rule overwrites every feature the package reports, whatever
                            // earlier steps stored for it.
                            foreach (var feature in package.Value)
                            {
                                usedComponents[package.Key][feature.Key] = locDefaultSetData.F.Contains(feature.Key);
                            }
                            break;
                        // Unlike ExcludeType, only feature Ids are compared here, so listing the
                        // package Id unchecks nothing.
                        case LocDefaultSetData.ExcludeType:
                            foreach (var feature in package.Value)
                            {
                                usedComponents[package.Key][feature.Key] = !locDefaultSetData.F.Contains(feature.Key);
                            }
                            break;
                        default:
                            _engine.LogError($"[{nameof(FillSetOfComponents)}]: unsupported actionType {locDefaultSetDataType} for {packageDefaultSetName}.");
                            break;
                    }
                    // A rule package skips the DefaultChecked fallback below, even when its Type
                    // was unsupported and nothing was written.
                    continue;
                }

                // Only features without a stored choice are filled, so values placed by earlier
                // steps survive.
                foreach (var feature in package.Value.Where(feature => !usedComponents[package.Key].ContainsKey(feature.Key)))
                {
                    var node = graph[package.Key, feature.Key];
                    // Features with no graph node stay absent from the map.
                    if (node != null)
                    {
                        // A null DefaultChecked counts as checked.
                        usedComponents[package.Key][feature.Key] = node.DefaultChecked ?? true;
                    }
                }
            }
        }

        private void LoadComponentsDefaultSetData(IEnumerable<Node> items)
        {
            items.ForEach(n => n.TunnelRecursiveExecute(node =>
            {
                // Only main feature nodes can yield a name; every other case gives null and is
                // skipped.
                GetPackageDefaultSetBundleVariableName(node, out var defaultSetBundleVariableName);
                if (string.IsNullOrWhiteSpace(defaultSetBundleVariableName))
                {
                    return;
                }

                var locDefaultSetData = Get<LocDefaultSetData>(defaultSetBundleVariableName);
                if (locDefaultSetData != null)
                {
                    // Stored under the language name even when the rule came from the NOTRUS_
                    // variable, so lookups in SetComponents find it either way.
                    Data[GetPackageDefaultSetMsiName(node.FeatureData.PackageId)] = locDefaultSetData;
                }
            }, false));
        }

        /// <summary>
        /// Prefers the language-specific name when the engine contains it. Otherwise, unless Lang
        /// is RUS, it falls back to "NOTRUS_&lt;PackageId&gt;_DefaultSet". With Lang "RUS" and no
        /// language variable, the name stays null.
        /// </summary>
        private void GetPackageDefaultSetBundleVariableName(Node node, out string variableName)
        {
            variableName = null;

            if (!IsMainFeatureNode(node))
            {
                return;
            }

            string packageDefaultSetVariableName = GetPackageDefaultSetMsiName(node.FeatureData.PackageId);
            if (_engine.Contains(packageDefaultSetVariableName))
            {
                variableName = packageDefaultSetVariableName;
            }
            else
            if (!_engine["Lang"].Equals("RUS", StringComparison.InvariantCultureIgnoreCase))
            {
                variableName = "NOTRUS_" + node.FeatureData.PackageId + "_DefaultSet";
            }
        }

        private string GetPackageDefaultSetMsiName(string packageId)
        {
            // Example: Lang "ENU" and package "Core" give "ENU_Core_DefaultSet".
            return _engine["Lang"] + "_" + packageId + "_DefaultSet";
        }

        private static bool IsMainFeatureNode(Node node)
        {
            // Package-group and external nodes never count as main features, even if flagged
            // MainFeature.
            return node.FeatureData.MainFeature && !node.FeatureData.PackageGroup && !node.FeatureData.IsExternal;
        }

        /// <summary>
        /// Marks each node in the subtree as checked only when F lists its FeatureId.
        /// </summary>
        private static void SetType(IEnumerable<Node> items, LocDefaultSetData locDefaultSetData)
        {
            items.ForEach(n => n.TunnelRecursiveExecute(node =>
            {
                node.SetNewMarkValue(locDefaultSetData.F.Contains(node.FeatureData.FeatureId));
            }, false));
        }

        /// <summary>
        /// Unmarks a node when F lists either its FeatureId or its PackageId, so naming the package
        /// clears the whole subtree below the main node.
        /// </summary>
        private static void ExcludeType(IEnumerable<Node> items, LocDefaultSetData locDefaultSetData)
        {
            items.ForEach(n => n.TunnelRecursiveExecute(node =>
            {
                node.SetNewMarkValue(
                    !locDefaultSetData.F.Contains(node.FeatureData.FeatureId) &&
                    !locDefaultSetData.F.Contains(node.FeatureData.PackageId));
            }, false));
        }
    }
}
