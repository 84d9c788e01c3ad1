using System.Collections.Generic;
using InstallerAPI.Enumeration;

namespace InstallerAPI.Common
{
    /// <summary>
    /// The installer's command line: the options the user passed, as keys (case-insensitive) with
    /// their values, and the flags read from them.
    /// </summary>
    public interface ICommandLine
    {
        Dictionary<string, string> Cmdline { get; }

        string this[string key] { get; }

        bool ContainsKey(string key);

        bool SaveUserData { get; set; }

        bool Autoreboot { get; set; }

        bool DowngradeApproved { get; set; }

        bool SkipCheckingInCompability { get; set; }

        InstallerStates InstallerState { get; }

        /// <summary>
        /// Fills the packages and features chosen with -p/-f for a silent run.
        /// </summary>
        void CheckCmdLineForPackageAndFeatures(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage);

        /// <summary>
        /// -pc with -f: changes the silent selection of the packages named (install only).
        /// </summary>
        void CheckCmdLineForPackageChangesAndFeatures(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage, Dictionary<string, bool> actualPackages, ChosenPath chosenPath);
    }
}
