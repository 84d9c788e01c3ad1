using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
    /// <summary>
    /// Reading msi properties in wix packages from XPathNavigator collection.
    /// </summary>
    internal sealed class ExternalMsiIteratorXmlNode : BaseExtractorInfoIteratorXmlNode
    {
        /// <summary>
        /// Template for wix msi package properties from wix kit file.
        /// </summary>
        private const string XPath = "/p:BootstrapperApplicationData/p:ExternalMsiProperties";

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
        /// Create info class about msi packages properties.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <returns>a collection of internal information about msi packages properties.</returns>
        public IEnumerable<ExternalMsiProperties> CreateExternalMsiModels(XPathNavigator root)
        {
            // Evaluated lazily; each enumeration of the result runs the XPath query again.
            foreach (XPathNavigator extractExternalMsi in GetIterator(root))
            {
                ExternalMsiProperties msiModel = new ExternalMsiProperties();
                string package = extractExternalMsi.GetAttribute("Package");
                string property = extractExternalMsi.GetAttribute("Property");
                string value = extractExternalMsi.GetAttribute("Value");


                package.SetIfNotDefault(v => msiModel.Package = v, null);
                property.SetIfNotDefault(v => msiModel.Property = v, null);
                value.SetIfNotDefault(v => msiModel.Value = v, null);

                yield return msiModel;
            }
        }
    }
}
