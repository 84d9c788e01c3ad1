/*
 * Hides parts of the component tree as set by the "Hidden_Packages" configuration entry: whole
 * packages, or chosen features inside them, get IsVisible set to false. HideNodes is given the
 * top-level nodes and matches each one to a package entry by name.
 */
using System;
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions
{
    public class HiddenPackagesData
    {
        public List<string> Packages { get; set; }

        public List<List<string>> Features { get; set; }
    }

    public class HiddenPackages : ConfigActionsCommon, IHiddenPackages
    {
        public HiddenPackagesData Data { get; set; } = new HiddenPackagesData();

        public HiddenPackages(string str)
        {
            Data = GetTest<HiddenPackagesData>(str);
        }

        public HiddenPackages(IEngineWrapper engine)
            : base(engine)
        {
            Data = Get<HiddenPackagesData>("Hidden_Packages");
        }

        /// <summary>
        /// Packages and Features are parallel lists, with Features[i] belonging to Packages[i].
        /// An empty feature list hides the whole package. A non-empty one hides only the listed
        /// features below the package node.
        /// </summary>
        public void HideNodes(IReadOnlyCollection<Node> nodes)
        {
            // With no configuration or no package list, nothing is hidden.
            if (Data == null || Data.Packages == null)
            {
                return;
            }
            foreach (var highLevelItem in nodes)
            {
                // Only the first matching entry is used, and its index also selects the feature
                // list, so Features needs at least as many entries as Packages.
                var i = Data.Packages.FindIndex(a => highLevelItem.IsPackageNameMatch(a));
                if (i < 0)
                {
                    continue;
                }
                if (Data.Features[i].Count == 0)
                {
                    Engine.Log(LogLevel.Standard, string.Format("Hide package: {0}", highLevelItem.FeatureData.PackageId));
                    highLevelItem.IsVisible = false;
                    continue;
                }
                // Each node reached by the recursive walk whose FeatureId is in the list is
                // hidden, e.g. ["A","B"] hides features A and B.
                highLevelItem.TunnelRecursiveExecute(node =>
                {
                    if (Data.Features[i].Contains(node.FeatureData.FeatureId))
                    {
                        Engine.Log(LogLevel.Standard, string.Format("Hide feature: {0}", node.FeatureData.FeatureId));
                        node.IsVisible = false;
                    }
                }, true);
            }
        }
    }
}
