/*
 * Reads numbered package-group definitions at construction and uses them to reshape the top-level
 * node collection. A definition whose Id equals its own variable name creates a new group node
 * that gathers the listed packages and nested groups. Any other definition names an existing
 * package, optionally one of its features, under which the listed packages are moved.
 * RecreateNodesInGroups runs the grouping before the reordering, so reorder entries see the tree
 * with groups already in place, and both steps edit the given collection in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI.ConfigActions
{
    public sealed class PackagesGroups : ConfigActionsCommon, IPackagesGroups
    {
        private readonly IEngineWrapper _engine;
        /// <summary>
        /// New group definitions, in load order.
        /// </summary>
        private readonly List<PackagesGroupData> _groups = new List<PackagesGroupData>();
        /// <summary>
        /// Definitions that move packages under an existing package or feature.
        /// </summary>
        private readonly List<PackagesGroupData> _groupsReorder = new List<PackagesGroupData>();

        public PackagesGroups(IEngineWrapper engine)
            : base(engine)
        {
            _engine = engine;
            LoadPackageGroups();
        }

        /// <summary>
        /// An exception that IsOverallHandledException accepts is logged and ends the call, so
        /// reordering does not run if grouping threw.
        /// </summary>
        public void RecreateNodesInGroups(ICollection<Node> nodes)
        {
            try
            {
                _engine.Log(LogLevel.Standard, "Groups for reorder from configuration file - " + JsonConvert.SerializeObject(_groupsReorder));
                _engine.Log(LogLevel.Standard, "New groups from configuration file - " + JsonConvert.SerializeObject(_groups));

                AnalyzeAllGroupNodes(nodes);
                AnalyzeReorderNodes(nodes);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                _engine.Log(LogLevel.Error, "Exception during analyzing custom package groups: " + ex.Message);
            }
        }

        private void LoadPackageGroups()
        {
            // Names are numbered from 1 with the OS bitness suffix, e.g. "PackagesGroup_1_x64",
            // "PackagesGroup_2_x64". Loading stops at the first number for which Get returns null,
            // so a gap hides every later definition.
            string bitnessSuffix = SystemInfo.Is64BitOperatingSystem ? "_x64" : "_x32";
            int packageGroupId = 1;

            while (true)
            {
                string packageGroupName = GetPackageGroupBundleVariableName(packageGroupId, bitnessSuffix);
                PackagesGroupData packageGroupData = Get<PackagesGroupData>(packageGroupName);
                if (packageGroupData == null)
                {
                    break;
                }

                _engine.Log(LogLevel.Standard, "packageGroupId: " + packageGroupName + " found.");

                // Example: under "PackagesGroup_1_x64", Id "PackagesGroup_1_x64" defines a new
                // group, while Id "Core" moves the listed packages under package Core.
                if (packageGroupData.Id.Equals(packageGroupName, StringComparison.InvariantCultureIgnoreCase))
                {
                    _groups.Add(packageGroupData);
                }
                else
                {
                    _groupsReorder.Add(packageGroupData);
                }

                packageGroupId++;
            }
        }

        private static string GetPackageGroupBundleVariableName(int groupId, string bitnessSuffix)
        {
            return $"PackagesGroup_{groupId}{bitnessSuffix}";
        }

        /// <summary>
        /// Builds the group nodes and attaches their included packages and nested groups. It then
        /// replaces the grouped top-level packages with the root groups.
        /// </summary>
        private void AnalyzeAllGroupNodes(ICollection<Node> nodes)
        {
            if (_groups.Count == 0)
            {
                return;
            }

            _engine.Log(LogLevel.Standard, "Analyzing all custom package groups");

            ObservableCollection<Node> newGroups = new ObservableCollection<Node>();
            // Tracks group Ids already turned into nodes, so a group first created as a nested
            // child is reused when its own definition is reached.
            Dictionary<string, bool> alreadyAddedGroupsNode = new Dictionary<string, bool>();
            // Package Ids named by any group, used afterwards to drop those packages from the top
            // level; an Id is recorded even when no node matches it.
            Dictionary<string, bool> groupedPackages = new Dictionary<string, bool>();

            foreach (PackagesGroupData groupNode in _groups)
            {
                Node group;
                if (!alreadyAddedGroupsNode.ContainsKey(groupNode.Id))
                {
                    group = NodeFactory.CreateGroupNode(groupNode);
                    alreadyAddedGroupsNode[groupNode.Id] = true;
                    newGroups.Add(group);
                }
                else
                {
                    group = newGroups.FindNode(n => n.IsFeatureNameMatch(groupNode.Id));
                }

                // A null Include is treated as empty.
                foreach (string packageId in groupNode.Include ?? new List<string>())
                {
                    Node childNode;
                    // Any entry containing "PackagesGroup_" anywhere, in any case, is taken as a
                    // group reference rather than a package.
                    if (IsPackageGroupId(packageId))
                    {
                        // A nested group reference must match exactly one loaded group Id,
                        // compared case-insensitively. Single throws when there is no match or
                        // more than one. The exception is caught only if RecreateNodesInGroups
                        // treats it as handled.
                        PackagesGroupData groupData = _groups.Single(item => item.Id.Equals(packageId, StringComparison.InvariantCultureIgnoreCase));
                        if (!alreadyAddedGroupsNode.ContainsKey(groupData.Id))
                        {
                            childNode = NodeFactory.CreateGroupNode(groupData);
                            alreadyAddedGroupsNode[groupData.Id] = true;
                            newGroups.Add(childNode);
                        }
                        else
                        {
                            childNode = newGroups.FindNode(n => n.IsFeatureNameMatch(groupData.Id));
                        }
                    }
                    else
                    {
                        groupedPackages[packageId] = true;

                        childNode = nodes.FindNode(n => n.IsPackageNameMatch(packageId));
                    }

                    // A package that is not in the tree is left out of the group.
                    if (childNode != null)
                    {
                        SetNewParentNode(childNode, group);
                    }
                }
            }

            // Iterates over a copy because the loop removes from nodes; every top-level node whose
            // PackageId was grouped is removed.
            foreach (Node node in new ObservableCollection<Node>(nodes).Where(node => groupedPackages.ContainsKey(node.FeatureData.PackageId)))
            {
                nodes.Remove(node);
            }

            // Only groups that IsRoot reports are added, since nested groups are reached through
            // their parent group.
            foreach (Node newGroup in newGroups.Where(node => node.IsRoot))
            {
                nodes.Add(newGroup);
            }
        }

        private static bool IsPackageGroupId(string packageId)
        {
            return packageId.IndexOf("PackagesGroup_", StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// For each reorder entry, finds the package node by Id and, if Feature is set, the feature
        /// node inside it. It then moves each included package under that node.
        /// </summary>
        private void AnalyzeReorderNodes(ICollection<Node> nodes)
        {

            if (_groupsReorder.Count == 0)
            {
                return;
            }

            _engine.Log(LogLevel.Standard, "Reordering packages according to configuration");
            foreach (PackagesGroupData groupNode in _groupsReorder)
            {
                Node reorderNode = nodes.FindNode(n => n.IsPackageNameMatch(groupNode.Id));
                Node parentNode = string.IsNullOrEmpty(groupNode.Feature)
                    ? reorderNode
                    : reorderNode?.FindNode(n => n.IsFeatureNameMatch(groupNode.Feature));
                // An entry whose package or feature is missing is logged and skipped, leaving its
                // included packages where they are.
                if (parentNode == null)
                {
                    _engine.LogError("Node not found for " + JsonConvert.SerializeObject(groupNode));
                    continue;
                }

                // An unknown package Id, for which FindNode returns null, is skipped.
                foreach (Node childNode in (groupNode.Include ?? new List<string>())
                    .Select(packageId => nodes.FindNode(n => n.IsPackageNameMatch(packageId))).Where(node => node != null))
                {
                    // Records the package the child now sits under; the child is then taken out of
                    // the top-level collection.
                    childNode.FeatureData.ReorderedPackageId = parentNode.FeatureData.PackageId;
                    SetNewParentNode(childNode, parentNode);
                    nodes.Remove(childNode);
                }
            }
        }

        /// <summary>
        /// Makes parentNode the only parent of childNode, comparing Ids case-insensitively. If it
        /// is not yet a parent, every other parent link is removed in both directions before the
        /// new link is added both ways. If both links already exist, nothing changes. A parent link
        /// without the matching child link is only logged.
        /// </summary>
        private void SetNewParentNode(Node childNode, Node parentNode)
        {
            bool alreadyParent = childNode.Parent.Any(p => StringComparer.InvariantCultureIgnoreCase.Equals(p.Id, parentNode.Id));
            bool alreadyChild = parentNode.Children.Any(c => StringComparer.InvariantCultureIgnoreCase.Equals(c.Id, childNode.Id));
            if (alreadyParent)
            {
                if (alreadyChild)
                {
                    return;
                }
            }
            else
            {
                foreach (var parent in childNode.Parent)
                {
                    parent.RemoveChild(childNode);
                    childNode.RemoveParent(parent);
                }
                childNode.AddParent(parentNode);
                parentNode.AddChild(childNode);
                return;
            }

            _engine.LogSeverity($"[{nameof(PackagesGroups)}.{nameof(SetNewParentNode)}]: " +
                                $"unsupported logic for {nameof(alreadyParent)} (true) {childNode.Id} and {nameof(alreadyChild)} {parentNode.Id} (false).");
        }
    }
}
