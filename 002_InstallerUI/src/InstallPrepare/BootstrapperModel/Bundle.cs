/*
 * Holds one parsed bundle: the WixBundleProperties attributes, the package array and the
 * LicenseInformation file name, all filled in by BootstrapperApplicationData.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Information about software.
    /// </summary>
    public sealed class Bundle
    {
        /// <summary>
        /// True only when the attribute is set and equals Yes.
        /// </summary>
        public bool PerMachine;
        public string DisplayName;
        public string Id;
        public string LogPathVariable;
        public Package[] Packages;
        public string LicenseFile;
    }
}
