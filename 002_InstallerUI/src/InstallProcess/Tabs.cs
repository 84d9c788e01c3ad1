/*
 * Screen identifiers with explicit uint values from 0 to 21 and no gaps. The four FinalTab values
 * sit together at 10 to 13. The three FinalActions values sit together at 17 to 19.
 */
namespace InstallerUI.InstallProcess
{
    public enum Tabs : uint
    {
        StartWindow = 0,
        NeedReboot = 1,
        Downgrade = 2,
        IncompatibleSystem = 3,
        IncompatibleDetected = 4,
        CompatibilityTab = 5,
        MainMenu = 6,
        AdjustComp = 7,
        Checkboxes = 8,
        InstallProcess = 9,
        FinalTabSuccess = 10,   
        FinalTabReboot = 11,    
        FinalTabCancel = 12,   
        FinalTabError = 13,   
        InstallProcessPaused = 14,   
        CancelInstallProcess = 15,
        RollbackInstallProcess = 16,
        InstallFinalActions = 17,
        UpgradeFinalActions = 18,
        RemoveFinalActions = 19,
        RemoveTab = 20,
        SilentInstall = 21                                                   
    }     
}   
