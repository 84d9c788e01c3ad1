/*
 * Actions for the plan-begin stage. They cover an OS incompatibility check, the work done when no
 * UI is shown (DisplayNone), silent uninstall, removal of external MSI packages, and analysis of
 * future feature states. PlanBeginAnalyzeFeaturesFuture returns a map of FeatureInformation.
 * AfterCheckFeaturesFutureState accepts that map with the per-package install flags and
 * IUsefulData.
 */
using System.Collections.Generic;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerAPI.Enumeration;

namespace InstallerUI.SetupEventHandlers.Interfaces
{
    public interface IPlanBeginActions
    {
        void CheckOsIncompatibilityProperty();

        /// <summary>
        /// Receives the graph along with the ILocDefaultSet and IWindowsRestrictions instances, so
        /// defaults and restriction checks can run inside this one call.
        /// </summary>
        void PlanBeginDisplayNone(
            IMsiGraph graph,
            Dictionary<string, Dictionary<string, bool>> usedComponents,
            Dictionary<string, Dictionary<string, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState>> currentFeatures,
            Dictionary<string, bool> actualPackages,
            Dictionary<string/*Package_id*/, bool/*something_install_in_package*/> somethingInstallInPackage,
            ILocDefaultSet locDefaultSet,
            IWindowsRestrictions windowsRestrictions
            );

        /// <summary>
        /// nextPackages is passed by ref, so the implementation may replace the caller's list, not
        /// only change its contents.
        /// </summary>
        void PlanBeginBurnSilentUninstall(ref List<string/*Package_id*/> nextPackages);

        /// <summary>
        /// The information object is also passed by ref and may be replaced.
        /// </summary>
        void PlanBeginRemoveExternalMsi(List<Package> externalMsiPackagesForActions, ref ExternalPackagesInformation externalMsiPackagesForActionsInformation);

        void AfterCheckFeaturesFutureState(
            Dictionary<string/*Package_id*/, bool/*something_install_in_package*/> somethingInstallInPackage,
            Dictionary<string, FeatureInformation> analyzedFeaturesFutureState,
            IUsefulData usefulData
        );

        Dictionary<string, FeatureInformation> PlanBeginAnalyzeFeaturesFuture(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, Dictionary<string, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState>> previousInstalledComponents, Dictionary<string, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation> relatedPackageOperation, IUsefulData usefulData, IDependencies dependencies);
    }
}
