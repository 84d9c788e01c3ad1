using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    /// <summary>
    /// Chooses the commands for the edit path. When the flag is true, a package already in
    /// prePackages gets Modify with ModifyRollback, while a package not yet in the list is
    /// installed, and its rollback removes it. When the flag is false, both commands stay at None.
    /// </summary>
    public class ModifyCommands : PackageCommands, IAddPackageCommands
    {
        public ModifyCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            AddCommands(prePackages, package);
        }

        public void AddCommands(IList<string> prePackages, KeyValuePair<string, bool> package)
        {
            if (package.Value)
            {
                if (prePackages.Contains(package.Key))
                {
                    ForwardCommand = BootstrapperMode.Modify.ToString();
                    RollbackCommand = BootstrapperMode.ModifyRollback.ToString();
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
