/*
 * Unchecks features that the configuration excludes for the running Windows major version. Entries
 * come from Get under "Windows_Restrictions" or from a string through GetTest; each carries a
 * version and restrictions naming a type, a package P and feature Ids F. Check walks the
 * interactive node tree, while CheckSilentInstall writes false into a package-to-feature map. Both
 * apply only the first entry whose version matches. CheckValid tells whether all the fields these
 * passes read are set.
 */
using InstallerAPI.Common;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System;
namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// Exported to MEF as a single shared instance, built through the importing constructor.
    /// </summary>
    [Export(typeof(IWindowsRestrictions))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class WindowsRestrictions : ConfigActionsCommon, IWindowsRestrictions
    {
        private IEngineWrapper _engine;

        public List<WindowsRestrictionsData> Data { get; } = new List<WindowsRestrictionsData>();

        public WindowsRestrictions(string str)
        {
            Data = GetTest<List<WindowsRestrictionsData>>(str);
        }

        [ImportingConstructor]
        public WindowsRestrictions([Import(typeof(IEngineWrapper))] IEngineWrapper engine)
            : base(engine)
        {
            _engine = engine;
            Data = Get<List<WindowsRestrictionsData>>("Windows_Restrictions");
        }

        /// <summary>
        /// True when every entry has the version, and every restriction the type, package and
        /// features, that the checks read; no configuration is valid too.
        /// </summary>
        public bool CheckValid()
        {
            var ret = Data == null || Data.All(d => d?.Version != null && d.Restrictions != null
                && d.Restrictions.All(r => r?.Type != null && r.P != null && r.F != null));
            if (ret)
            {
                return true;
            }
            _engine.LogVerbose("Failed to check Windows restrictions");
            return false;
        }

        public void Check(ObservableCollection<Node> items, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            // With no configuration, every node is left as it is.
            if (Data == null || Data.Count == 0)
            {
                return;
            }

            // Compared as a string, e.g. "10" on a system reporting major version 10.
            var osVersionMajor = Environment.OSVersion.Version.Major.ToString();
            _engine.Log(LogLevel.Verbose, String.Format("OS Version Major: {0}", osVersionMajor));

            foreach (var dataItem in Data)
            {
                // Entries are tried in order and the loop breaks after the first match, with "0"
                // matching any version. For major 10 and versions ["6", "0", "10"], the "0" entry
                // applies and "10" is never reached. Version is read without a null test;
                // CheckValid is what confirms it is set.
                if (dataItem.Version.Equals(osVersionMajor, StringComparison.InvariantCultureIgnoreCase) ||
                    dataItem.Version.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var restriciton in dataItem.Restrictions)
                    {
                        FindPackageWindowsRestriciton(items, restriciton, previousInstalledComponents, relatedPackageOperation);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Descends only through package-group nodes. At other levels, only main feature nodes
        /// whose PackageId equals P, ignoring case, are matched, and only for exclude restrictions.
        /// </summary>
        private void FindPackageWindowsRestriciton(IEnumerable<Node> items, Restriction restriction, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            foreach (var item in items)
            {
                if (item.FeatureData.PackageGroup)
                {
                    FindPackageWindowsRestriciton(item.Children, restriction, previousInstalledComponents, relatedPackageOperation);
                }
                else if (item.FeatureData.MainFeature)
                {
                    if (restriction.P.Equals(item.FeatureData.PackageId, StringComparison.InvariantCultureIgnoreCase) &&
                        restriction.Type.Equals(Restriction.ExcludeRestriction, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A main feature with children has the listed features unchecked among its
                        // descendants; one without children is unchecked itself, whatever F lists.
                        if (item.HasChildren)
                        {
                            SetExcludeValueByWindowsRestriction(item.Children, restriction, previousInstalledComponents, relatedPackageOperation);
                        }
                        else
                        {
                            item.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The main feature node itself is never tested against F here; only its descendants are.
        /// </summary>
        private void SetExcludeValueByWindowsRestriction(IEnumerable<Node> items, Restriction restriction, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            foreach (var item in items)
            {
                if (restriction.F.Contains(item.FeatureData.FeatureId))
                {
                    var isRus = _engine["Lang"].Equals("RUS", StringComparison.InvariantCultureIgnoreCase);
                    var isInstalled = (previousInstalledComponents.ContainsKey(item.FeatureData.PackageId) &&
                        previousInstalledComponents[item.FeatureData.PackageId].ContainsKey(item.FeatureData.FeatureId) &&
                        previousInstalledComponents[item.FeatureData.PackageId][item.FeatureData.FeatureId] == FeatureState.Local);

                    var isDowngrade = relatedPackageOperation.ContainsKey(item.FeatureData.PackageId) &&
                        relatedPackageOperation[item.FeatureData.PackageId] == RelatedOperation.Downgrade;

                    // A listed feature stays as it is when Lang is RUS and the feature was
                    // installed with state Local, or when the package is being downgraded.
                    // Example: Lang "ENU", feature installed Local, no downgrade gives unchecked;
                    // with Lang "RUS" the same feature is kept.
                    if (!(isRus && isInstalled) && !isDowngrade)
                    {
                        item.IsChecked = false;
                    }
                }

                // Children are walked whether or not this item matched, so listed features are
                // found at any depth.
                if (item.HasChildren)
                {
                    SetExcludeValueByWindowsRestriction(item.Children, restriction, previousInstalledComponents, relatedPackageOperation);
                }
            }
        }

        /// <summary>
        /// Silent counterpart of Check, without the RUS-installed and downgrade
        /// exceptions. Listed features are written as false even if the package does not report
        /// them.
        /// </summary>
        public void CheckSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            // Every package gets an inner map before the no-data return, so callers see an entry
            // per package either way.
            foreach (var package in currentFeatures)
            {
                if (!usedComponents.ContainsKey(package.Key))
                {
                    usedComponents[package.Key] = new Dictionary<string, bool>();
                }
            }

            if (Data == null || Data.Count == 0)
            {
                return;
            }

            var osVersionMajor = Environment.OSVersion.Version.Major.ToString();
            _engine.Log(LogLevel.Verbose, String.Format("OS Version Major: {0}", osVersionMajor));

            foreach (var dataItem in Data)
            {
                if (dataItem.Version.Equals(osVersionMajor, StringComparison.InvariantCultureIgnoreCase) ||
                    dataItem.Version.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var restriciton in dataItem.Restrictions)
                    {
                        if (restriciton.Type.Equals(Restriction.ExcludeRestriction, StringComparison.InvariantCultureIgnoreCase))
                        {
                            foreach (var item in restriciton.F)
                            {
                                // P is looked up with the map's own key comparison, not the
                                // case-insensitive match Check uses; an unknown P writes nothing.
                                if (usedComponents.ContainsKey(restriciton.P))
                                {
                                    usedComponents[restriciton.P][item] = false;
                                }
                            }
                        }
                    }

                    break;
                }
            }
        }
    }
}
