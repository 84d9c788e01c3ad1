/*
 * Picks the command set for one package from the path chosen at construction, passing along the
 * list of earlier packages. Each command class sets its commands in its constructor, so the object
 * returned is ready to use. Any path other than Remove, Edit and Repair falls back to install
 * commands.
 */
using System.Collections.Generic;
using InstallerAPI.Enumeration;

namespace InstallerUI.InstallProcess.PackageCommands
{
    public class PackageCommandsFactory : IPackageCommandsFactory
    {
        private readonly ChosenPath _chosenPath;

        private readonly IList<string> _prePackages;

        public PackageCommandsFactory(ChosenPath chosenPath, IList<string> prePackages)
        {
            _chosenPath = chosenPath;
            _prePackages = prePackages;
        }

        public PackageCommands GetPackageCommands(KeyValuePair<string, bool> package)
        {
            switch (_chosenPath)
            {
                case ChosenPath.Remove:
                    return new RemoveCommands(_prePackages, package);
                case ChosenPath.Edit:
                    return new ModifyCommands(_prePackages, package);
                case ChosenPath.Repair:
                    return new RepairCommands(_prePackages, package);
                // Every other ChosenPath value, including any added later, is handled as an
                // install.
                default:
                    return new InstallCommands(_prePackages, package);
            }
        }
    }
}
