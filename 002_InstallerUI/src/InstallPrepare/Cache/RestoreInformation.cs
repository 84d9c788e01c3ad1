/*
 * Carries the data needed to restore one cached package: its cached path, its last used source, a
 * default location in the package cache, and the product code and package id that key the restore
 * tasks. The two public constructors copy these values from either package model. Neither
 * constructor sets BundlePath, so it must be assigned before the info passes the restore manager's
 * validation.
 */
using System;
using System.IO;
using System.Text;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallPrepare.Cache
{
    internal sealed class RestoreInformation
    {
        public RestoreInformation(Package package)
            : this(package.PackageName, package.CachedPath, package.LastUsedSource, package.ProductCode, package.Id, package.Version)
        {
        }

        public RestoreInformation(ExternalPackageCommand package)
            : this(package.PackageName, package.CachedPath, package.LastUsedSource, package.ProductCode, package.Id, package.Version)
        {
        }

        private RestoreInformation(
            string packageName, string cachedPath, string lastUsedSourcePackage,
            string productCode, string packageId, string version)
        {
            CachedPath = cachedPath;
            LastUsedSourcePackage = lastUsedSourcePackage;
            ProductCode = productCode;
            PackageId = packageId;
            PackageName = packageName;
            // Computed once here; later changes to ProductCode or PackageName do not update it,
            // because the property has no setter.
            DefaultSourcePackage = GetDefaultSourcePackage(productCode, packageName, version);
        }

        /// <summary>
        /// Left null by both constructors.
        /// </summary>
        public string BundlePath { get; set; }
        public string CachedPath { get; set; }

        public string LastUsedSourcePackage { get; set; }

        public string PackageName { get; set; }

        public string DefaultSourcePackage { get; }

        /// <summary>
        /// Changed only through SetLocalPackage.
        /// </summary>
        public string LocalPackage { get; private set; }

        public string PackageId { get; set; }
        public string ProductCode { get; set; }

        /// <summary>Use script for updating state in DeployPackage gui object before PlanInitialization.Perform.
        /// </summary>
        internal void SetLocalPackage(string localPackage)
        {
            LocalPackage = localPackage;
        }

        /// <summary>
        /// Example: product "{ab-12}", version "1.2" and package "p.msi" give
        /// CommonApplicationData\Package Cache\{AB-12}v1.2\p.msi. Braces are stripped and then
        /// re-added around the upper-cased code.
        /// </summary>
        internal static string GetDefaultSourcePackage(string productCode, string packageName, string version)
        {
            productCode = productCode?.Replace("{", string.Empty).Replace("}", string.Empty);
            var cacheFolderName = "{productCode}vversion".Replace("productCode", productCode?.ToUpperInvariant()).Replace("version", version);
            // If any of the three inputs is blank, the method logs an error and returns null. The
            // folder name built above is then not used.
            if (productCode.IsNotNullOrWhiteSpace() && packageName.IsNotNullOrWhiteSpace() && version.IsNotNullOrWhiteSpace())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache", cacheFolderName, packageName);

            Mef.GetService<IEngineWrapper>().LogError(
                "Error: GetDefaultSourcePackage some arguments is null: product " + productCode + " package " + packageName + " version " + version + ".");

            return null;
        }


        /// <summary>
        /// A multi-line, tab-aligned dump for verbose logs. DefaultSourcePackage is not included.
        /// </summary>
        public override string ToString()
        {
            var str = new StringBuilder();
            str.AppendLine("RestoreInformation:");
            str.AppendLine("\tPackageId:\t\t\t\t" + PackageId);
            str.AppendLine("\tBundlePath:\t\t\t\t" + BundlePath);
            str.AppendLine("\tProductCode:\t\t\t" + ProductCode);
            str.AppendLine("\tLastUsedSourcePackage:\t" + LastUsedSourcePackage);
            str.AppendLine("\tCachedPath:\t\t\t\t" + CachedPath);
            str.AppendLine("\tLocalPackage:\t\t\t" + LocalPackage);
            str.AppendLine("\tPackageName:\t\t\t" + PackageName);
            return str.ToString();
        }
    }
}
