/*
 * Exposes a suspend mode and two per-bundle calls: LackNewMbaProcess, and DelayProceed, which
 * returns a Result given the recommended one.
 */
using InstallerUI.InstallPrepare;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions.Interfaces
{
    internal interface IMbaLackProcesses
    {
        MbaRetarderSuspendMode SuspendMode { get; }

        void LackNewMbaProcess(RelatedBundleInfo bundle);

        Result DelayProceed(RelatedBundleInfo bundle, Result recommendedResult);
    }
}
