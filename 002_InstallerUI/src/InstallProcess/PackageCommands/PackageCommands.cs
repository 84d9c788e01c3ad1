/*
 * Holds a package's forward and rollback command names, which default to None.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public class PackageCommands
    {
        public string ForwardCommand { get; set; } = BootstrapperMode.None.ToString();

        public string RollbackCommand { get; set; } = BootstrapperMode.None.ToString();
    }
}
