/*
 * Adds commands for one package, given as a string and bool pair, using the prePackages list.
 */
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public interface IAddPackageCommands
    {
        void AddCommands(IList<string> prePackages, KeyValuePair<string, bool> package);
    }
}
