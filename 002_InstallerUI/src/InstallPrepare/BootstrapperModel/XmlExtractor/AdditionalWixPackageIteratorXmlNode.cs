using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
    /// <summary>
    /// Reading internal information about wix packages from XPathNavigator collection.
    /// </summary>
    internal sealed class AdditionalWixPackageIteratorXmlNode : BaseExtractorInfoIteratorXmlNode
    {
        /// <summary>
        /// Template for collecting internal information about wix packages from wix kit file.
        /// </summary>
        private const string XPath = "/p:BootstrapperApplicationData/p:AdditionalWixPackageProperties";

        /// <summary>
        /// Return node iterator.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <param name="namespaceManager"> namespace-manager.</param>
        /// <returns>Current node iterator.</returns>
        protected override XPathNodeIterator InternalGetIterator(XPathNavigator root, XmlNamespaceManager namespaceManager)
        {
            return root.Select(XPath, namespaceManager);
        }

        /// <summary>
        /// Create info class about wix packages.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <returns>a collection of internal information about wix packages.</returns>
        public IEnumerable<AdditionalWixPackageProperties> CreateWixPackagesModel(XPathNavigator root)
        {
            // Yields one entry per node lazily, so nothing is read until the caller enumerates the
            // result.
            foreach (XPathNavigator extractPackage in GetIterator(root))
            {
                AdditionalWixPackageProperties additionalWixPackageProperty = new AdditionalWixPackageProperties();
                string package = extractPackage.GetAttribute("Package");
                string globalProductName = extractPackage.GetAttribute("DEFGlobalProductName");
                
                // A missing attribute leaves the field null rather than failing; entries with no
                // Package are still returned.
                package.SetIfNotDefault(v => additionalWixPackageProperty.Package = v, null);
                globalProductName.SetIfNotDefault(v => additionalWixPackageProperty.DEFGlobalProductName = v, null);

                yield return additionalWixPackageProperty;
            }
        }
    }
}
