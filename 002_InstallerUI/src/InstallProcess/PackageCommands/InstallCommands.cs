/*
 * Chooses the commands for the install path. When the flag in the pair's Value is true, a package
 * whose Key is already in prePackages gets Upgrade, and any other package gets Install, each with
 * its own rollback. When the flag is false, both commands stay at the None defaults.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public class InstallCommands : PackageCommands, IAddPackageCommands
    {
        public InstallCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            AddCommands(prePackages, package);
        }

        public void AddCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            if (package.Value)
            {
                if (prePackages.Contains(package.Key))
                {
                    // A package that is already in the list is upgraded, and its rollback removes
                    // it within the upgrade rollback.
                    ForwardCommand = BootstrapperMode.Upgrade.ToString();
                    RollbackCommand = BootstrapperMode.RemoveInUpgradeRollback.ToString();
                }
                else
                {
                    ForwardCommand = BootstrapperMode.Install.ToString();
                    RollbackCommand = BootstrapperMode.RemoveInInstallRollback.ToString();
                }
            }
        }
    }
}
