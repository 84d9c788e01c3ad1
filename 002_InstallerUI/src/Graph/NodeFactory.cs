/*
 * Builds the installer's feature-selection tree from package feature descriptions.
 * GetFeaturesMsiGraph keeps the feature packages whose install condition fits the current OS. For
 * each one, CreateFeatureNodes chooses between the package in this distributive and an already
 * installed copy. It splits that package's root features into selectable ones and always-installed
 * ones, and recursively attaches child features by their Parent names. Several selectable roots
 * are wrapped under a synthetic package node, and both result lists are emptied first and run
 * through InitializeNodes at the end, while CreateGroupNode builds a standalone node for a package
 * group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.ConfigActions;
using InstallerUI.Extensions;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.Various;
using InstallerUI.Various.Disposables;

namespace InstallerUI.Graph
{
    internal static class NodeFactory
    {
        /// <summary>
        /// The engine wrapper is fetched from MEF on first use and then reused. It is the default
        /// engine and the logger for the private helpers.
        /// </summary>
        private static readonly Lazy<IEngineWrapper> EngineFactory = new Lazy<IEngineWrapper>(Mef.GetService<IEngineWrapper>);

        private static IEngineWrapper Logger
        {
            get { return EngineFactory.Value; }
        }

        /// <summary>
        /// Fills nodes with one top-level node per applicable feature package, and alwaysInstalled
        /// with each package's always-install root, if it has one. externalPackages may be null,
        /// and engine defaults to the MEF one.
        /// </summary>
        public static void GetFeaturesMsiGraph(IList<Node> nodes, ICollection<Node> alwaysInstalled, IEnumerable<Package> packages, ICollection<Package> externalPackages, IEngineWrapper engine = null)
        {
            engine = engine ?? Logger;
            if (packages == null)
            {
                engine.LogError("[NodeFactory]: packages is not defined. Can not initialize graph from XML.");
                return;
            }
            // Both target collections are cleared in place, so the caller's own instances receive
            // the new content.
            ClearNodes(nodes);
            ClearNodes(alwaysInstalled);
            // A package becomes nodes only if it is flagged IsFeatures and
            // SystemInfo.ActualWinPackage accepts its InstallCondition for this OS.
            foreach (var package in from package in packages
                                    where package.IsFeatures
                                    where SystemInfo.ActualWinPackage(package.InstallCondition)
                                    select package)
            {
                engine.LogInfo(package.Id + " is actual on this OS");
                // The installed package with the exact same id, if any, decides in
                // CreateFeatureNodes which feature list builds the tree.
                var extPackage = externalPackages == null ? null : externalPackages.FirstOrDefault(p => p.Id == package.Id);

                Node high;
                Node alwInstNode;
                CreateFeatureNodes(package, extPackage, out high, out alwInstNode);
                if (alwInstNode != null)
                {
                    alwaysInstalled.Add(alwInstNode);
                }

                // A package with no selectable root feature yields no top-level node. It is
                // skipped here, but its always-install node has already been kept.
                if (high == null)
                {
                    engine.LogError("Something wrong with high level node(== null)");
                    continue;
                }
                // When the engine's value for the package id is "1", the node goes to the front,
                // so such packages come before the others. Among themselves they end up in reverse
                // order: inserting A and then B gives B, A.
                string installStateText = engine[package.Id];
                if (StringComparer.InvariantCultureIgnoreCase.Equals(installStateText, "1"))
                {
                    nodes.Insert(0, high);
                }
                else
                {
                    nodes.Add(high);
                }
            }
            // Runs only after all packages are added, so each node of both forests is initialized
            // in one pass.
            InitializeNodes(nodes);
            InitializeNodes(alwaysInstalled);
        }

        /// <summary>
        /// Produces at most one selectable top-level node and one always-install node for a
        /// package. Both stay null when the package has no root features.
        /// </summary>
        private static void CreateFeatureNodes(Package package, Package existPackage, out Node featureNode, out Node alwaysInstalled)
        {
            featureNode = null;
            alwaysInstalled = null;
            List<Node> highLevelItems = new List<Node>();
            List<Node> alwaysInstallItems = new List<Node>();
            // The feature list of this distributive is used when nothing is installed or the
            // installed package is marked Upgrade. Otherwise the installed package's features
            // define the tree.
            if (existPackage == null || existPackage.Upgrade)
            {
                Logger.LogInfo("For making components graph taking package - " + package.Id + " from current distributive");
                GetFeatureParentNode(package, highLevelItems, alwaysInstallItems);
            }
            else
            {
                Logger.LogInfo("For making components graph taking package - " + existPackage.Id + " from installed distributive");
                GetFeatureParentNode(existPackage, highLevelItems, alwaysInstallItems);
            }
            Node parentNode = highLevelItems.FirstOrDefault();
            // Only the first always-install root is returned; any further always-install roots are
            // built but dropped.
            if (alwaysInstallItems.Count > 0)
            {
                alwaysInstalled = alwaysInstallItems.First();
                if (parentNode != null)
                {
                    // The first selectable root carries the total size of the always-installed
                    // features, so it is reset before summing. For example, an always-install root
                    // of size 100 with one child of size 20 gives AlwaysInstallSize 120 if the
                    // walk visits both.
                    parentNode.FeatureData.SizeModel.AlwaysInstallSize = 0;
                }
                alwaysInstalled.TunnelRecursiveExecute(node =>
                {
                    // Marks each node reached by the walk, so child features under the
                    // always-install root are flagged too.
                    node.FeatureData.IsAlwaysInstall = true;
                    if (parentNode != null)
                    {
                        parentNode.FeatureData.SizeModel.AlwaysInstallSize += node.FeatureData.SizeModel.Size;
                    }
                });
            }

            // Several selectable roots get a synthetic parent named after the package, and a
            // single root is returned as is. With none, featureNode stays null and the caller logs
            // an error.
            if (highLevelItems.Count > 1)
            {
                featureNode = CreateParentNode(package, highLevelItems);
            }
            else if (highLevelItems.Count == 1)
            {
                featureNode = parentNode;
            }
        }

        /// <summary>
        /// Root features are those with a null or empty Parent. A Display of "0" sends a root, with
        /// its whole subtree, to the always-install list; any other value sends it to the
        /// selectable list.
        /// </summary>
        private static void GetFeatureParentNode(Package packageData, ICollection<Node> highLevelItems, ICollection<Node> alwaysInstallItems)
        {
            if (packageData?.PackageFeatures == null)
            {
                Logger.LogError("PackageFeatures is null for package " + packageData?.PackageName);
                return;
            }
            foreach (
                PackageFeature feature in
                    packageData.PackageFeatures.Where(curFeature => string.IsNullOrEmpty(curFeature.Parent)))
            {
                if (IsAlwaysInstall(feature))
                {
                    var alwaysInstallNode = CreateAlwaysInstallPackageNode(feature, packageData);
                    alwaysInstallItems.Add(alwaysInstallNode);
                }
                else
                {
                    var node = CreatePackageNode(feature, packageData);
                    highLevelItems.Add(node);
                }
            }
        }
        /// <summary>
        /// Attaches, depth first, each feature whose Parent equals parentName exactly
        /// (case-sensitive, invariant culture), then recurses with that feature's own name. The
        /// tree therefore mirrors the Parent links of the flat feature list.
        /// </summary>
        private static void GetFeatureChildrenNodes(Node parentNode, Package packageData, string parentName)
        {
            if (packageData?.PackageFeatures == null)
            {
                Logger.LogError("PackageFeatures is null for package " + packageData?.PackageName);
                return;
            }
            foreach (
                var feature in
                    packageData.PackageFeatures.Where(curFeature => StringComparer.InvariantCulture.Equals(curFeature.Parent, parentName)))
            {
                // Links are set in both directions: the child records its parent, and the parent
                // lists the child.
                var node = CreateFeatureNode(feature, packageData);
                node.AddParent(parentNode);
                parentNode.AddChild(node);
                GetFeatureChildrenNodes(node, packageData, feature.Feature);
            }
        }

        /// <summary>
        /// The synthetic node uses the package id as both package id and feature id, and all its
        /// sizes are zero. The wrapped roots lose their MainFeature flag, so only this node is
        /// marked as the main one.
        /// </summary>
        private static Node CreateParentNode(Package package, IEnumerable<Node> childrenNodes)
        {
            var node = new Node(true)
            {
                Text = package.DisplayName,
               
            };
            node.FeatureData.PackageId = package.Id;
            node.FeatureData.FeatureId = package.Id;
            node.FeatureData.Attribute = 0;
            node.FeatureData.MainFeature = true;
            node.FeatureData.SizeModel.Size = 0;
            node.FeatureData.SizeModel.FullSizeText = Tools.SizeSuffix(0);
            node.FeatureData.SizeModel.PayloadSize = 0;


            foreach (var childNode in childrenNodes)
            {
                childNode.FeatureData.MainFeature = false;
                childNode.AddParent(node);
                node.AddChild(childNode);
            }
            return node;
        }

        private static Node CreateAlwaysInstallPackageNode(PackageFeature feature, Package package)
        {
            // Always-install roots stay collapsed and get no FullSizeText or PayloadSize. Only
            // Size is filled, and CreateFeatureNodes sums it into the parent's AlwaysInstallSize.
            Node featureNode = new Node(feature.Level)
            {
                IsExpanded = false
            };
            featureNode.FeatureData.PackageId = package.Id;
            featureNode.FeatureData.FeatureId = feature.Feature;
            featureNode.Text = feature.Title;
            // Attributes is parsed with 0 as the fallback argument, and the parsed value decides
            // IsDisallowAbsent through Tools.
            featureNode.FeatureData.Attribute = feature.Attributes.ParseInt(0);
            featureNode.FeatureData.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(featureNode.FeatureData.Attribute);
            if (feature.Size.IsNotNullOrWhiteSpace())
            {
                featureNode.FeatureData.SizeModel.Size = feature.Size.ParseInt(0);
            }
            GetFeatureChildrenNodes(featureNode, package, feature.Feature);
            return featureNode;
        }
        private static Node CreatePackageNode(PackageFeature feature, Package package)
        {
            // Expansion follows Display: an odd value expands the node.
            Node featureNode = new Node(feature.Level)
            {
                IsExpanded = feature.Display.IsOdd()
            };
            featureNode.FeatureData.PackageId = package.Id;
            featureNode.FeatureData.FeatureId = feature.Feature;
            featureNode.FeatureData.MainFeature = true;
            // The feature title is used only when both title and description are present;
            // otherwise the package display name is shown. A description equal to the placeholder
            // token is shown as empty.
            featureNode.Text = string.IsNullOrEmpty(feature.Title) || string.IsNullOrEmpty(feature.Description) ? package.DisplayName : feature.Title;
            featureNode.Description = feature.Description != "[Complite_Feature_Description]" ? feature.Description : string.Empty;
            featureNode.FeatureData.Attribute = feature.Attributes.ParseInt(0);
            featureNode.FeatureData.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(featureNode.FeatureData.Attribute);
            // With a Size of "2048", Size becomes 2048 and FullSizeText becomes
            // Tools.SizeSuffix(2048).
            if (feature.Size.IsNotNullOrWhiteSpace())
            {
                var size = feature.Size.ParseInt(0);
                featureNode.FeatureData.SizeModel.Size = size;
                featureNode.FeatureData.SizeModel.FullSizeText = Tools.SizeSuffix(size);
                featureNode.FeatureData.SizeModel.PayloadSize = package.PayloadSize;
            }
            // Also sets PayloadSize when the feature has no Size text, as long as the package
            // reports a positive payload.
            if (package.PayloadSize > 0)
            {
                featureNode.FeatureData.SizeModel.PayloadSize = package.PayloadSize;
            }
            GetFeatureChildrenNodes(featureNode, package, feature.Feature);
            return featureNode;
        }
        /// <summary>
        /// Child feature nodes do not recurse themselves; GetFeatureChildrenNodes builds their
        /// children. Features with Display "0" are created hidden.
        /// </summary>
        private static Node CreateFeatureNode(PackageFeature feature, Package package)
        {
            Node node = new Node(feature.Level)
            {
                IsExpanded = feature.Display.IsOdd()
            };
            node.FeatureData.PackageId = package.Id;
            node.FeatureData.FeatureId = feature.Feature;
            node.Text = feature.Title;
            node.Description = feature.Description;
            node.IsVisible = !IsAlwaysInstall(feature);
            node.FeatureData.Attribute = feature.Attributes.ParseInt(0);
            node.FeatureData.IsDisallowAbsent = Tools.CheckIfFeatureDisallowAbsent(node.FeatureData.Attribute);
            if (feature.Size.IsNotNullOrWhiteSpace())
            {
                node.FeatureData.SizeModel.Size = feature.Size.ParseInt(0);
                node.FeatureData.SizeModel.FullSizeText = Tools.SizeSuffix(feature.Size.ParseInt(0));
            }

            return node;
        }

        /// <summary>
        /// The nested initializers assign into the FeatureData and SizeModel objects the new Node
        /// already holds, rather than replacing them. PackageGroup set to true marks the node as a
        /// group, and the group id serves as both feature id and package id.
        /// </summary>
        internal static Node CreateGroupNode(PackagesGroupData packageGroup)
        {
            Logger.LogVerbose("Creating group - " + packageGroup.Id);

            return new Node(true)
            {
                Text = packageGroup.Title,
                Description = packageGroup.Description,
                 FeatureData =
                {
                    FeatureId = packageGroup.Id,
                    Attribute = 0,
                    IsDisallowAbsent = false,
                    SizeModel =
                    {
                        Size = 0,
                        FullSizeText = Tools.SizeSuffix(0),
                        PayloadSize = 0
                    },
                    PackageId = packageGroup.Id,
                    MainFeature = false,
                    PackageGroup = true,
                }
            };
        }

        /// <summary>
        /// Display is compared to "0" ignoring case, so a null Display never counts as
        /// always-install.
        /// </summary>
        private static bool IsAlwaysInstall(PackageFeature feature)
        {
            return StringComparer.InvariantCultureIgnoreCase.Equals(feature.Display, "0");
        }

        /// <summary>
        /// Empties the given collection in place.
        /// </summary>
        private static void ClearNodes(ICollection<Node> nodes)
        {
            if (nodes == null)
            {
                nodes = new ObservableCollection<Node>();
            }
            nodes.Clear();
        }

        /// <summary>
        /// Visits each node of each tree via Flatten and hands TempValueOverrider true, false and a
        /// setter for IsInitialized. Because the using body is empty, the override and its disposal
        /// run back to back for each node. A null sequence is ignored.
        /// </summary>
        internal static void InitializeNodes(IEnumerable<Node> nodes)
        {
            nodes?.ForEach(n => n.Flatten().ForEach(node =>
            {
                using (TempValueOverrider.Override(true, false, v => node.IsInitialized = v)) {}
            }));
        }
    }
}
