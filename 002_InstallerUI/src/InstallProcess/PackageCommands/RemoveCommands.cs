/*
 * Chooses the commands for the remove path. A package is removed, with InstallInRemoveRollback as
 * its rollback, only when it is already in prePackages and its flag is false.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public class RemoveCommands : PackageCommands, IAddPackageCommands
    {
        public RemoveCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            AddCommands(prePackages, package);
        }

        public void AddCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            // For example, an Id present in the list with the flag set to true keeps None for both
            // commands.
            if (prePackages.Contains(package.Key) && !package.Value)
            {
                ForwardCommand = BootstrapperMode.Remove.ToString();
                RollbackCommand = BootstrapperMode.InstallInRemoveRollback.ToString();
            }
        }
    }
}
