using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Msi package properites in wix package.
    /// </summary>
    internal sealed class ExternalMsiProperties
    {
        /// <summary>
        /// Names the package the property is applied to; the same package may appear in several
        /// entries.
        /// </summary>
        public string Package;
        public string Property;
        public string Value;
    }
}
