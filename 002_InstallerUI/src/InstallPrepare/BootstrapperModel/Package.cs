/*
 * Holds one bundle package, as stored in Bundle.Packages. Its fields are public and most start at
 * their defaults. The two dictionaries are created up front, so they start empty rather than null.
 */
using System.Collections.Generic;
using InstallerUI.ConfigActions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Information about Wix package.
    /// </summary>
    public sealed class Package
    {
        public string Id;
        public string DisplayName;
        public string Description;
        public PackageType Type;
        public bool Permanent;
        public bool Vital;
        public bool DisplayInternalUI;
        public string InstalledSize;
        public string ProductCode;
        public string UpgradeCode;
        public string Version;
        public string InstallCondition;
        public PackageFeature[] PackageFeatures;
        public ExternalMsiActionsData ExternalMsiActions;
        /// <summary>
        /// Starts empty, and its keys are compared case-sensitively by the default string comparer.
        /// </summary>
        public Dictionary<string, string> ExternalMsiPropertyValue = new Dictionary<string, string>();
        public string ShortcutValue = "No";
        public string DefGlobalProductName;
        public bool IsFeatures;
        public long PayloadSize;
        public string CachedPath;
        public string ProductRegistryEntry;
        public string LastUsedSource;
        // Имя пакета
        public string PackageName;
        public string InstallLocation;
        public bool Upgrade;

        /// <summary>
        /// Readonly, so this instance is never replaced. Keys ignore case, so "Svc" and "SVC" reach
        /// the same list.
        /// </summary>
        public readonly Dictionary<string, List<string>> ServiceFeature = 
            new Dictionary<string, List<string>>(System.StringComparer.InvariantCultureIgnoreCase);
    }
}
