/*
 * Holds one WixPackageFeatureInfo element as strings; FeatureIteratorXmlNode fills it and groups
 * these records by Id.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Information about wix package features.
    /// </summary>
    public sealed class PackageFeature
    {
        /// <summary>
        /// Owning package's Id, taken from the Package attribute.
        /// </summary>
        public string Id;
        public string Feature;
        public string Size;
        public string Parent;
        public string Title;
        public string Description;
        public string Display;
        public string Level;
        public string Directory;
        public string Attributes;
        /// <summary>
        /// Not set from the XML.
        /// </summary>
        public FeatureState State;
    }
}
