/*
 * Plain data records for the installer UI: Package describes one bundle package, and
 * AdditionalWixPackageProperties links a package to a global product name. Package holds identity,
 * MSI details, features, payload size and per-package settings. It has no methods, so other code
 * fills and reads these fields.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using System;
using InstallerUI.src.ConfigActions;

namespace InstallerUI.src.InstallPrepare
{
    public class Package
    {
        public string Id;
        public string DisplayName;
        public string Description;
        public PackageType Type;
        public bool Permanent;
        public bool Vital;
        public bool DisplayInternalUi;
        public string InstalledSize;
        public string ProductCode;
        public string UpgradeCode;
        public string Version;
        public string InstallCondition;
        public PackageFeature[] PackageFeatures;
        public bool IsFeatures;
        public long PayloadSize;

        //Only for UpgradePack
        public string CachedPath;
        public string ProductRegistryEntry;
        public string DefGlobalProductName;
        public string LastUsedSource;
        //Only for MSI packages
        public string PackageName;
        public string InstallLocation;
        public bool Upgrade;

        /// <summary>
        /// Defaults to the string "No" rather than a bool.
        /// </summary>
        public string ShortcutValue = "No";
        public Dictionary<string, string> ExternalMsiPropertyValue = new Dictionary<string, string>();
        public ExternalMsiActionsData ExternalMsiActions;
        /// <summary>
        /// Keys compare case-insensitively, so "Main" and "main" are one entry; the other
        /// dictionaries here use the default case-sensitive comparer.
        /// </summary>
        public Dictionary<string, List<string>> ServiceFeature = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);
        public Dictionary<string, int> RollbackActions = new Dictionary<string, int>();
    }

    public class AdditionalWixPackageProperties
    {
        public string Package;
        public string DefGlobalProductName;
    }
}
