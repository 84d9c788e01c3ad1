/*
 * String keys naming configuration parameters. Because they are const, each value is copied into
 * calling code at compile time. Changing one means rebuilding every assembly that uses it.
 */
namespace InstallerUI.InstallerTools
{
    public static class ConfigurationParameters
    {
        public const string WindowsRestrictions = "Windows_Restrictions";
        public const string HiddenPackages = "Hidden_Packages";
        public const string RenamePackages = "Rename_Packages";
        public const string ExternalMsiActions = "External_msi_actions";
        public const string ExternalServiceActions = "External_service_actions";
        public const string CmdLineAdd = "Cmdline_add";
        /// <summary>
        /// Three keys here begin with an underscore: _Dependencies, _Alerts and _InstallPath.
        /// </summary>
        public const string Dependencies = "_Dependencies";
        public const string Alerts = "_Alerts";
        public const string InstallPath = "_InstallPath";
        public const string EnableMbaLackProcess = "EnableMbaLackProcess";
        public const string CheckFeaturesIncompatibility = "FGV_CheckFeaturesIncompatibility";
    }
}
