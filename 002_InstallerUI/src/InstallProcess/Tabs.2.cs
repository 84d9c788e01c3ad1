/*
 * Identifiers for the installer's screens, stored as uint and numbered from 0 in declaration
 * order.
 */
namespace InstallerUI.src.InstallProcess
{
    public enum Tabs : uint
    {
        /// <summary>
        /// StartWindow is 0, the default value; inserting or reordering members shifts every later
        /// number.
        /// </summary>
        StartWindow,
        NeedReboot,
        Downgrade,
        IncompatibleSystem,
        IncompatibleDetected,
        CompatibilityTab,
        MainMenu,
        AdjustComp,
        Checkboxes,
        InstallProcess,
        FinalTabSuccess,
        FinalTabReboot,
        FinalTabCancel,
        FinalTabError,
        InstallProcessPaused,
        CancelInstallProcess,
        RollbackInstallProcess,
        InstallFinalActions,
        UpgradeFinalActions,
        RemoveFinalActions,
        RemoveTab,
        SilentInstall,
        IDSHSSettingsTab
    }
}
