/*
 * Value names from Windows Uninstall registry entries, plus a SystemComponent value.
 */
namespace InstallerUI.InstallerTools
{
    internal static class InstallerConstants
    {
        public const string arpDisplayName = "DisplayName";
        public const string arpDisplayVersion = "DisplayVersion";
        public const string arpPublisher = "Publisher";
        public const string arpSystemComponent = "SystemComponent";
        public const string arpModifyPath = "ModifyPath";
        public const string arpUninstallString = "UninstallString";

        public const string ArpEstimatedSize = "EstimatedSize";
        /// <summary>
        /// SystemComponent set to 0 leaves an Uninstall entry listed in Programs and Features,
        /// while 1 hides it.
        /// </summary>
        public const int arpNonSystemComponentValue = 0;
    }
}
