/*
 * Chooses the commands for the repair path. Only a package that is in prePackages and has its flag
 * set to true gets Repair.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public class RepairCommands : PackageCommands, IAddPackageCommands
    {
        public RepairCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            AddCommands(prePackages, package);
        }

        public void AddCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            if (prePackages.Contains(package.Key) && package.Value)
            {
                ForwardCommand = BootstrapperMode.Repair.ToString();
                // A repair has no rollback command, so this stays at None.
                RollbackCommand = BootstrapperMode.None.ToString();
            }
        }
    }
}
