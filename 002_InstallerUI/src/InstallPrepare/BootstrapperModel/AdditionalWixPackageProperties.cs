/*
 * Records the Package and DEFGlobalProductName attributes of one AdditionalWixPackageProperties
 * element, as AdditionalWixPackageIteratorXmlNode builds it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Wix package internal information.
    /// </summary>
    internal sealed class AdditionalWixPackageProperties
    {
        public string Package;
        public string DEFGlobalProductName;
    }
}
