/*
 * Registry key paths and single names, all relative to a hive chosen by the caller. Paths ending
 * in a backslash are prefixes that can take a subkey name appended directly. The others name one
 * key as they stand.
 */
namespace InstallerUI.InstallerTools
{
    public static class RegeditPaths
    {
        public const string SoftwarePath = @"SOFTWARE";
        public const string FandCPath = @"SOFTWARE\LanteVan\FeaturesAndComponents";
        public const string WindowsUninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Format string with one placeholder: string.Format(WindowsUninstallPathFormat, "Abc")
        /// gives the Uninstall path with "Abc" as its last subkey.
        /// </summary>
        public const string WindowsUninstallPathFormat = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}";
        public const string WindowsInstallerEntry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
        public const string RedistsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        public const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";
        public const string LantevanRegistryRoot = @"SOFTWARE\LanteVan";
        public const string LantevanExternalLinksPath = @"SOFTWARE\LanteVan\Setup\ExternalLinks\";
        public const string LantevanProductsPath = @"SOFTWARE\LanteVan\Setup\Products\";
        /// <summary>
        /// Nested chain: the products path lies under the setup key, and this one adds a further
        /// subkey below it.
        /// </summary>
        public const string LantevanProductsUbPath = @"SOFTWARE\LanteVan\Setup\Products\UnifiedBootstrapper\";
        public const string RunOncePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        public const string VeldetoSharedSec = @"SOFTWARE\LanteVan\VELDETOSharedSec";

        /// <summary>
        /// A single name, not a path.
        /// </summary>
        public const string DstUnpackingProgram = "DstUnpackingProgram"; 

        /// <summary>
        /// A short name prefix without any backslash, not a key path.
        /// </summary>
        public const string LantevanExternalLinksPathMask = "lantevan-";
        /// <summary>
        /// The names from here down are single segments with no separators, unlike the path
        /// constants above.
        /// </summary>
        public const string LantevanProductsUbPathDeskTopSnapshots = @"DeskTopSnapshots";
        public const string LantevanProductsUbPathSetOfPackagesKey = @"SetOfPackages";
        public const string LantevanProductsUbPathSetOfPackagesGuidsKey = @"SetOfPackagesGUIDs";
        public const string LantevanProductsUbPathTemporarySetOfPackagesGuidsKey = @"TempSetOfPackagesGUIDs";
        public const string LantevanProductsUbPathProductVersion = @"ProductVersion";
        public const string LantevanProductsUbPathDistributivePath = @"DistributivePath";
        public const string LantevanProductsUbPathInstallLocation = @"InstallLocation";
        public const string LantevanProductsUbPathNoRemove = @"NoRemove";
    }
}
