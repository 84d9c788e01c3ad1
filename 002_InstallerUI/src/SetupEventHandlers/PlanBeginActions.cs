using System;
using System.Collections.Generic;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.SetupEventHandlers.Interfaces;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI.SetupEventHandlers
{
    /// <summary>
    /// The steps of the window's PlanBegin, for the path, display and action the plan was started
    /// with. In silent mode (Display.None) it makes the selection the tree makes otherwise.
    /// </summary>
    public sealed class PlanBeginActions : IPlanBeginActions
    {
        private readonly IEngineWrapper _engine;
        private readonly ICommandLine _cmdline;
        private readonly ChosenPath _chosenPath;
        private readonly Display _display;
        private readonly LaunchAction _action;

        public PlanBeginActions(IEngineWrapper engine, ICommandLine cmdline, ChosenPath chosenPath, Display display, LaunchAction action)
        {
            _engine = engine;
            _cmdline = cmdline;
            _chosenPath = chosenPath;
            _display = display;
            _action = action;
        }

        /// <summary>
        /// Logs the OS and whether the incompatibility checks are skipped (-SkipCheckingInCompability).
        /// </summary>
        public void CheckOsIncompatibilityProperty()
        {
            _engine.LogVerbose($"[{nameof(CheckOsIncompatibilityProperty)}]: OS {Environment.OSVersion.Version}, skip checking incompatibility: {_cmdline.SkipCheckingInCompability}.");
        }

        /// <summary>
        /// Silent selection: -p/-f, read again from the command line, is taken as it is; otherwise the
        /// default set, which -pc/-f changes. The Windows restrictions then exclude features.
        /// </summary>
        public void PlanBeginDisplayNone(
            IMsiGraph graph,
            Dictionary<string, Dictionary<string, bool>> usedComponents,
            Dictionary<string, Dictionary<string, FeatureState>> currentFeatures,
            Dictionary<string, bool> actualPackages,
            Dictionary<string, bool> somethingInstallInPackage,
            ILocDefaultSet locDefaultSet,
            IWindowsRestrictions windowsRestrictions)
        {
            if (_display != Display.None)
            {
                return;
            }
            if (!_cmdline.ContainsKey("-p"))
            {
                locDefaultSet.SetComponentsSilentInstall(graph, currentFeatures, usedComponents);
            }
            else
            {
                // The detection wrote the tree's first marks into the maps; -p/-f are the whole selection.
                usedComponents.Clear();
                somethingInstallInPackage.Clear();
                _cmdline.CheckCmdLineForPackageAndFeatures(usedComponents, somethingInstallInPackage);
            }
            _cmdline.CheckCmdLineForPackageChangesAndFeatures(usedComponents, somethingInstallInPackage, actualPackages, _chosenPath);
            windowsRestrictions.CheckSilentInstall(currentFeatures, usedComponents);
            _engine.LogVerbose("Silent set of components - " + JsonConvert.SerializeObject(usedComponents));
        }

        /// <summary>
        /// Uninstall started by the next bundle (-burnsilentuninstall): the upgrade codes that
        /// bundle installs, saved by it in TempSetOfPackagesGUIDs, are kept from removal.
        /// </summary>
        public void PlanBeginBurnSilentUninstall(ref List<string> nextPackages)
        {
            if (_action != LaunchAction.Uninstall || !_cmdline.ContainsKey("-burnsilentuninstall"))
            {
                return;
            }
            var guids = RegistryHelpers.GetRegistryValue32(RegeditPaths.LantevanProductsUbPath + _engine["GlobalUpgradeKey"] + @"\",
                RegeditPaths.LantevanProductsUbPathTemporarySetOfPackagesGuidsKey)?.ToString();
            nextPackages = (guids ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            _engine.LogVerbose("Packages of the next bundle - " + JsonConvert.SerializeObject(nextPackages));
        }

        /// <summary>
        /// Install and upgrade remove the MSI packages named in External_msi_actions before apply.
        /// </summary>
        public void PlanBeginRemoveExternalMsi(List<Package> externalMsiPackagesForActions, ref ExternalPackagesInformation externalMsiPackagesForActionsInformation)
        {
            if ((_chosenPath != ChosenPath.Install && _chosenPath != ChosenPath.Upgrade) || externalMsiPackagesForActions == null || externalMsiPackagesForActions.Count == 0)
            {
                return;
            }
            externalMsiPackagesForActionsInformation = new ExternalPackagesInformation(_engine, externalMsiPackagesForActions, ChosenPath.Remove, new MsiPropertyInformation());
        }

        /// <summary>
        /// Every feature of every package, keyed "PackageId_FeatureId": chosen when the selection
        /// marks it; will be installed when chosen, or when it is installed in a package this
        /// bundle upgrades; in silent mode the single dependencies add to it.
        /// </summary>
        public Dictionary<string, FeatureInformation> PlanBeginAnalyzeFeaturesFuture(
            Dictionary<string, Dictionary<string, bool>> usedComponents,
            Dictionary<string, Dictionary<string, FeatureState>> previousInstalledComponents,
            Dictionary<string, RelatedOperation> relatedPackageOperation,
            IUsefulData usefulData,
            IDependencies dependencies)
        {
            var states = new Dictionary<string, FeatureInformation>();
            foreach (var package in usefulData.PackageFeaturesList)
            {
                foreach (var feature in package.Value)
                {
                    bool? chosen = null;
                    if (usedComponents.TryGetValue(package.Key, out var packageComponents) && packageComponents.TryGetValue(feature, out var value))
                    {
                        chosen = value;
                    }
                    var upgraded = relatedPackageOperation.TryGetValue(package.Key, out var operation) && operation == RelatedOperation.MajorUpgrade
                        && previousInstalledComponents.TryGetValue(package.Key, out var previous) && previous.TryGetValue(feature, out var state) && state == FeatureState.Local;
                    states[package.Key + "_" + feature] = new FeatureInformation
                    {
                        FeatureChosenToInstall = chosen == true,
                        FeatureWillBeInstalled = upgraded ? true : chosen
                    };
                }
            }
            if (_display == Display.None)
            {
                dependencies.CheckSilent(states);
            }
            _engine.LogVerbose("Features future state - " + JsonConvert.SerializeObject(states));
            return states;
        }

        /// <summary>
        /// A package gets something to install when one of its features will be installed (the
        /// dependencies may add features of packages that had none).
        /// </summary>
        public void AfterCheckFeaturesFutureState(Dictionary<string, bool> somethingInstallInPackage, Dictionary<string, FeatureInformation> analyzedFeaturesFutureState, IUsefulData usefulData)
        {
            foreach (var package in usefulData.PackageFeaturesList)
            {
                if (package.Value.Any(feature => analyzedFeaturesFutureState.TryGetValue(package.Key + "_" + feature, out var info) && info.FeatureWillBeInstalled == true))
                {
                    somethingInstallInPackage[package.Key] = true;
                }
            }
        }
    }
}
