using System;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;
using Microsoft.Tools.WindowsInstallerXml;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
    /// <summary>
    /// Reading information about software from XPathNavigator.
    /// </summary>
    internal sealed class BundleSingleXmlNode : BaseExtractorInfoSingleXmlNode
    {
        /// <summary>
        /// Template for collecting  information about software.
        /// </summary>
        private const string XPath = "/p:BootstrapperApplicationData/p:WixBundleProperties";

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
        /// Text of the error occurred during software data reading.
        /// </summary>
        private static string FailedExtractBundleInfoErrorMessage
        {
            get { return Defines.GetLocalizedString("FailedExtractBundleInfoErrorMessage"); }
        }

        /// <summary>
        /// Reading information about software from XPathNavigator.
        /// </summary>
        /// <param name="xmlNode">xml-file structure.</param>
        /// <param name="bundle">The Wix structure.</param>
        private static void FillBundleInfoFromXml(XPathNavigator xmlNode, Bundle bundle)
        {
            // Raised when the file has no WixBundleProperties node, so a file without it cannot
            // produce a Bundle.
            if (xmlNode == null)
            {
                throw new ArgumentNullException("xmlNode", FailedExtractBundleInfoErrorMessage);
            }
            
            YesNoType perMachine = xmlNode.GetYesNoAttribute("PerMachine");
            string displayName = xmlNode.GetAttribute("DisplayName");
            string id = xmlNode.GetAttribute("Id");
            string logPathVariable = xmlNode.GetAttribute("LogPathVariable");

            // An absent or unparsable attribute counts as per-user, the same as an explicit no.
            bundle.PerMachine = perMachine.IsSet() && perMachine == YesNoType.Yes;
            // Missing attributes leave the fields null, so callers must handle a bundle with no
            // name or id.
            displayName.SetIfNotDefault(v => bundle.DisplayName = v, null);
            id.SetIfNotDefault(v => bundle.Id = v, null);
            logPathVariable.SetIfNotDefault(v => bundle.LogPathVariable = v, null);
        }

        /// <summary>
        /// Create info class about software.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <returns>Current node iterator.</returns>
        public Bundle CreateBundleModel(XPathNavigator root)
        {
            Bundle bundle = new Bundle();

            XPathNavigator node = GetNode(root);
            FillBundleInfoFromXml(node, bundle);

            return bundle;
        }
    }
}
