using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
    /// <summary>
    /// Reading software license from XPathNavigator.
    /// </summary>
    internal sealed class LicenseInfoSingleXmlNode : BaseExtractorInfoSingleXmlNode
    {
        /// <summary>
        /// Template for collecting software license.
        /// </summary>
        private const string XPath = "/p:BootstrapperApplicationData/p:LicenseInformation";

        /// <summary>
        /// Return node iterator.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <param name="namespaceManager"> namespace-manager.</param>
        /// <returns>Current node iterator.</returns>
        protected override XPathNavigator InternalGetNode(XPathNavigator root, XmlNamespaceManager namespaceManager)
        {
            return root.SelectSingleNode(XPath, namespaceManager);
        }

        /// <summary>
        /// Read software license.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <returns>The name of an xml file containing the system license.</returns>
        public string GetLicenseFileName(XPathNavigator root)
        {

            // If the file has no LicenseInformation node, this is null and GetAttribute returns null.
            var xmlNode = GetNode(root);
            return xmlNode.GetAttribute("LicenseFile");
        }
    }
}
