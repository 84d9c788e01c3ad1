/*
 * FirstVisible and None both equal 0; All is 1|2|4 = 7, which excludes AllUserManaged (8).
 */
using System;

namespace InstallerUI.InstallerTools
{
    [Flags]
    internal enum TagMsiInstallContext
    {
        FirstVisible = 0,
        None = 0,
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
        All = 7,
        AllUserManaged = 8
    }
}
