using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
    /// <summary>
    /// Reading info about features of Wix packages from XPathNavigator.
    /// </summary>
    internal sealed class FeatureIteratorXmlNode : BaseExtractorInfoIteratorXmlNode
    {
        /// <summary>
        /// Template for collecting info about features of Wix packages.
        /// </summary>
        private const string XPath = "/p:BootstrapperApplicationData/p:WixPackageFeatureInfo";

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
        /// Text of the error occurred during package feature id reading.
        /// </summary>
        private static string FailedExtractPackageFeatureIdErrorMessage
        {
            get { return Defines.GetLocalizedString("FailedExtractPackageFeatureIdErrorMessage"); }
        }

        /// <summary>
        /// Create info class about features of Wix packages.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        public Dictionary<string, List<PackageFeature>> CreateFeaturesModel(XPathNavigator root)
        {
            // Groups features by owning package id, e.g. three nodes with Package="A" and one with
            // "B" give A→3 features and B→1, keeping file order within each list.
            var result = new Dictionary<string, List<PackageFeature>>();
            foreach (PackageFeature feature in InternalCreateFeatures(root))
            {
                // The dictionary uses the default ordinal comparer, so ids differing in case form
                // separate groups.
                if (!result.ContainsKey(feature.Id))
                {
                    result[feature.Id] = new List<PackageFeature>();
                }

                result[feature.Id].Add(feature);
            }

            return result;
        }

        /// <summary>
        /// Create info class about features of Wix packages.
        /// </summary>
        /// <param name="root">xml-file structure.</param>
        /// <returns>a collection of internal information about features of Wix packages.</returns>
        private IEnumerable<PackageFeature> InternalCreateFeatures(XPathNavigator root)
        {
            foreach (XPathNavigator extractPackageFeature in GetIterator(root))
            {
                var packageFeature = new PackageFeature();

                string packageId = extractPackageFeature.GetAttribute("Package");
                // A feature node without a Package attribute stops the whole read, since it could
                // not be grouped under any package.
                if (packageId == null)
                {
                    throw new ArgumentNullException("Package", FailedExtractPackageFeatureIdErrorMessage);
                }

                // The package id is stored as Id so grouping can key on it.
                packageFeature.Id = packageId;

                string feature = extractPackageFeature.GetAttribute("Feature");
                string size = extractPackageFeature.GetAttribute("Size");
                string parent = extractPackageFeature.GetAttribute("Parent");
                string title = extractPackageFeature.GetAttribute("Title");
                string description = extractPackageFeature.GetAttribute("Description");
                string display = extractPackageFeature.GetAttribute("Display");
                string level = extractPackageFeature.GetAttribute("Level");
                string directory = extractPackageFeature.GetAttribute("Directory");
                string attributes = extractPackageFeature.GetAttribute("Attributes");

                // Other attributes are optional and remain null when absent.
                feature.SetIfNotDefault(v => packageFeature.Feature = v, null);
                size.SetIfNotDefault(v => packageFeature.Size = v, null);
                parent.SetIfNotDefault(v => packageFeature.Parent = v, null);
                title.SetIfNotDefault(v => packageFeature.Title = v, null);
                description.SetIfNotDefault(v => packageFeature.Description = v, null);
                display.SetIfNotDefault(v => packageFeature.Display = v, null);
                level.SetIfNotDefault(v => packageFeature.Level = v, null);
                directory.SetIfNotDefault(v => packageFeature.Directory = v, null);
                attributes.SetIfNotDefault(v => packageFeature.Attributes = v, null);

                // Lazy: the exception above is thrown only when enumeration reaches the bad node.
                yield return packageFeature;
            }
        }
    }
}
