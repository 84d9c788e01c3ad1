/*
 * Returns the PackageCommands for one package given as a string and bool pair.
 */
using System.Collections.Generic;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public interface IPackageCommandsFactory
    {
        PackageCommands GetPackageCommands(KeyValuePair<string, bool> package);
    }
}
