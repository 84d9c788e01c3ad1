/*
 * Checks Windows restrictions from a list of WindowsRestrictionsData in three ways. CheckValid
 * returns a bool verdict, and CheckSilentInstall works on feature states and used-component flags.
 * Check works on the live node collection with previously installed features and related-package
 * operations.
 */
using InstallerUI.Graph;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions.Interfaces
{
    public interface IWindowsRestrictions
    {
        List<WindowsRestrictionsData> Data { get; }

        bool CheckValid();

        void CheckSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents);

        void Check(ObservableCollection<Node> items, Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents, Dictionary<string, RelatedOperation> relatedPackageOperation);
    }
}
