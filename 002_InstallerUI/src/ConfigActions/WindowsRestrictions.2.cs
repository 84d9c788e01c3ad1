using InstallerUI.src.Various;
using InstallerUI.src.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
namespace InstallerUI.src.ConfigActions
{
    /// <summary>
    /// Holds one entry per OS major version. A Version of "0" matches any version.
    /// </summary>
    public class WindowsRestrictionsData
    {
        public string Version { get; set; }

        public List<Restriciton> Restrictions { get; set; }
    }

    public class Restriciton
    {
        public string Type { get; set; }
        public string P { get; set; }
        public List<string> F { get; set; }
    }

    /// <summary>
    /// Unticks the features listed for the running Windows major version. Only "exclude"
    /// restrictions have any effect.
    /// </summary>
    public class WindowsRestrictions : ConfigActionsCommon
    {
        private Engine _engine;

        public List<WindowsRestrictionsData> Data = new List<WindowsRestrictionsData>();

        public WindowsRestrictions(string str)
        {
            var type = Data.GetType();
            Data = GetTest(str, type) as List<WindowsRestrictionsData>;
        }

        public WindowsRestrictions(Engine engine)
            : base(engine)
        {
            _engine = engine;
            var type = Data.GetType();
            Data = Get("Windows_Restrictions", type) as List<WindowsRestrictionsData>;
        }

        public void CheckWindowsRestrictions(ObservableCollection<Node> items, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            if (Data == null || Data.Count == 0)
            {
                return;
            }

            // The major version is compared as text, e.g. 10 gives "10".
            var osVersionMajor = Environment.OSVersion.Version.Major.ToString();
            _engine.Log(LogLevel.Verbose, String.Format("OS Version Major: {0}", osVersionMajor));

            foreach (var dataItem in Data)
            {
                // Only the first matching entry in list order is applied, so a "0" entry placed
                // before a specific version shadows it.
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

        private void FindPackageWindowsRestriciton(ObservableCollection<Node> items, Restriciton restriction, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            foreach (var item in items)
            {
                if (item.PackageGroup)
                {
                    FindPackageWindowsRestriciton(item.Children, restriction, previousInstalledComponents, relatedPackageOperation);
                }
                else if (item.MainFeature)
                {
                    // P is compared case-insensitively, while F entries are matched
                    // case-sensitively through List.Contains.
                    if (restriction.P.Equals(item.PackageId, StringComparison.InvariantCultureIgnoreCase) &&
                        restriction.Type.Equals("exclude", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A main feature with children stays ticked itself, and only its listed
                        // descendants are unticked. A main feature with no children is unticked
                        // whole.
                        if (item.Children.Count > 0)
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

        private void SetExcludeValueByWindowsRestriction(ObservableCollection<Node> items, Restriciton restriction, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation)
        {
            foreach (var item in items)
            {
                if (restriction.F.Contains(item.FeatureId))
                {
                    var isRus = _engine.StringVariables["Lang"].Equals("RUS", StringComparison.InvariantCultureIgnoreCase);
                    var isInstalled = (previousInstalledComponents.ContainsKey(item.PackageId) &&
                        previousInstalledComponents[item.PackageId].ContainsKey(item.FeatureId) &&
                        previousInstalledComponents[item.PackageId][item.FeatureId] == FeatureState.Local);

                    var isDowngrade = relatedPackageOperation.ContainsKey(item.PackageId) &&
                        relatedPackageOperation[item.PackageId] == RelatedOperation.Downgrade;

                    // The feature stays ticked for RUS when it is already installed locally, and
                    // on any downgrade of its package.
                    if (!(isRus && isInstalled) && !isDowngrade)
                    {
                        item.IsChecked = false;
                    }
                }

                if (item.Children.Count != 0)
                {
                    SetExcludeValueByWindowsRestriction(item.Children, restriction, previousInstalledComponents, relatedPackageOperation);
                }
            }
        }

        /// <summary>
        /// Silent counterpart of CheckWindowsRestrictions, without the RUS-installed and downgrade
        /// exceptions. Listed features are written as false even if the package does not report
        /// them.
        /// </summary>
        public void CheckWindowsRestrictionsSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            // Runs before the empty-data return, so every current package has a dictionary either
            // way.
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
                        if (restriciton.Type.Equals("exclude", StringComparison.InvariantCultureIgnoreCase))
                        {
                            foreach (var item in restriciton.F)
                            {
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
