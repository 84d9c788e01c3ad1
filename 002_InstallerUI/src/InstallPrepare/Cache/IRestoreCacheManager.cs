/*
 * CreateTask takes restore information; RunAll takes a package list and returns a bool.
 */
using System.Collections.Generic;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallPrepare.Cache
{
    internal interface IRestoreCacheManager
    {
        void CreateTask(RestoreInformation info);

        bool RunAll(IList<Package> packages);
    }
}
