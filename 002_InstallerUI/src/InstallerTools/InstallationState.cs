/*
 * InstallationState tracks detection and apply progress; BootstrapperMode names each operation,
 * including rollback forms paired with install, upgrade, remove and modify.
 */
namespace InstallerUI.src.InstallerTools
{
    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Applying,
        Applied,
        Failed
    }

    public enum BootstrapperMode
    {
        None,
        Install,
        RemoveInInstallRollback,
        Upgrade,
        RemoveInUpgradeRollback,
        Remove,
        InstallInRemoveRollback,
        InstallInUpgradeRollback,
        Modify,
        ModifyRollback,
        Repair
    }
}
