/*
 * Bit flags in which None is 0x01, not 0, so All (1|2|4|8 = 0x0F) includes None.
 */
using System;

namespace InstallerUI.InstallProcess.PackageActions
{
    [Flags]
    internal enum AssignedActionKind
    {
        None = 0x01,
        SystemComponent = 0x02,
        CheckCache = 0x04,
        Rename = 0x08,

        All = SystemComponent | CheckCache | Rename | None
    }
}
