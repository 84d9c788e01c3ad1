using System;

namespace InstallerUI.InstallProcess.PackageCommands
{
    /// <summary>
    /// Режимы выполнения приложения-загрузчика
    /// </summary>
    [Flags]
    public enum BootstrapperMode
    {
        /// <summary>
        /// None is 0x01, not zero. Each mode has its own bit and modes combine, for example Install
        /// | Modify = 0x102.
        /// </summary>
        None =                      0x01,
        Install =                   0x02,
        /// <summary>
        /// Each rollback mode has a bit separate from the forward mode it belongs to.
        /// </summary>
        RemoveInInstallRollback =   0x04,
        Upgrade =                   0x08,
        RemoveInUpgradeRollback =   0x10,
        Remove =                    0x20,
        InstallInRemoveRollback =   0x40,
        InstallInUpgradeRollback =  0x80,
        Modify =                    0x100,
        ModifyRollback =            0x200,
        Repair =                    0x400,
        /// <summary>
        /// Install of one package at a time, outside the engine's chain (restore of the packages).
        /// </summary>
        InstallOneByOne =           0x800
    }
}
