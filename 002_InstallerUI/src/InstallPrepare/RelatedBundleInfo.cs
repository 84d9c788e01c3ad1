/*
 * Captures what the bootstrapper engine reports about one related bundle, together with the
 * upgrade code it was detected under. Callers can also record a requested state for the bundle.
 */
using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare
{
    sealed class RelatedBundleInfo
    {
        public RelatedBundleInfo(string upgradeCode, DetectRelatedBundleEventArgs args)
        {
            UpgradeCode = upgradeCode;
            ProductCode = args.ProductCode;
            Version = args.Version;
            Relation = args.RelationType;
            RecommendedOperation = args.Operation;
        }
        
        public string UpgradeCode { get; }

        public string ProductCode { get; }

        public Version Version { get; }

        public RelationType Relation { get; }

        public RelatedOperation RecommendedOperation { get; }

        /// <summary>
        /// This is the only settable member. All others are fixed at construction from the
        /// detection event.
        /// </summary>
        public RequestState State { get; set; }

        /// <summary>
        /// The path is rebuilt on every read: the common application data folder, then Package
        /// Cache, the product code and Boot.exe.
        /// </summary>
        public string ExpectedPackage => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Package Cache", ProductCode, "Boot.exe");
    }
}
