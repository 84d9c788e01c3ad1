/*
 * Builds a tree of selectable nodes from the bundle's package and feature data, reshapes its top
 * level from JSON group definitions held in engine string variables, and then keeps the nodes'
 * check, enabled and "required for" state consistent with dependency and disallow-absent rules.
 * The constructor fixes the order: configuration lists are loaded, the tree is built into Nodes,
 * LocDefaultSet is created over Nodes, the lookup dictionaries are filled, and only then are nodes
 * regrouped. Dependency rules come from a "<packageId>_Dependencies" variable per package. Single
 * rules lock dependent features as required, and double rules check or uncheck them. For silent
 * installs, the command-line flags -pc and -f edit the caller's usedComponents dictionaries
 * instead of the tree.
 */
using InstallerUI.src.ConfigActions;
using InstallerUI.src.ConfigActions.ExternalComponents;
using InstallerUI.src.InstallerTools;
using InstallerUI.src.InstallPrepare;
using InstallerUI.src.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace InstallerUI.src.Graph
{
    /// <summary>
    /// Holds the node tree and its lookup tables for one bundle; all state is filled by the
    /// constructor, and later calls read or mutate the same Nodes collection.
    /// </summary>
    public class MsiGraph
    {
        #region Data
        /// <summary>
        /// Used both for logging and as the source of string variables: group definitions,
        /// dependency JSON, and the per-package flag that moves a package to the front.
        /// </summary>
        private Engine _engine;

        /// <summary>
        /// Top-level nodes. After construction these are package nodes (a package's single visible
        /// root feature or a synthetic parent) and group nodes without a parent; packages moved
        /// into a group or under another package are removed from here.
        /// </summary>
        public ObservableCollection<Node> Nodes { get; set; }
        /// <summary>
        /// One entry per package at most: the first root feature whose Display is "0", with its
        /// subtree.
        /// </summary>
        public ObservableCollection<Node> NodesAlwaysInstall { get; set; }

        private BootstrapperApplicationData _bootstrapperApplicationData;

        /// <summary>
        /// Taken from the application data once in the constructor; both the tree build and
        /// CreateUsefullData iterate its Packages.
        /// </summary>
        private BootstrapperApplicationData.Bundle _data;
        public BootstrapperApplicationData.Bundle Data
        {
            get { return _data; }
        }

        private WindowsRestrictions _windowsRestrictions;
        private LocDefaultSet _locDefaultSet;

        /// <summary>
        /// Keyed by DefGlobalProductName, or DisplayName when that is null; a later package with
        /// the same title overwrites the earlier id.
        /// </summary>
        public Dictionary<string, string> TitleToId { get; set; }
        public Dictionary<string, string> IdToUpgradeCode { get; set; }
        public Dictionary<string, string> IdToProductCode { get; set; }
        /// <summary>
        /// Initialised inline because the tree build writes titles into it before CreateUsefullData
        /// creates the other dictionaries. Packages whose tree came from an installed distributive
        /// are not written.
        /// </summary>
        public Dictionary<string, string> IdToTitle { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> ProductCodeToUpgradeCode { get; set; }
        /// <summary>
        /// Package id to (lower-cased feature id, display text) pairs for every node in the tree,
        /// built before regrouping, so group nodes never appear here.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<string, string>>> PackagesDictionary { get; set; }
        /// <summary>
        /// Package id to the ids of all its features, for every bundle package with at least one
        /// feature, whether or not it passed the OS check.
        /// </summary>
        public Dictionary<string, List<string>> PackageFeaturesList = new Dictionary<string, List<string>>();

        /// <summary>
        /// Packages of a previously installed distributive. When one matches a bundle package by id
        /// and is not marked Upgrade, its features drive the tree instead of the bundle's.
        /// </summary>
        private List<Package> _externalPackages = new List<Package>();

        /// <summary>
        /// Packages and Features are read as parallel lists by index: an empty feature list hides
        /// the whole package node, otherwise only the listed child features are hidden.
        /// </summary>
        private HiddenPackagesData _hiddenPackages = new HiddenPackagesData();
        private List<RenamePackagesData> _renamePackages = new List<RenamePackagesData>();
        private List<ExternalMsiActionsData> _externalMsiActions = new List<ExternalMsiActionsData>();

        public List<ExternalMsiActionsData> ExternalMsiActions
        {
            get { return _externalMsiActions; }
        }

        /// <summary>
        /// Forwarded untouched to WindowsRestrictions together with the related-operation map.
        /// </summary>
        private Dictionary<string, Dictionary<string, FeatureState>> _previousInstalledComponents = new Dictionary<string, Dictionary<string, FeatureState>>();
        private Dictionary<string, RelatedOperation> _relatedPackageOperation = new Dictionary<string, RelatedOperation>();

        #endregion Data

        #region Init
        /// <summary>
        /// The order of steps matters: rename and hide data must exist before
        /// FillingMsiTree_fromXml reads them, LocDefaultSet and the dependency code need the built
        /// tree, and regrouping comes last so that PackagesDictionary and the first LocDefaultSet
        /// pass see package nodes only.
        /// </summary>
        public MsiGraph(Engine engine, List<Package> externalPackages, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation, BootstrapperApplicationData bootstrapperApplicationData)
        {
            _engine = engine;
            _engine.Log(LogLevel.Verbose, "MsiGraph started");
            _externalPackages = externalPackages;
            _previousInstalledComponents = previousInstalledComponents;
            _relatedPackageOperation = relatedPackageOperation;
            _bootstrapperApplicationData = bootstrapperApplicationData;
            _data = _bootstrapperApplicationData.Data;

            _engine.Log(LogLevel.Verbose, string.Format("Operating system x64: {0}", SystemInfo.Is64BitOperatingSystem));

            Nodes = new ObservableCollection<Node>();

            NodesAlwaysInstall = new ObservableCollection<Node>();

            _externalMsiActions = (new ExternalMsiActions(_engine)).Data;

            _hiddenPackages = (new HiddenPackages(_engine)).Data;

            _renamePackages = (new RenamePackages(_engine)).Data;

            _windowsRestrictions = new WindowsRestrictions(_engine);

            FillingMsiTree_fromXml();

            // At this point Nodes holds only package-level nodes; RecreateNodesInGroups changes
            // the collection afterwards.
            _locDefaultSet = new LocDefaultSet(_engine, this.Nodes);

            // Runs after the tree build, so the ExternalMsiPropertyValue it copies onto external
            // packages is not yet set while the tree is being made.
            CreateUsefullData();

            RecreateNodesInGroups();
        }
        #endregion Init

        #region GenerationGraph

        /// <summary>
        /// Makes a synthetic root for a package with more than one visible root feature. Each root
        /// becomes its child and loses MainFeature, while the new node takes it, with FeatureId
        /// equal to the package id and zero size. Example: a package with root features A and B
        /// yields one node titled with the package display name holding A and B.
        /// </summary>
        private Node CreateParentNode(Package packageData, List<Node> highLevelItems, bool externalPackage = false)
        {
            Node parentNode = new Node
            {
                PackageId = packageData.Id,
                FeatureId = packageData.Id,
                Text = packageData.DisplayName,
                Attribute = 0,
                MainFeature = true,
                Size = 0,
                SizeText = Tools.SizeSuffix(0),
                FullSizeText = Tools.SizeSuffix(0),
                PayloadSize = 0
            };

            // Runs after GetHighLevelNode_xml, so this overwrites any feature title stored there
            // with the package display name.
            if (!externalPackage)
            {
                IdToTitle[packageData.Id] = packageData.DisplayName;
            }

            foreach (Node node in highLevelItems)
            {
                node.MainFeature = false;
                node.Parent.Add(parentNode);
                parentNode.Children.Add(node);
            }

            return parentNode;
        }

        /// <summary>
        /// Only root features (empty Parent) are handled here; deeper features are reached through
        /// GetFeatureChildren_nodesxml. A Display of "0", compared ignoring case, sends the root to
        /// the always-install list, any other value to the visible list.
        /// </summary>
        private void GetFeatureParentNode_xml(Package packageData, List<Node> highLevelItems, List<Node> alwaysInstallItems, bool externalPackage = false)
        {
            for (uint i = 0; (long)i < packageData.PackageFeatures.Length; i++)
            {
                PackageFeature curFeature = packageData.PackageFeatures[i];
                if (string.IsNullOrEmpty(curFeature.Parent) && string.Compare(curFeature.Display, "0", true, CultureInfo.InvariantCulture) != 0)
                {
                    Node highLevelItem = new Node
                    {
                        PackageId = packageData.Id,
                        FeatureId = ""
                    };

                    GetHighLevelNode_xml(packageData, ref highLevelItem, ref curFeature, externalPackage);
                    highLevelItems.Add(highLevelItem);
                }
                else if (string.IsNullOrEmpty(curFeature.Parent) && string.Compare(curFeature.Display, "0", true, CultureInfo.InvariantCulture) == 0)
                {
                    Node alwaysInstallItem = new Node
                    {
                        PackageId = packageData.Id,
                        FeatureId = ""
                    };

                    GetHighLevelAlwaysInstallNode_xml(packageData, ref alwaysInstallItem, ref curFeature);

                    alwaysInstallItems.Add(alwaysInstallItem);
                }
            }
        }

        /// <summary>
        /// Applies the first rename entry whose id equals the package id (case-sensitive), then
        /// fills the visible root node and its subtree, including hide rules for the whole package.
        /// </summary>
        private void GetHighLevelNode_xml(Package packageData, ref Node highLevelItem, ref PackageFeature curFeature, bool externalPackage = false)
        {
            if (_renamePackages != null)
            {
                foreach (var item in _renamePackages)
                {
                    if (item.Id.Equals(packageData.Id, StringComparison.InvariantCulture))
                    {
                        _engine.Log(LogLevel.Standard, string.Format("Renaming title {0} to {1}. And description {2} to {3} ", curFeature.Title, item.Title, curFeature.Description, item.Description));
                        curFeature.Title = item.Title;
                        curFeature.Description = item.Description;
                        break;
                    }
                }
            }

            // The feature title is used only when both title and description are non-empty.
            // Example: title "Core" with an empty description gives the node the package display
            // name instead.
            if (string.IsNullOrEmpty(curFeature.Title) || string.IsNullOrEmpty(curFeature.Description))
            {
                if (!externalPackage)
                {
                    IdToTitle[packageData.Id] = packageData.DisplayName;
                }
                highLevelItem.Text = packageData.DisplayName;
            }
            else
            {
                if (!externalPackage)
                {
                    IdToTitle[packageData.Id] = curFeature.Title;
                }
                highLevelItem.Text = curFeature.Title;
            }

            // This placeholder description is shown as an empty description.
            highLevelItem.Desc = curFeature.Description != "[Complite_Feature_Description]" ? curFeature.Description : "";
            highLevelItem.FeatureId = curFeature.Feature;
            // int.Parse throws on a non-numeric Attributes value; an empty value means 0.
            highLevelItem.Attribute = !string.IsNullOrEmpty(curFeature.Attributes) ? int.Parse(curFeature.Attributes) : 0;
            highLevelItem.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(highLevelItem.Attribute);

            // Size, size texts and PayloadSize are set only when the feature has a Size; otherwise
            // they keep the Node defaults.
            if (!string.IsNullOrEmpty(curFeature.Size))
            {
                highLevelItem.Size = long.Parse(curFeature.Size);
                highLevelItem.SizeText = Tools.SizeSuffix(long.Parse(curFeature.Size));
                highLevelItem.FullSizeText = Tools.SizeSuffix(long.Parse(curFeature.Size));
                highLevelItem.PayloadSize = packageData.PayloadSize;
            }

            highLevelItem.PackageId = packageData.Id;
            highLevelItem.MainFeature = true;

            // Contains here uses the list's default comparison, while FindIndex ignores case; the
            // index found selects the matching entry in the parallel Features list.
            if (_hiddenPackages != null && _hiddenPackages.Packages != null && _hiddenPackages.Packages.Contains(highLevelItem.PackageId))
            {
                var temp = highLevelItem.PackageId.Clone().ToString();
                var i = _hiddenPackages.Packages.FindIndex(a => a.Equals(temp, StringComparison.InvariantCultureIgnoreCase));
                // A hide entry with features listed leaves the package node visible; those
                // features are hidden one by one while children are built.
                if(_hiddenPackages.Features[i].Count == 0)
                {
                    _engine.Log(LogLevel.Standard, string.Format("Hide package: {0}", highLevelItem.PackageId));
                    highLevelItem.IsVisible = false;
                }
            }

            GetFeatureChildren_nodesxml(packageData, curFeature.Feature, ref highLevelItem);
        }

        /// <summary>
        /// Unlike visible roots, the always-install node gets no rename, no hide check, no size
        /// texts and no fallback title; only Size is taken from the feature.
        /// </summary>
        private void GetHighLevelAlwaysInstallNode_xml(Package packageData, ref Node alwaysInstallItems, ref PackageFeature curFeature)
        {
            alwaysInstallItems.Text = curFeature.Title;
            alwaysInstallItems.FeatureId = curFeature.Feature;
            alwaysInstallItems.PackageId = packageData.Id;
            alwaysInstallItems.Attribute = !string.IsNullOrEmpty(curFeature.Attributes) ? int.Parse(curFeature.Attributes) : 0;
            alwaysInstallItems.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(alwaysInstallItems.Attribute);

            if (!string.IsNullOrEmpty(curFeature.Size))
            {
                alwaysInstallItems.Size = long.Parse(curFeature.Size);
            }

            GetFeatureChildren_nodesxml(packageData, curFeature.Feature, ref alwaysInstallItems);
        }

        /// <summary>
        /// Scans every feature of the package at each level for those whose Parent matches
        /// parentName ignoring case, links each to highLevelItems in both directions and recurses
        /// with its id, so the whole subtree is built depth-first.
        /// </summary>
        private void GetFeatureChildren_nodesxml(Package packageData, string parentName, ref Node highLevelItems)
        {
            for (uint j = 0; j < packageData.PackageFeatures.Length; j++)
            {
                PackageFeature curFeatureChildren = packageData.PackageFeatures[j];

                if (string.Compare(curFeatureChildren.Parent, parentName, true, CultureInfo.InvariantCulture) == 0)
                {
                    Node node = new Node
                    {
                        Text = curFeatureChildren.Title,
                        Desc = curFeatureChildren.Description,
                        FeatureId = curFeatureChildren.Feature,
                        PackageId = packageData.Id
                    };

                    if (!string.IsNullOrEmpty(curFeatureChildren.Size))
                    {
                        node.Size = long.Parse(curFeatureChildren.Size);
                        node.SizeText = Tools.SizeSuffix(long.Parse(curFeatureChildren.Size));
                        node.FullSizeText = Tools.SizeSuffix(long.Parse(curFeatureChildren.Size));
                    }

                    node.Attribute = !string.IsNullOrEmpty(curFeatureChildren.Attributes) ? int.Parse(curFeatureChildren.Attributes) : 0;
                    node.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(node.Attribute);
                    // A child with Display "0" stays in the tree but starts hidden.
                    node.IsVisible = !string.Equals(curFeatureChildren.Display, "0", StringComparison.InvariantCultureIgnoreCase);
                    
                    // Feature-level hiding: the node's feature id must appear, by exact match, in
                    // the hide list of its package.
                    if (_hiddenPackages != null && _hiddenPackages.Packages != null && _hiddenPackages.Packages.Contains(node.PackageId))
                    {
                        var temp = node.PackageId.Clone().ToString();
                        var i = _hiddenPackages.Packages.FindIndex(a => a.Equals(temp, StringComparison.InvariantCultureIgnoreCase));
                        if (_hiddenPackages.Features[i].Contains(node.FeatureId))
                        {
                            _engine.Log(LogLevel.Standard, string.Format("Hide feature: {0}", node.FeatureId));
                            node.IsVisible = false;
                        }
                    }

                    // Parent and child links are both kept, as the disallow-absent and grouping
                    // code read Parent as well as Children.
                    node.Parent.Add(highLevelItems);
                    highLevelItems.Children.Add(node);

                    GetFeatureChildren_nodesxml(packageData, curFeatureChildren.Feature, ref node);
                }
            }
        }

        /// <summary>
        /// Builds Nodes and NodesAlwaysInstall from scratch for every bundle package that has
        /// features and whose InstallCondition passes SystemInfo.ActualWinPackage, then flattens
        /// the result into PackagesDictionary.
        /// </summary>
        private void FillingMsiTree_fromXml()
        {
            Nodes.Clear();

            //Первоначально собираем иерархическую структуру мастер дистрибутива
            foreach (Package package in _data.Packages)
            {
                List<Node> highLevelItems = new List<Node>();
                List<Node> alwaysInstallItems = new List<Node>();

                //Проверяем что у пакета есть фичи а так же то что пакет поддерживается системой
                if (package.IsFeatures && SystemInfo.ActualWinPackage(package.InstallCondition))
                {
                    _engine.Log(LogLevel.Standard, string.Format("{0} is actual on this OS", package.Id));

                    bool hasInstalledPackage = false;

                    //Проверяем, нужно брать данные для дерева о пакете из текущего дистрибутива или же из пакета, установленного ранее?
                    Package oldCurPackage = new Package();

                    // The first external package with the same id, compared exactly, is used.
                    foreach (var externPackage in _externalPackages)
                    {
                        if (externPackage.Id == package.Id)
                        {
                            hasInstalledPackage = true;
                            oldCurPackage = externPackage;
                            break;
                        }
                    }

                    //Если нужно брать данные о пакете из установленного ранее дистрибутива
                    if (hasInstalledPackage && !oldCurPackage.Upgrade)
                    {
                        _engine.Log(LogLevel.Standard, string.Format("For making components graph taking package - {0} from installed distributive", oldCurPackage.Id));
                        GetFeatureParentNode_xml(oldCurPackage, highLevelItems, alwaysInstallItems, true);
                    }
                    //Если нужна информация о пакете из самого пакета
                    else
                    {
                        _engine.Log(LogLevel.Standard, string.Format("For making components graph taking package - {0} from current distributive", package.Id));
                        GetFeatureParentNode_xml(package, highLevelItems, alwaysInstallItems);
                    }

                    //Формируем структуру
                    if (alwaysInstallItems.Count > 0)
                    {
                        if (highLevelItems.Count > 0)
                        {
                            highLevelItems[0].AlwaysInstallSize = CountAlwaysInstallSize(alwaysInstallItems[0]);
                        }
                        NodesAlwaysInstall.Add(alwaysInstallItems[0]);
                    }

                    Node parentNode = null;

                    // More than one visible root gets a synthetic parent; exactly one is used as
                    // is; none means only the log entry below and no node for the package.
                    if (highLevelItems.Count > 1)
                    {
                        parentNode = CreateParentNode(package, highLevelItems, hasInstalledPackage);
                    }
                    else if (highLevelItems.Count == 1)
                    {
                        parentNode = highLevelItems[0];
                    }

                    if (parentNode == null)
                    {
                        _engine.Log(LogLevel.Verbose, string.Format("Something wrong with high level node(== null)"));
                    }
                    else
                    {
                        // Если собирается пакет, в котором есть минимум 1 внешний пакет, то этот пакет должен быть первым в списке.
                        if (_engine.StringVariables[package.Id].Equals("1", StringComparison.InvariantCultureIgnoreCase)) // stateExe
                        {
                            Nodes.Insert(0, parentNode);
                        }
                        else
                        {
                            Nodes.Add(parentNode);
                        }
                    }
                }
            }

            //Создаем словарь из всех фичей для дальнейшей работы с зависимостями
            PackagesDictionary = GetFeaturesDictionary(Nodes);
        }

        /// <summary>
        /// Recursively sums the Size of a node and all its descendants.
        /// </summary>
        private long CountAlwaysInstallSize(Node alwaysInstallItems)
        {
            long totalSize = alwaysInstallItems.Size;

            if (alwaysInstallItems.Children.Count != 0)
            {
                foreach (Node node in alwaysInstallItems.Children)
                {
                    totalSize += CountAlwaysInstallSize(node);
                }
            }

            return totalSize;
        }

        #endregion GenerationGraph

        #region GroupNodes

        /// <summary>
        /// Reads up to ten group definitions named "PackagesGroup_&lt;index&gt;" plus "_x64" or
        /// "_x32" for the OS bitness, for example "PackagesGroup_3_x64". A definition whose Id
        /// equals its own variable name creates a new group; any other Id names an existing package
        /// to receive included packages.
        /// </summary>
        public void RecreateNodesInGroups()
        {
            var platformBit = SystemInfo.Is64BitOperatingSystem ? "_x64" : "_x32";

            List<PackagesGroup> groups = new List<PackagesGroup>();
            List<PackagesGroup> reorderGroups = new List<PackagesGroup>();

            for (int i = 0; i < 10; i++)
            {
               string packageGroupId = $"PackagesGroup_{i}{platformBit}";
               if (_engine.StringVariables.Contains(packageGroupId))
               {
                    _engine.Log(LogLevel.Verbose, string.Format("packageGroupId: {0} found.", packageGroupId));

                    try
                    {
                        PackagesGroup group = JsonConvert.DeserializeObject<PackagesGroup>(_engine.StringVariables[packageGroupId]);

                        // A definition that parses to null, or has no Id, throws here and is
                        // logged and skipped by the catch below.
                        if (group.Id.Equals(packageGroupId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            groups.Add(group);
                        }
                        else
                        {
                            reorderGroups.Add(group);
                        }
                    }
                    catch (Exception ex)
                    {
                        _engine.Log(LogLevel.Verbose, string.Format("Error occured while deserialize - {0}: {1}", packageGroupId, ex.Message));
                    }
               }
            }

            try
            {
                _engine.Log(LogLevel.Verbose, string.Format("Groups for reorder from configuration file - {0}", JsonConvert.SerializeObject(reorderGroups)));
                _engine.Log(LogLevel.Verbose, string.Format("New groups from configuration file - {0}", JsonConvert.SerializeObject(groups)));

                // New groups are built before reordering, so a package already taken into a group
                // is no longer at the top level and the reorder step skips it. An exception in
                // either step is logged, leaving whatever changes were already made to Nodes.
                AnalyzeAllGroupNodes(groups);
                AnalyzeReorderNodes(reorderGroups);
            }
            catch (Exception ex)
            {
                _engine.Log(LogLevel.Error, string.Format("Exception during analyzing custom package groups: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Included packages must still be top-level nodes; others are skipped, for instance
        /// when a group already took the package. When Feature is set, the package is placed under
        /// that descendant feature instead of the package node.
        /// </summary>
        public void AnalyzeReorderNodes(List<PackagesGroup> groups)
        {
            if (groups.Count == 0)
                return;

            _engine.Log(LogLevel.Verbose, "Reordering packages according to configuration");

            //Временный скоп
            {
                foreach (PackagesGroup groupNode in groups)
                {
                    // First throws when the target package is not at the top level; the caller's
                    // catch then ends all remaining reorders.
                    var needSortNode = Nodes.First(item => item.PackageId.Equals(groupNode.Id, StringComparison.InvariantCultureIgnoreCase));
                    var linkedNode = new Node();

                    if (string.IsNullOrEmpty(groupNode.Feature))
                    {
                        linkedNode = needSortNode;
                    }
                    else
                    {
                        // If no descendant has that feature id, linkedNode stays the detached Node
                        // created above, and included packages are still moved under it and out of
                        // Nodes.
                        GetNodeByFeatureId(needSortNode, groupNode.Feature, ref linkedNode);
                    }

                    foreach (var packageId in groupNode.Include ?? new List<string>())
                    {
                        var nodeForLink = Nodes.FirstOrDefault(item => item.PackageId.Equals(packageId, StringComparison.InvariantCultureIgnoreCase));
                        // A package that is not at the top level is skipped.
                        if (nodeForLink == null)
                        {
                            continue;
                        }
                        // Lets dependency lookups treat the moved node as part of its new host
                        // package.
                        nodeForLink.ReorderedPackageId = linkedNode.PackageId;

                        linkedNode.Children.Add(nodeForLink);
                        nodeForLink.Parent.Add(linkedNode);

                        // Removing is done after linking, so the node leaves the top level but
                        // stays reachable through linkedNode.
                        Nodes.Remove(nodeForLink);
                    }
                }
            } //Закончили временный ненужный скоп
        }

        /// <summary>
        /// Depth-first pre-order search ignoring case; the first match is stored in nodeFound,
        /// which is left unchanged when nothing matches.
        /// </summary>
        public bool GetNodeByFeatureId(Node nodeParent, string featureid, ref Node nodeFound)
        {
            if (nodeParent.FeatureId.Equals(featureid, StringComparison.InvariantCultureIgnoreCase))
            {
                nodeFound = nodeParent;
                return true;
            }
            else if (nodeParent.Children.Count != 0)
            {
                foreach (Node node in nodeParent.Children)
                {
                    if (GetNodeByFeatureId(node, featureid, ref nodeFound))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Include entries containing "PackagesGroup_" anywhere, ignoring case, are nested groups.
        /// They are looked up by Id, ignoring case, in the same list, and a missing one throws.
        /// Other entries are package ids of nodes still at the top level of Nodes; others are
        /// left out.
        /// </summary>
        public void AnalyzeAllGroupNodes(List<PackagesGroup> groups)
        {
            if (groups.Count == 0)
                return;

            _engine.Log(LogLevel.Verbose, "Analyzing all custom package groups");

            //Временный скоп
            {
                // Holds every group node made in this pass, top-level or nested; only parentless
                // ones reach Nodes at the end.
                var tmpTree = new ObservableCollection<Node>();
                // Ensures one node per group id, so a group included from several places is the
                // same node with several parents.
                var createdGroups = new Dictionary<string, bool>();
                // Despite its name, this records package ids taken into any group, including ids
                // that were not found at the top level.
                var analyzedGroups = new Dictionary<string, bool>();

                foreach (var groupNode in groups)
                {
                    Node mainNode;
                    if (!createdGroups.ContainsKey(groupNode.Id))
                    {
                        mainNode = CreateGroupNode(groupNode);
                        createdGroups[groupNode.Id] = true;
                        tmpTree.Add(mainNode);
                    }
                    else
                    {
                        // Group nodes carry the group id as FeatureId, which is what this lookup
                        // matches.
                        mainNode = tmpTree.First(item => item.FeatureId.Equals(groupNode.Id, StringComparison.InvariantCultureIgnoreCase));
                    }

                    foreach (var packageId in groupNode.Include ?? new List<string>())
                    {
                        Node childNode;
                        // An include entry is a nested group if it contains "PackagesGroup_"
                        // anywhere, ignoring case; First throws when no definition has that id,
                        // which the caller's catch logs.
                        if (packageId.IndexOf("PackagesGroup_", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            var group = groups.First(item => item.Id.Equals(packageId, StringComparison.InvariantCultureIgnoreCase));
                            if (!createdGroups.ContainsKey(group.Id))
                            {
                                childNode = CreateGroupNode(group);
                                createdGroups[group.Id] = true;
                                tmpTree.Add(childNode);
                            }
                            else
                            {
                                childNode = tmpTree.First(item => item.FeatureId.Equals(group.Id, StringComparison.InvariantCultureIgnoreCase));
                            }
                        }
                        else
                        {
                            analyzedGroups[packageId] = true;
                            childNode = Nodes.FirstOrDefault(item => item.PackageId.Equals(packageId, StringComparison.InvariantCultureIgnoreCase));
                            // A package that is not at the top level is left out of the group.
                            if (childNode == null)
                            {
                                continue;
                            }
                        }

                        // A package included by two groups is added to both and gets two parents.
                        mainNode.Children.Add(childNode);
                        childNode.Parent.Add(mainNode);
                    }
                }

                // The loop runs over a copy because matching items are removed from Nodes while
                // iterating.
                var packagesNodes = new ObservableCollection<Node>(Nodes);
                foreach (var item in packagesNodes)
                {
                    if (analyzedGroups.ContainsKey(item.PackageId))
                    {
                        Nodes.Remove(item);
                    }
                }

                // Only groups that no other group includes become top-level, appended after the
                // remaining package nodes. Example: PackagesGroup_0 including PackagesGroup_1 adds
                // just group 0; two groups including each other both have parents and neither is
                // added.
                foreach (var item in tmpTree)
                {
                    if (item.Parent.Count == 0)
                    {
                        Nodes.Add(item);
                    }
                }
            } //Закончили временный ненужный скоп
        }

        /// <summary>
        /// A group node uses the group id as both PackageId and FeatureId and sets PackageGroup,
        /// which the dependency code uses to descend into its children; sizes are zero and
        /// MainFeature is false.
        /// </summary>
        public Node CreateGroupNode(PackagesGroup packageGroup)
        {
            _engine.Log(LogLevel.Verbose, string.Format("Creating group - {0}", packageGroup.Id));

            return new Node
            {
                Text = packageGroup.Title,
                FeatureId = packageGroup.Id,
                Desc = packageGroup.Description,
                Attribute = 0,
                IsDisallowAbsent = false,
                Size = 0,
                SizeText = Tools.SizeSuffix(0),
                FullSizeText = Tools.SizeSuffix(0),
                PayloadSize = 0,
                PackageId = packageGroup.Id,
                MainFeature = false,
                PackageGroup = true
            };
        }

        #endregion GroupNodes

        #region WindowsRestrictions

        /// <summary>
        /// Passes the live Nodes tree with the previous-installation and related-operation maps to
        /// WindowsRestrictions.
        /// </summary>
        public void CheckWindowsRestrictions()
        {
            _windowsRestrictions.CheckWindowsRestrictions(Nodes, _previousInstalledComponents, _relatedPackageOperation);
        }

        public void CheckWindowsRestrictionsSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _windowsRestrictions.CheckWindowsRestrictionsSilentInstall(currentFeatures, usedComponents);
        }

        #endregion WindowsRestrictions

        #region LocDefaultSet

        /// <summary>
        /// Silent-install variant working on feature dictionaries instead of the node tree.
        /// </summary>
        public void SetDefaultSetOfComponentsSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _locDefaultSet.SetDefaultSetOfComponentsSilentInstall(currentFeatures, usedComponents);
        }

        public void SetDefaultSetOfComponents()
        {
            _locDefaultSet.SetDefaultSetOfComponents(Nodes);
        }

        #endregion LocDefaultSet

        #region SilentInstall

        /// <summary>
        /// Needs both -pc and -f and applies only when the chosen path is Install. -pc lists
        /// package names separated by commas; -f has one ';'-separated group per package, by
        /// position, of comma-separated features with "+" to install or "-" to skip. Example: -pc
        /// "A,B" -f "+x,-y;" sets x on and y off in the package matching A and turns off every
        /// feature of the package matching B.
        /// </summary>
        public void CheckCmdLineForPackageChangesAndFeatures(CommandLine cmdline, Dictionary<string, Dictionary<string, FeatureState>> currentFeatures,
            Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage,
            Dictionary<string, bool> actualPackages, ChosenPath chosenPath)
        {
            if (cmdline.ContainsKey("-pc") && cmdline.ContainsKey("-f"))
            {
                if (chosenPath != ChosenPath.Install)
                {
                    _engine.Log(LogLevel.Verbose, string.Format("WARNING!!! Final path is {0} (not Install). -pc and -f flags will be ignored!", chosenPath));
                    return;
                }

                _engine.Log(LogLevel.Verbose, "Parsing pc and f flags from command line");
                string[] packages = cmdline["-pc"].Split(',');
                string[] features = cmdline["-f"].Split(';');

                // Each -pc entry reads the -f group at the same index, so -f must hold at least as
                // many groups as -pc has entries or the indexing throws.
                for (int i = 0; i < packages.Length; i++)
                {
                    string[] componentsArray = features[i].Split(',');

                    // Создаём копию словаря usedComponents
                    var tmpUsedComponents = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, bool>>>(JsonConvert.SerializeObject(usedComponents));
                    foreach (var packageInDictionaty in tmpUsedComponents.Keys)
                    {
                        // The package name matches any dictionary key that contains it, ignoring
                        // case. Example: "Core" also matches "CoreTools". The break statements
                        // stop after the first matching key that is active in actualPackages.
                        if (packageInDictionaty.IndexOf(packages[i], StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            //Если дошли до "целевого" пакета, проверяем, существует ли указанный пакет в установщике
                            if (actualPackages.ContainsKey(packageInDictionaty) && actualPackages[packageInDictionaty] == true)
                            {
                                // Если пустой список компонентов - отключаем установку всего пакета
                                if (componentsArray.Length == 0 || componentsArray[0] == "")
                                {
                                    somethingInstallInPackage[packageInDictionaty] = false;

                                    // Выключаем всю установку, фичам присваиваем значение false
                                    foreach (var component in tmpUsedComponents[packageInDictionaty])
                                    {
                                        usedComponents[packageInDictionaty][component.Key] = false;
                                    }
                                    break;
                                }
                                foreach (var component in componentsArray)
                                {
                                    // Если + ставим на установку, если - нет
                                    bool value = (component[0] == '+');
                                    string componentValue = (value || component[0] == '-') ? component.Substring(1) : component;
                                    // Ищем фичу по имени - регистр не важен. (commonutilities, contrary to CommonUtilities)

                                    var foundComponent = usedComponents[packageInDictionaty].Keys.FirstOrDefault(x => x.Equals(componentValue, StringComparison.InvariantCultureIgnoreCase));
                                    if (foundComponent == null)
                                    {
                                        _engine.Log(LogLevel.Error, string.Format("WARNING!!! Strange, but {0} doesn't contain feature: {1}", packageInDictionaty, componentValue));                                        
                                    }
                                    else
                                    {
                                        usedComponents[packageInDictionaty][foundComponent] = value;
                                    }
                                }

                                // Если хоть одна фича пакета устанавливается, то ставим, что и пакет тоже. Иначе не ставим.
                                somethingInstallInPackage[packageInDictionaty] = usedComponents[packageInDictionaty].Values.Contains(true);
                                break;
                            }
                        }
                    }
                }

                _engine.Log(LogLevel.Verbose, string.Format("Set of components for silent install with components - {0}", JsonConvert.SerializeObject(usedComponents)));
            }
        }

        #endregion SilentInstall

        #region Dependencies

        /// <summary>
        /// Создание вспомогательного словаря для обработки зависимотей тихой установки с компонентами
        /// </summary>
        private void CreateUsefullData()
        {
            // The dictionaries are created anew on each call, while PackageFeaturesList keeps
            // earlier entries and only overwrites ones with the same package id.
            IdToUpgradeCode = new Dictionary<string, string>();
            IdToProductCode = new Dictionary<string, string>();
            ProductCodeToUpgradeCode = new Dictionary<string, string>();
            TitleToId = new Dictionary<string, string>();
            //параллельно заполняем списки фичей в пакетах
            foreach (Package package in Data.Packages)
            {
                // Covers every bundle package, including those that failed the OS check and have
                // no node in the tree.
                IdToUpgradeCode[package.Id] = package.UpgradeCode;
                IdToProductCode[package.Id] = package.ProductCode;

                // A dictionary key cannot be null, so packages without a product code are left out
                // of this map.
                if (package.ProductCode != null)
                    ProductCodeToUpgradeCode[package.ProductCode] = package.UpgradeCode;

                //DefGlobalProductName используется только для нового флага "-remove name1,name2,name3" и пока не применяется для старых флагов
                TitleToId[package.DefGlobalProductName ?? package.DisplayName] = package.Id;

                if (package.PackageFeatures != null && package.PackageFeatures.Length != 0)
                {
                    List<String> tempFeaturesList = new List<string>();

                    foreach (PackageFeature feature in package.PackageFeatures)
                    {
                        tempFeaturesList.Add(feature.Feature);
                    }

                    PackageFeaturesList[package.Id] = tempFeaturesList;

                    // Заполняем для внешних пакетов переменную ExternalMsiPropertyValue, если пакет не найден и пакет определяется по ExternalMsiPropertyValue переменной, 
                    // то его название можно будет подставлять в поле IsRequiredFor по умолчанию
                    foreach (var extPack in _externalPackages)
                    {
                        if (extPack.Id == package.Id)
                        {
                            extPack.ExternalMsiPropertyValue = package.ExternalMsiPropertyValue;
                        }
                    }
                }
            }

            _engine.Log(LogLevel.Verbose, "Usefull data:");
            _engine.Log(LogLevel.Verbose, string.Format("IdToUpgradeCode: {0}", JsonConvert.SerializeObject(IdToUpgradeCode)));
            _engine.Log(LogLevel.Verbose, string.Format("IdToProductCode: {0}", JsonConvert.SerializeObject(IdToProductCode)));
            _engine.Log(LogLevel.Verbose, string.Format("ProductCodeToUpgradeCode: {0}", JsonConvert.SerializeObject(ProductCodeToUpgradeCode)));
            _engine.Log(LogLevel.Verbose, string.Format("TitleToId: {0}", JsonConvert.SerializeObject(TitleToId)));
        }

        /// <summary>
        /// Applies only single dependencies, for every package with features whose
        /// "&lt;id&gt;_Dependencies" variable exists, in one pass in PackageFeaturesList order.
        /// States use "&lt;packageId&gt;_&lt;featureId&gt;" keys. Chains depend on that order.
        /// Example: if A_f requires B_g and B_g requires C_h, C_h is turned on only when A is
        /// handled before B.
        /// </summary>
        public void CheckDependenciesSilent(Dictionary<string, FeatureInformation> states)
        {
            _engine.Log(LogLevel.Verbose, string.Format("{0}", JsonConvert.SerializeObject(PackageFeaturesList)));
            foreach (var packageDependencies in PackageFeaturesList.Keys)
            {
                string packageDependenciesName = packageDependencies + "_Dependencies";
                if (_engine.StringVariables.Contains(packageDependenciesName))
                {
                    List<Dependencies> DependenciesData = GetDependencies(packageDependenciesName);

                    if (DependenciesData != null && DependenciesData.Count != 0)
                    {
                        SetDependenciesValuesSingleSilent(states, packageDependencies, DependenciesData);
                    }
                }
            }
        }

        private void SetDependenciesValuesSingleSilent(Dictionary<string, FeatureInformation> states, string packageId, List<Dependencies> dependencies)
        {
            foreach (var d in dependencies)
            {
                if (string.Equals(d.Type, "single", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Example: package "Pkg" with d.F "Main" gives the key "Pkg_Main";
                    // dependencies whose source feature is absent or not being installed are
                    // ignored.
                    string currentFeature = String.Format("{0}_{1}", packageId, d.F);
                    if (states.ContainsKey(currentFeature) && states[currentFeature].FeatureWillBeInstalled == true)
                    {
                        int i = 0;
                        // Dp and Df are parallel: Df[i] lists the features required in package
                        // Dp[i].
                        foreach (var p in d.Dp)
                        {
                            foreach (var df in d.Df[i])
                            {
                                string dependentComponent = String.Format("{0}_{1}", p, df);
                                // A component missing from the states is skipped.
                                if (!states.ContainsKey(dependentComponent))
                                {
                                    continue;
                                }
                                _engine.Log(LogLevel.Verbose, string.Format("{0} will be installed because of single dependency: {1}", dependentComponent, currentFeature));
                                states[dependentComponent].FeatureWillBeInstalled = true;
                            }
                            i++;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Double dependencies run first and only for the package of the given node; single
        /// dependencies then run for every package from the resulting check states. With no node,
        /// the double pass changes nothing.
        /// </summary>
        public void CheckDependencies(ObservableCollection<Node> items, Node node = null)
        {
            CheckDependenciesByType("double", items, node);
            CheckDependenciesByType("single", items);
        }

        /// <summary>
        /// Only package nodes with MainFeature in this collection, or inside groups, are examined.
        /// For a group, the collection passed on is the group's children, so dependency targets are
        /// searched only among that collection.
        /// </summary>
        private void CheckDependenciesByType(string type, ObservableCollection<Node> items, Node node = null)
        {
            foreach (var item in items)
            {
                if (item.PackageGroup)
                {
                    CheckDependenciesByType(type, item.Children, node);
                    continue;
                }

                string packageDependenciesName = item.PackageId + "_Dependencies";
                if (item.MainFeature && _engine.StringVariables.Contains(packageDependenciesName))
                {
                    List<Dependencies> dependenciesData = GetDependencies(packageDependenciesName);
                    if (dependenciesData != null && dependenciesData.Count != 0)
                    {
                        if (type == "single")
                        {
                            SetDependenciesValuesSingle(items, item.PackageId, dependenciesData);
                        }
                        else if (type == "double")
                        {
                            SetDependenciesValuesDouble(items, item.PackageId, dependenciesData, node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A parse failure is logged and yields an empty list; JSON of "null" yields null, which
        /// callers check for.
        /// </summary>
        private List<Dependencies> GetDependencies(string packageDependenciesName)
        {
            List<Dependencies> dependenciesData = new List<Dependencies>();
            try
            {
                dependenciesData = JsonConvert.DeserializeObject<List<Dependencies>>(_engine.StringVariables[packageDependenciesName]);
            }
            catch (Exception ex)
            {
                _engine.Log(LogLevel.Verbose, string.Format("Error occured while deserialize - {0}. Error - {1}", packageDependenciesName, ex.Message));
            }

            return dependenciesData;
        }

        /// <summary>
        /// Acts only when the pressed node belongs to this package, either directly or through
        /// ReorderedPackageId. It applies the pressed node's state when it is the dependency's
        /// source feature, then the source feature's state as found in the tree, so the later call
        /// decides the outcome.
        /// </summary>
        private void SetDependenciesValuesDouble(ObservableCollection<Node> items, string packageId, List<Dependencies> dependencies, Node pressedNode)
        {
            foreach (var d in dependencies)
            {
                // Если идет обработка двойных коммент-депендов, но ноуд, для которого обрабатываются зависимости, не является требуемым, пропускаем
                var currentPackage = pressedNode != null && (packageId.Equals(pressedNode.PackageId, StringComparison.InvariantCultureIgnoreCase) || packageId.Equals(pressedNode.ReorderedPackageId, StringComparison.InvariantCultureIgnoreCase));

                if (string.Equals(d.Type, "double", StringComparison.InvariantCultureIgnoreCase) && currentPackage)
                {
                    if (string.Equals(d.F, pressedNode.FeatureId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        SetDependenciesValue(items, d, pressedNode.IsChecked == true, d.Type, packageId);
                    }

                    SetDependenciesValue(items, d, IsCheckedDependenciesKey(items, d.F, packageId), d.Type, packageId);
                }
            }
        }

        /// <summary>
        /// Every single dependency of the package is applied using its source feature's current
        /// check state.
        /// </summary>
        private void SetDependenciesValuesSingle(ObservableCollection<Node> items, string packageId, List<Dependencies> dependencies)
        {
            foreach (var d in dependencies)
            {
                if (string.Equals(d.Type, "single", StringComparison.InvariantCultureIgnoreCase))
                {
                    SetDependenciesValue(items, d, IsCheckedDependenciesKey(items, d.F, packageId), d.Type, packageId);
                }
            }
        }

        /// <summary>
        /// Depth-first search comparing ids exactly. A direct match in a collection returns its own
        /// state, true or false, but from a nested collection only true is passed up, so the search
        /// continues past an unchecked match inside a subtree.
        /// </summary>
        private bool IsCheckedDependenciesKey(ObservableCollection<Node> items, string featureId, string packageId)
        {
            foreach (var item in items)
            {
                bool currentPackage = item.PackageId == packageId || item.ReorderedPackageId == packageId;
                if (item.FeatureId == featureId && currentPackage)
                {
                    return item.IsChecked == true;
                }
                else if (item.Children.Count != 0)
                {
                    if (IsCheckedDependenciesKey(item.Children, featureId, packageId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For each package node, including those inside groups, whose PackageId equals an entry of
        /// Dp (exact match), applies the rule to that node and every descendant whose feature id
        /// appears in the matching Df list. The source feature's display text is looked up for the
        /// "required for" message.
        /// </summary>
        private void SetDependenciesValue(ObservableCollection<Node> items, Dependencies dep, bool value, string type, string packageId)
        {

            foreach (var item in items)
            {
                if (item.PackageGroup)
                {
                    SetDependenciesValue(item.Children, dep, value, type, packageId);
                    continue;
                }

                for (int i = 0; i < dep.Dp.Length; i++)
                {

                    if (item.PackageId == dep.Dp[i])
                    {
                        string parentDep = GetFeatureTextByIdAndPackage(dep.F, packageId);
                        CheckNodeForDependence(item, dep.Df[i], value, type, parentDep);

                        if (item.Children.Count != 0)
                        {
                            SetFeaturesInDependPackage(item, dep.Df[i], value, type, parentDep);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the tree recursively into package id to (lower-cased feature id, text) pairs,
        /// merging children's results into the caller's lists. Example: synthetic parent P with
        /// children f1 and f2 gives P: (p, P's text), (f1, …), (f2, …). Duplicate pairs are kept.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> GetFeaturesDictionary(IEnumerable<Node> nodes)
        {
            Dictionary<string, List<KeyValuePair<string, string>>> dict = new Dictionary<string, List<KeyValuePair<string, string>>>();

            foreach (var item in nodes)
            {
                if (dict.ContainsKey(item.PackageId))
                {
                    dict[item.PackageId].Add(new KeyValuePair<string, string>(item.FeatureId.ToLowerInvariant(), item.Text));
                }
                else
                {
                    dict.Add(item.PackageId, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(item.FeatureId.ToLowerInvariant(), item.Text) });
                }
                if (item.Children.Any())
                {
                    var childDictionary = GetFeaturesDictionary(item.Children);

                    foreach (var child in childDictionary.Keys)
                    {
                        if (dict.ContainsKey(child))
                        {
                            foreach(var pairs in childDictionary[child])
                            {
                                dict[child].Add(pairs);
                            }
                            continue;
                        }
                        dict.Add(child, childDictionary[child]);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// The package key is matched exactly, the feature id ignoring case; when nothing matches,
        /// the default pair has a null Value and an empty string is returned.
        /// </summary>
        public string GetFeatureTextByIdAndPackage(string id, string package)
        {
            if (!PackagesDictionary.ContainsKey(package))
            {
                _engine.Log(LogLevel.Verbose, string.Format("Error: '{0}' does not contain '{1}'", "PackagesDictionary", package));
                return string.Empty;
            }

            var keyPair = PackagesDictionary[package].FirstOrDefault(pair => pair.Key.Equals(id, StringComparison.InvariantCultureIgnoreCase));

            if (!string.IsNullOrEmpty(keyPair.Value))
            {
                return keyPair.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks every descendant, applying the same features list at each level.
        /// </summary>
        private void SetFeaturesInDependPackage(Node parentNode, List<string> features, bool value, string type, string parentDep)
        {
            foreach (var childNode in parentNode.Children)
            {
                CheckNodeForDependence(childNode, features, value, type, parentDep);

                if (childNode.Children.Count != 0)
                {
                    SetFeaturesInDependPackage(childNode, features, value, type, parentDep);
                }
            }
        }

        /// <summary>
        /// Feature ids are matched exactly against the list; the type string chooses between the
        /// single and double handlers, ignoring case.
        /// </summary>
        private void CheckNodeForDependence(Node node, List<string> features, bool value, string type, string parentDep)
        {
            if (features.Contains(node.FeatureId))
            {
                if (string.Compare(type, "single", true, CultureInfo.InvariantCulture) == 0)
                {
                    CheckNodeForDependenceTypeSingle(node, value, parentDep);
                }

                if (string.Compare(type, "double", true, CultureInfo.InvariantCulture) == 0)
                {
                    CheckNodeForDependenceTypeDouble(node, value);
                }
            }
        }

        /// <summary>
        /// On true the node is locked as required and the source's name is appended to
        /// IsRequiredFor, the first one through the localised format. On false the matching name is
        /// removed. Example: required for A then B gives the format applied to A, followed by ",
        /// B". Releasing A removes "A, ", leaving B; releasing the last name clears the text and
        /// IsRequired.
        /// </summary>
        private void CheckNodeForDependenceTypeSingle(Node node, bool value, string parentDep)
        {
            CheckBoxId.dependCheckBoxId = node.Id;

            if (value)
            {
                node.IsCheckedAsChildren = true;
                node.IsEnabled = false;

                if (string.IsNullOrEmpty(node.IsRequiredFor))
                {
                    node.IsRequiredFor = string.Format(Defines.GetLocalizedString("IsRequiredFor"), parentDep);
                }
                else if (!node.IsRequiredFor.Contains(parentDep))
                {
                    node.IsRequiredFor += string.Format(", {0}", parentDep);
                }

                node.IsRequired = true;
            }
            else
            {
                // External and disallow-absent nodes stay disabled on release; others are
                // re-enabled even if other sources still list them as required.
                if (!node.IsExternal && !node.IsDisallowAbsent)
                {
                    node.IsEnabled = true;
                }

                if (string.IsNullOrEmpty(node.IsRequiredFor))
                {
                    return;
                }

                if (node.IsRequiredFor.Contains(string.Format(", {0}", parentDep)))
                {
                    node.IsRequiredFor = node.IsRequiredFor.Replace(string.Format(", {0}", parentDep), string.Empty);
                }
                else if (node.IsRequiredFor.Contains(string.Format("{0}, ", parentDep)))
                {
                    node.IsRequiredFor = node.IsRequiredFor.Replace(string.Format("{0}, ", parentDep), string.Empty);
                }
                else
                {
                    node.IsRequired = false;
                    node.IsRequiredFor = string.Empty;
                }
            }
        }

        /// <summary>
        /// Double rules mirror the source's state: true checks the node, false unchecks it unless
        /// it is external or disallow-absent.
        /// </summary>
        private void CheckNodeForDependenceTypeDouble(Node node, bool value)
        {
            CheckBoxId.dependCheckBoxId = node.Id;

            if (value)
            {
                if (node.IsChecked == false)
                {
                    node.IsChecked = true;
                }
            }
            else
            {
                if (!node.IsExternal && !node.IsDisallowAbsent)
                {
                    node.IsChecked = false;
                }
            }
        }

        #endregion Dependencies

        #region DisallowAbsent
        /// <summary>
        /// Forces every disallow-absent non-root node under a checked package to checked and
        /// disabled, hiding its size when its first parent is external. Top-level nodes, groups
        /// included, are descended into only when checked, so unchecked packages keep their
        /// children untouched.
        /// </summary>
        public void CheckDisallowAbsentChildren(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (!item.MainFeature && item.Parent.Count != 0)
                {
                    if (item.IsDisallowAbsent)
                    {
                        CheckBoxId.dependCheckBoxId = item.Id;
                        item.IsChecked = true;
                        item.IsEnabled = false;

                        if (item.Parent[0].IsExternal)
                        {
                            item.SizeIsVisible = false;
                        }
                    }

                    CheckDisallowAbsentChildren(item.Children);
                }
                else if (item.Children.Count != 0)
                {
                    if (item.IsChecked == true)
                    {
                        CheckDisallowAbsentChildren(item.Children);
                    }
                }
            }

        }
        #endregion DisallowAbsent

        #region Control

        /// <summary>
        /// True as soon as any non-external node anywhere in the tree is checked, searching
        /// depth-first.
        /// </summary>
        public bool IsCheckedTree(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (item.IsChecked == true && !item.IsExternal)
                {
                    return true;
                }
                if (item.Children.Count != 0)
                {
                    if (IsCheckedTree(item.Children))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the nullable check states directly, so null against false counts as a change.
        /// </summary>
        public bool IsNotEqualInitialState(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (item.IsChecked != item.InitialChecked)
                {
                    return true;
                }
                if (item.Children.Count != 0)
                {
                    if (IsNotEqualInitialState(item.Children))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any MainFeature node is checked now but was not checked at first; changes only
        /// to sub-features are ignored.
        /// </summary>
        public bool HasNewProductsToInstall(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (item.MainFeature && item.IsChecked == true && item.InitialChecked != true)
                {
                    return true;
                }

                if (item.Children.Count != 0)
                {
                    if (HasNewProductsToInstall(item.Children))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion Control
    }
}
