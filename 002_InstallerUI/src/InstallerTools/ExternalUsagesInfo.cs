/*
 * Bundles an engine wrapper, one package id and lookup tables of external links into one read-only
 * object, so they can be passed around as a single value; every property is set once in the
 * constructor and has no setter.
 */
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Usefull information about packages or install 
    /// </summary>
    public class ExternalUsagesInfo
    {
        public ExternalUsagesInfo(IEngineWrapper engine, string packageId, Dictionary<string, string[]> externalLinks,
            IUsefulData usefulData, Dictionary<string, string[]> externalUnifiedBootstrappersInfo, List<Package> allPreinstalledPackages)
        {
            Engine = engine;
            PackageId = packageId;
            ExternalLinks = externalLinks;
            UsefulData = usefulData;

            ExternalUnifiedBootstrappersInfo = externalUnifiedBootstrappersInfo;
            AllPreinstalledPackages = allPreinstalledPackages;
        }

        /// <summary>
        /// Chains to the full constructor with null for UsefulData,
        /// ExternalUnifiedBootstrappersInfo and AllPreinstalledPackages, so code reading those
        /// three must handle null.
        /// </summary>
        public ExternalUsagesInfo(IEngineWrapper engine, string packageId, Dictionary<string, string[]> externalLinks)
            : this(engine, packageId, externalLinks, null, null, null)
        {
        }

        public IEngineWrapper Engine { get; }
        public IUsefulData UsefulData { get; }

        public string PackageId { get; }

        public Dictionary<string, string[]> ExternalLinks { get; }

        public Dictionary<string, string[]> ExternalUnifiedBootstrappersInfo { get; }

        public List<Package> AllPreinstalledPackages { get; }
    }
}
