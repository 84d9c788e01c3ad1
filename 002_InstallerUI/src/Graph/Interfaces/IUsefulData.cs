/*
 * Lookup tables derived from bundle packages. SetData takes the bundle packages and the external
 * ones, and the properties expose string maps between ids, titles, codes and versions. IdToTitle
 * is two-level, and GetLocalValue reads such a nested map by key with an optional language code.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Collections.Generic;

namespace InstallerUI.Graph.Interfaces
{
    public interface IUsefulData
    {
        void SetData(IEnumerable<Package> packages, List<Package> externalPackages);

        Dictionary<string, Dictionary<string, string>> IdToTitle { get; }

        Dictionary<string, string> TitleToId { get; }

        Dictionary<string, string> IdToUpgradeCode { get; }

        Dictionary<string, string> IdToProductCode { get; }

        Dictionary<string, string> ProductCodeToUpgradeCode { get; }

        Dictionary<string, string> IdToVersion { get; }

        Dictionary<string, List<string>> PackageFeaturesList { get; }

        Dictionary<string, List<KeyValuePair<string, string>>> PackagesDictionary { get; }

        void FillPackagesDictionary(IEnumerable<Node> nodes);

        string GetFeatureTextByIdAndPackage(string id, string package);

        /// <summary>
        /// langCode defaults to null, so callers may omit it.
        /// </summary>
        string GetLocalValue(Dictionary<string, Dictionary<string, string>> dictionary, string key, string langCode = null);
    }
}
