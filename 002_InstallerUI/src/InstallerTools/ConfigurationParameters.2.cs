/*
 * Configuration entry names. Several match literal keys used elsewhere, such as "Hidden_Packages"
 * in HiddenPackages, so renaming one here alone won't reach those.
 */
namespace InstallerUI.src.InstallerTools
{
    public static class ConfigurationParameters
    {
        public const string WindowsRestrictions = "Windows_Restrictions";
        public const string HiddenPackages = "Hidden_Packages";
        public const string RenamePackages = "Rename_Packages";
        public const string ExternalMsiActions = "External_msi_actions";
        public const string ExternalServiceActions = "External_service_actions";
        public const string CmdLineAdd = "Cmdline_add";
    }
}
