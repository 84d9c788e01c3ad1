/*
 * Handles the bootstrapper's detection and planning stages for the main window: it records how
 * each related MSI package was detected, collects feature and product information about installed
 * and external packages, picks a launch action for silent runs and then adjusts each planned
 * package, feature and related bundle. Detection handlers fill shared state such as
 * _externalPackages, _oldVersion, _downgradeValue and _previousInstalledComponents, which the plan
 * handlers read later. RunInstallationFlow blocks until _detectFinished is signalled and then
 * plans with _chosenPlanAction. PlanBegin must run before PlanMsiFeature, because it builds
 * _analyzedFeaturesFutureState. PlanPackageBegin creates the per-package entry in
 * _finalPlanedComponents that PlanMsiFeature then fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using InstallerAPI.ContentContract;
using InstallerAPI.Enumeration;
using InstallerAPI.Events;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallProcess.PackageActions;
using InstallerUI.Msi;
using InstallerUI.ModalWindows.Messaging.Events;
using Newtonsoft.Json;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;
using BootstrapperModel = InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI
{
    public partial class MainWindow : Window
    {
        private bool DirtyDowngradeCrutch(Version foundVersion)
        {
            try
            {
                // A missing or empty LetDowngradeTo returns false before any version is parsed, so
                // unset variables never reach the catch block.
                string letDowngradeToStr = _engine.Contains("LetDowngradeTo") ? _engine["LetDowngradeTo"] : "";
                if (string.IsNullOrEmpty(letDowngradeToStr))
                    return false;

                Version downgradeTo = Version.Parse(letDowngradeToStr);
                Version selfVersion = Version.Parse(_engine["Version"]);
                // Without LetDowngradeVer the second half of the test compares the own version
                // with itself and always passes, so only foundVersion decides.
                Version downgradeVer = _engine.Contains("LetDowngradeVer")
                    ? Version.Parse(_engine["LetDowngradeVer"])
                    : selfVersion;
                _engine.Log(LogLevel.Verbose, $"System.Version {nameof(selfVersion)} ({JsonConvert.SerializeObject(selfVersion)})");
                _engine.Log(LogLevel.Verbose, $"System.Version {nameof(foundVersion)} ({JsonConvert.SerializeObject(foundVersion)})");
                _engine.Log(LogLevel.Verbose, $"System.Version {nameof(downgradeTo)} ({JsonConvert.SerializeObject(downgradeTo)})");
                _engine.Log(LogLevel.Verbose, $"System.Version {nameof(downgradeVer)} ({JsonConvert.SerializeObject(downgradeVer)})");

                if (downgradeTo.Major == foundVersion.Major
                    && downgradeTo.Minor == foundVersion.Minor
                    && downgradeTo.Build == foundVersion.Build
                    && downgradeVer.Major == selfVersion.Major
                    && downgradeVer.Minor == selfVersion.Minor
                    && downgradeVer.Build == selfVersion.Build)
                {
                    _engine.Log(LogLevel.Verbose, $"Let Downgrade {foundVersion} -> ${selfVersion}");
                    return true;
                }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                // Only exceptions accepted by IsOverallHandledException end up here, for example a
                // malformed version string; they are logged and the method falls through to false.
                // Any other exception propagates to the caller.
                _engine.Log(LogLevel.Error, ex.Message ?? "");
            }

            return false;
        }

        /// <summary>
        /// For the main package a downgrade only sets _downgradeValue, which later stops
        /// DetectRelatedMsiPackageDowngradeApproved from choosing MajorUpgrade or Install. Every
        /// other package is kept out of upgrade and queued in _externalPackages.
        /// </summary>
        private void DetectRelatedMsiPackageDowngrade(DetectRelatedMsiPackageEventArgs ea, ref BootstrapperModel.Package package)
        {
            _engine.Log(LogLevel.Verbose, "DetectRelatedMsiPackage - downgrade actions");
            _engine.Log(LogLevel.Verbose, "Package - " + ea.PackageId + " value - " + _engine[ea.PackageId]);
            if (_engine.IsMainPackage(package.Id))
            {
                _downgradeValue = true;
            }
            else
            {
                _engine.Log(LogLevel.Verbose, "There is installed package in system - " + ea.PackageId + " with higher version");
                package.Upgrade = false;
                _externalPackages.Add(package);
            }
        }

        /// <summary>
        /// Every package seen here is marked for upgrade and queued in _externalPackages. The main
        /// package may switch the operation to MajorUpgrade and records the related version.
        /// </summary>
        private void DetectRelatedMsiPackageDowngradeApproved(DetectRelatedMsiPackageEventArgs ea, ref BootstrapperModel.Package package)
        {
            _engine.Log(LogLevel.Verbose, "DetectRelatedMsiPackage - upgrade actions in downgrade ignoring");
            package.Upgrade = true;
            _externalPackages.Add(package);
            if (_engine.IsMainPackage(package.Id))
            {
                // A downgrade flag set earlier by the main package keeps the operation from
                // becoming MajorUpgrade.
                if (!_downgradeValue)
                {
                    _currentOperation = RelatedOperation.MajorUpgrade;
                }

                if (string.IsNullOrEmpty(_oldVersion))
                {
                    _oldVersion = ea.Version.Major + "." + ea.Version.Minor + "." + ea.Version.Build + "." + ea.Version.Revision;
                }
            }
            else if (!_downgradeValue && _currentOperation != RelatedOperation.MajorUpgrade && _stateValue != InstallationState.Modify)
            {
                // A non-main package moves the operation to Install only when no downgrade, major
                // upgrade or Modify state is present, so a MajorUpgrade already set by the main
                // package is never lowered.
                _currentOperation = RelatedOperation.Install;
            }
        }

        private void DetectRelatedMsiPackageNone(DetectRelatedMsiPackageEventArgs ea, ref BootstrapperModel.Package package)
        {
            _engine.Log(LogLevel.Verbose, "Nothing to do");
            // Upgrade is cleared only for packages with a recorded operation other than Downgrade;
            // packages without a record keep their current Upgrade value.
            if (_relatedPackageOperation.ContainsKey(ea.PackageId) && _relatedPackageOperation[ea.PackageId] != RelatedOperation.Downgrade)
            {
                package.Upgrade = false;
            }
        }

        private void GetInformationFromDetectedPackage(ref BootstrapperModel.Package package)
        {
            // Reads the product and feature data for the package, then copies each feature's state
            // into _previousInstalledComponents by package id and feature name. The inner
            // dictionary is created only once the first feature is found, so a package without
            // features gets no entry, and a repeated feature name keeps the last state.
            _engine.GetInformationAboutMsi(ref package);
            foreach (var packageFeature in package.PackageFeatures)
            {
                if (!_previousInstalledComponents.ContainsKey(package.Id))
                {
                    _previousInstalledComponents[package.Id] = new Dictionary<string, FeatureState>();
                }
                _previousInstalledComponents[package.Id][packageFeature.Feature] = packageFeature.State;
            }
        }

        private void DetectCompleteCollectInformationAboutPackages()
        {
            // Without the id-to-code maps nothing can be resolved, so the UI closes with exit code
            // 350 and nothing is collected.
            if (_usefulData == null)
            {
                _engine.LogError("[DetectCompleteCollectInformationAboutPackages]: object with type IUsefulData is wrong.");
                interactionService.CloseUIAndExit(350);
                return;
            }

            // Builds fresh package objects that carry only the Id and the mapped ProductCode, then
            // fills them from the installed MSI data.
            foreach (BootstrapperModel.Package presentPackage in _allPreinstalledPackagesTemp)
            {
                BootstrapperModel.Package package = new BootstrapperModel.Package
                {
                    Id = presentPackage.Id
                };
                // The null-conditional with "?? false" treats a missing IdToProductCode map as "no
                // code". Packages already present in _previousInstalledComponents are skipped, so
                // they are not queried and added again.
                if ((_usefulData.IdToProductCode?.ContainsKey(package.Id) ?? false) && !_previousInstalledComponents.ContainsKey(package.Id))
                {
                    package.ProductCode = _usefulData.IdToProductCode.GetValueOrDefault(package.Id);

                    GetInformationFromDetectedPackage(ref package);
                    _allPreinstalledPackages.Add(package);
                }
            }

            // This second pass sets UpgradeCode on every entry of _allPreinstalledPackages,
            // including entries added before this method ran.
            foreach (BootstrapperModel.Package package in _allPreinstalledPackages)
            {
                if (_usefulData.IdToUpgradeCode.ContainsKey(package.Id))
                {
                    package.UpgradeCode = _usefulData.IdToUpgradeCode[package.Id];
                }
            }

            _engine.Log(LogLevel.Verbose, "All installed packages - " + JsonConvert.SerializeObject(_allPreinstalledPackages));
        }

        private void GetInformationAboutExternalMsiActions()
        {
            // A null or empty action list returns early, so CopyCache is not called.
            if (_externalMsiActions?.Data == null || _externalMsiActions.Data.Count == 0)
                return;

            _engine.Log(LogLevel.Verbose, "Looking information for external msi actions");
            foreach (ConfigActions.ExternalMsiActionsData package in _externalMsiActions.Data)
            {
                // Configured actions whose upgrade code resolves to no installed product are
                // skipped; only the installed ones are described and kept for later removal in
                // PlanBegin.
                _engine.GetProductCodeByUpgradeCode(package.UpgradeCode, out string productCode, 0);
                if (!string.IsNullOrEmpty(productCode))
                {
                    BootstrapperModel.Package externalMsiPackage = new BootstrapperModel.Package
                    {
                        Id = package.Id,
                        ProductCode = productCode,
                        UpgradeCode = package.UpgradeCode
                    };
                    _engine.GetInformationAboutMsi(ref externalMsiPackage);
                    _engine.Log(LogLevel.Verbose, "information about " + productCode + " : " + JsonConvert.SerializeObject(externalMsiPackage));
                    // The configuration entry is attached to the package so that later steps know
                    // which external action it belongs to.
                    externalMsiPackage.ExternalMsiActions = package;
                    _externalMsiPackagesForActions.Add(externalMsiPackage);
                }
            }

            CopyCache(_externalMsiPackagesForActions, true, false);
        }

        private void CompatibilityCheckingNotUninstall()
        {
            // The analysis writes its result into _xmlData through the ref argument; the critical
            // flag checked below comes from that result.
            Tools.CompatibilityAnalyze(_engine, ref _xmlData, _cmdline);

            _engine.LogVerbose($"Result of compatibility analyze in silent mode: {JsonConvert.SerializeObject(_xmlData.Xmldata)}");
            if (_xmlData.CriticalCompatibilityDetected)
            {
                _engine.LogVerbose($"Critical incompatibility detected! Installation will be canceled.");
                // On a critical incompatibility the exit code is computed first, so CloseUIAndExit
                // receives the analyzed value rather than the previous one.
                AnalyzeExitCode();
                interactionService.CloseUIAndExit(_exitCode);
            }
            else
            {
                CompatibilityEndedNonInteractive();
            }
        }

        private void CompatibilityEndedNonInteractive()
        {
            // When compatibility checking is skipped, the downgrade and reboot windows are not set
            // up, but planning still proceeds.
            if (!_cmdline.SkipCheckingInCompability)
            {
                InitDowngradeWindow(nameof(CompatibilityEndedNonInteractive));
                // The reboot window is set up only when the current tab index is 0.
                if (_currentTab.Tab == 0)
                {
                    InitRebootWindow();
                }
            }

            InvokeSilentPlan();
        }

        private void InvokeSilentPlan()
        {
            // A non-zero exit code, for example from an earlier failure, suppresses automatic
            // planning entirely.
            if (_exitCode == 0)
            {
                _engine.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");
                switch (_bootstrapper.Command.Action)
                {
                    case LaunchAction.Uninstall:
                        RaisePlanSilentFlowEvent(LaunchAction.Uninstall);
                        break;
                    case LaunchAction.Repair:
                        RaisePlanSilentFlowEvent(LaunchAction.Repair);
                        break;
                    case LaunchAction.Modify:
                        RaisePlanSilentFlowEvent(LaunchAction.Modify);
                        break;
                    // Any other action, including Install, Help and Layout, is planned as Install;
                    // for example Help results in an Install plan.
                    default:
                        RaisePlanSilentFlowEvent(LaunchAction.Install);
                        break;
                }
            }
        }

        private void PlanSilentInstallationFlow(int eStatus)
        {
            // The silent-uninstall switch takes priority over the status, so it is honoured even
            // when eStatus is negative, and it forces the Remove path.
            if (_cmdline.ContainsKey("-burnsilentuninstall"))
            {
                _engine.Log(LogLevel.Verbose, "Invoking automatic plan for uninstall");
                _chosenPath = ChosenPath.Remove;
                RaisePlanSilentFlowEvent(LaunchAction.Uninstall);
                return;
            }

            if (eStatus < 0)
                return;

            // Help skips compatibility checks and goes straight to InvokeSilentPlan, whose default
            // branch turns it into an Install plan.
            if (LaunchAction.Help == _bootstrapper.Command.Action)
            {
                _cmdline.SkipCheckingInCompability = true;
                InvokeSilentPlan();
                return;
            }

            // With a full display nothing is planned here; every other display mode starts the
            // silent plan after detection.
            if (_bootstrapper.Command.Display != Display.Full)
            {
                DetectCompleteEngineStartSilentPlan();
            }
        }

        /// <summary>
        /// Keeps only the latest requested action. A change is logged only when an action other
        /// than the default (Unknown) was already stored.
        /// </summary>
        private void OnSilentPlanFlowAction(object sender, LaunchAction e)
        {
            if (_chosenPlanAction != default)
            {
                _engine.LogVerbose($"Plan silent flow {_chosenPlanAction} -> {e}");
            }

            _chosenPlanAction = e;
        }

        internal void RunInstallationFlow()
        {
            // Blocks the calling thread until detection signals _detectFinished, so
            // _chosenPlanAction and _chosenPath reflect the detection results.
            _detectFinished.WaitOne();
            switch (_chosenPlanAction)
            {
                // Unknown means no action was chosen, so no plan is started.
                case LaunchAction.Unknown:
                    _engine.LogVerbose($"[{nameof(RunInstallationFlow)}]: plan is {_chosenPlanAction:G}.");
                    return;
                default:
                    _engine.LogVerbose($"[{nameof(RunInstallationFlow)}]: no extra actions for {_chosenPlanAction:G}.");
                    // Only an Install path paired with a different action is remapped; for example
                    // Uninstall turns the path into Remove, and Modify turns it into Edit.
                    if (_chosenPath == ChosenPath.Install && _chosenPlanAction != LaunchAction.Install)
                    {
                        ChosenPath choosenToNewValue = _chosenPath;
                        switch (_chosenPlanAction)
                        {
                            case LaunchAction.Uninstall:
                                choosenToNewValue = ChosenPath.Remove;
                                break;
                            case LaunchAction.Modify:
                                choosenToNewValue = ChosenPath.Edit;
                                break;
                            case LaunchAction.Repair:
                                choosenToNewValue = ChosenPath.Repair;
                                break;
                            // Actions without a mapping, such as Layout, keep the current path and
                            // are only logged.
                            default:
                                _engine.LogVerbose($"Undefined chosen path for flow action {_chosenPlanAction}.");
                                break;
                        }

                        _engine.LogVerbose($"Change finally chosen path {_chosenPath} -> {choosenToNewValue}");                        
                        _chosenPath = choosenToNewValue;
                    }

                    try
                    {
                        OnContentRendered(EventArgs.Empty);
                        // OpenInstallProcess receives both the content-finished handler and a
                        // lambda; each of them calls Plan with the same _chosenPlanAction.
                        OpenInstallProcess(OnContentProcessingFinishedAuto, () =>
                        {
                            _engine.LogVerbose($"Invoke plan with action {_chosenPlanAction}");
                            _engine.Plan(_chosenPlanAction);
                        });
                    }
                    catch (Exception e) when (e.IsOverallHandledException())
                    {
                        // Handled exceptions are logged and then rethrown, so the caller still
                        // sees the failure.
                        e.HandleException(_engine, nameof(RunInstallationFlow));
                        throw;
                    }

                    break;
            }
        }

        private void OnContentProcessingFinishedAuto(object sender, ContentProcessingFinishedEventArgs e)
        {
            ((IContentExtension)sender).ContentProcessingFinished -= OnContentProcessingFinishedAuto;
            // When the base check reports that processing should stop, no plan is made. An
            // interactive cancel that did not come from the user re-subscribes the handler so that
            // the next finish can still plan.
            if (OnContentProcessingFinishedBase(e))
            {
                if (e.Cancel && !interactionService.IsRunningSilent() && !CancelFromUser)
                {
                    ((IContentExtension)sender).ContentProcessingFinished += OnContentProcessingFinishedAuto;
                }

                return;
            }

            _engine.LogVerbose($"Invoke plan with action {_chosenPlanAction}");
            _engine.Plan(_chosenPlanAction);
        }

        private void BlockProductDistributive()
        {
            // Without -productPath, or when the lock fails, only a warning is logged and
            // installation continues without the lock.
            bool isProductPathExists = _cmdline.ContainsKey("-productPath");
            if (isProductPathExists)
            {
                _engine.Log(LogLevel.Verbose, "Lock distributive file: " + _cmdline["-productPath"]);
            }

            if (!isProductPathExists || !_productDistributiveLock.Lock(_cmdline["-productPath"], FileShare.Read))
            {
                _engine.Log(LogLevel.Verbose, "WARNING! Failed to block distributive.");
            }
        }

        public event PlanCompletedBeforeApplyingEventHandler PlanCompletedBeforeApplyingEvent;

        private void PlanBegin(PlanBeginEventArgs ea)
        {
            // Failed data checks cancel planning before any handler state is built.
            if (!CheckData())
            {
                ea.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                return;
            }
            
            SetupEventHandlers.Interfaces.IPlanBeginActions setupHandler = new SetupEventHandlers.PlanBeginActions(_engine, _cmdline, _chosenPath, _bootstrapper.Command.Display, _bootstrapper.Command.Action);
            setupHandler.CheckOsIncompatibilityProperty();
            setupHandler.PlanBeginDisplayNone(_graph, _usedComponents, _currentFeatures, _actualPackages, _somethingInstallInPackage, _locDefaultSet, _windowsRestrictions);
            setupHandler.PlanBeginBurnSilentUninstall(ref _nextPackages);
            // Information about external packages is gathered only for the Edit and Remove paths.
            if (ChosenPath.Edit == _chosenPath || ChosenPath.Remove == _chosenPath)
            {
                GetInfoAboutPackages(_externalPackages, _chosenPath);
            }

            setupHandler.PlanBeginRemoveExternalMsi(_externalMsiPackagesForActions, ref _externalMsiPackagesForActionsInformation);
            // The analysis runs after external MSI removal is planned. PlanMsiFeature reads the
            // result using keys of the form packageId + "_" + featureId.
            _analyzedFeaturesFutureState = setupHandler.PlanBeginAnalyzeFeaturesFuture(_usedComponents, _previousInstalledComponents, _relatedPackageOperation, _usefulData, _dependencies);
            setupHandler.AfterCheckFeaturesFutureState(_somethingInstallInPackage, _analyzedFeaturesFutureState, _usefulData);
            Various.SystemRestore.EnableSystemRestoreIfNotActive(_engine);
        }

        /// <summary>
        /// What happen when we send the message to install or uninstall 
        /// </summary>
        /// <param name="ea"></param>
        private void PlanMsiFeature(PlanMsiFeatureEventArgs ea)
        {
            // Example key: package "Core" with feature "Main" gives "Core_Main". The indexer
            // throws if PlanBegin produced no entry for that key.
            FeatureInformation featureInformation = _analyzedFeaturesFutureState[ea.PackageId + "_" + ea.FeatureId];
            FeatureState originalFeatureState = ea.State;

            switch (_chosenPath)
            {
                // On Remove, chosen features are removed, and every other feature gets back its
                // current state from _currentFeatures.
                case ChosenPath.Remove:
                    ea.State = featureInformation.FeatureChosenToInstall
                        ? FeatureState.Absent
                        : _currentFeatures[ea.PackageId][ea.FeatureId];
                    break;
                // Установка
                case ChosenPath.Install:
                    // On Install a false value keeps Burn's proposed state; only true forces
                    // Local.
                    if (featureInformation.FeatureWillBeInstalled.HasValue)
                    {
                        ea.State = featureInformation.FeatureWillBeInstalled.Value
                            ? FeatureState.Local
                            : ea.State;
                    }
                    else
                    {
                        _engine.LogSeverity($"[{nameof(PlanMsiFeature)}]: unsupported scenario {_chosenPath:G}.");
                    }

                    break;
                // Same as install
                case ChosenPath.Repair:
                    if (featureInformation.FeatureWillBeInstalled.HasValue)
                    {
                        ea.State = featureInformation.FeatureWillBeInstalled.Value
                            ? FeatureState.Local
                            : ea.State;
                    }
                    else
                    {
                        _engine.LogSeverity($"[{nameof(PlanMsiFeature)}]: unsupported scenario {_chosenPath:G}.");
                    }

                    break;
                case ChosenPath.Edit:
                    if (featureInformation.FeatureWillBeInstalled.HasValue)
                    {
                        // Unlike Install, Edit removes a feature that is neither going to be
                        // installed nor chosen. Example: WillBeInstalled=false and Chosen=true
                        // gives Local.
                        ea.State = featureInformation.FeatureWillBeInstalled.Value == true || featureInformation.FeatureChosenToInstall
                            ? FeatureState.Local
                            : FeatureState.Absent;
                    }
                    else
                    {
                        _engine.LogSeverity($"[{nameof(PlanMsiFeature)}]: unsupported scenario {_chosenPath:G}.");
                    }

                    break;
                default:
                    _engine.LogSeverity($"[{nameof(PlanMsiFeature)}]: unsupported scenario {_chosenPath:G}.");
                    break;
            }

            _engine.LogVerbose($"state: {originalFeatureState} -> {ea.State}");
            // The final choice is recorded only for packages whose map PlanPackageBegin created,
            // and only Local counts as true.
            if (_finalPlanedComponents.ContainsKey(ea.PackageId))
            {
                _finalPlanedComponents[ea.PackageId][ea.FeatureId] = ea.State == FeatureState.Local;
            }
        }

        private void PlanPackageBegin(PlanPackageBeginEventArgs ea)
        {
            // Packages marked false keep Burn's automatic plan. The indexer requires every planned
            // id to be present in _actualPackages.
            if (!_actualPackages[ea.PackageId])
            {
                _engine.Log(LogLevel.Verbose, "[PlanPackageBegin]: Auto plan for this package " + ea.PackageId);
                return;
            }

            if (ea.PackageId.IsRedistPackage())
            {
                PlanPackageBeginRedistLogic(ea);
                return;
            }

            if (!_finalPlanedComponents.ContainsKey(ea.PackageId))
            {
                _finalPlanedComponents[ea.PackageId] = new Dictionary<string, bool>();
            }

            // These two engine variables are reset for every actual non-redist package before the
            // main logic runs.
            _engine["MAINLINEINSTALLATIONMODE"] = "";
            _engine["DELETEUDATA"] = "no";

            // In Modify with no related bundle, a package that is present and requested present
            // gets its default actions.
            if (!_isRelatedBundlePresent && _stateValue == InstallationState.Modify &&
                ea.State == RequestState.Present && _currentPackages[ea.PackageId] == PackageState.Present)
            {
                _allPreinstalledPackages.AssignDefaultActions(ea.PackageId);
            }

            PlanPackageBeginMainLogic(ea);
            // OverrideInstallFlag runs after the path-specific logic for the package.
            OverrideInstallFlag(ea.PackageId);
        }

        private void PlanPackageBeginRedistLogic(PlanPackageBeginEventArgs ea)
        {
            // On Repair, a redist whose installed version is newer than the bundled one is not
            // planned. Example: installed 14.38, bundled 14.36 gives None.
            if (_chosenPath == ChosenPath.Repair && InstallerTools.EngineVariables.Redist.TryGetVersion(ea.PackageId, out string currentPackageVariable) && _engine.Contains(currentPackageVariable))
            {
                try
                {
                    Version installedVersion = Version.Parse(_engine[currentPackageVariable]);
                    // Without a bundled version the installed one is used, so the comparison is
                    // false and the package is planned normally.
                    Version currentVersion = _usefulData.IdToVersion.ContainsKey(ea.PackageId) ? Version.Parse(_usefulData.IdToVersion[ea.PackageId]) : installedVersion;

                    _engine.Log(LogLevel.Verbose, $"installedVersion - {installedVersion}. currentVersion - {currentVersion}");
                    if (installedVersion > currentVersion)
                    {
                        _engine.Log(LogLevel.Verbose, "This package will not be repaired");
                        ea.State = RequestState.None;
                        return;
                    }
                }
                catch (Exception e) when (e.IsOverallHandledException())
                {
                    // A version that fails to parse is only logged, and the package falls back to
                    // the automatic plan.
                    _engine.Log(LogLevel.Verbose, "Failed to parse version - " + e.Message);
                }
            }

            _engine.Log(LogLevel.Verbose, "[PlanPackageBeginRedistLogic]: Auto plan for this package " + ea.PackageId);
        }

        private void PlanPackageBeginMainLogic(PlanPackageBeginEventArgs ea)
        {
            // The bootstrapper counts as clean and silent only with no UI and neither -p nor -pc
            // on the command line.
            bool silentClearBootstrapper = _bootstrapper.Command.Display == Display.None && !_cmdline.ContainsKey("-p") && !_cmdline.ContainsKey("-pc");
            _engine.Log(LogLevel.Verbose, $"clear silent bootstrapper mode - {silentClearBootstrapper}");
            bool silentRepair = _cmdline.ContainsKey("-silentrepair");
            _engine.Log(LogLevel.Verbose, $"silent repair action - {silentRepair}");

            // Shortcut validation runs for every actual package, whatever the path.
            InstallerUI.InstallProcess.DesktopShortcuts.Validate(_engine, _chosenPath);

            switch (_chosenPath)
            {
                // Установка
                case ChosenPath.Install when !silentClearBootstrapper && !silentRepair:
                // Repair
                case ChosenPath.Repair when !silentClearBootstrapper && !silentRepair:
                    PlanPackageBeginInstallOrRepair(ea);
                    break;
                case ChosenPath.Install:
                    if (silentClearBootstrapper && !silentRepair)
                        PlanPackageBeginCleanSilentInstall(ea);
                    else if (silentRepair)
                    {
                        PlanPackageBeginSilentRepair(ea);
                    }
                    else
                    {
                        _engine.Log(LogLevel.Verbose, $"Install package by default!");
                    }

                    break;
                // Удаление
                case ChosenPath.Remove:
                    PlanPackageBeginRemove(ea);
                    break;
                case ChosenPath.Upgrade:
                    PlanPackageBeginUpgrade(ea);
                    break;
                case ChosenPath.Edit:
                    PlanPackageBeginEdit(ea);
                    break;
                case ChosenPath.Repair:
                // Repair with only the clean-silent flag reaches this branch and only logs,
                // leaving Burn's request unchanged.
                default:
                    if (silentRepair)
                    {
                        PlanPackageBeginSilentRepair(ea);
                    }
                    else
                    {
                        _engine.Log(LogLevel.Verbose, "Install package by default!");
                    }

                    break;
            }
        }

        private void PlanPackageComplete(PlanPackageCompleteEventArgs ea)
        {
            // Requested ids are concatenated with ';' separators, for example "A;B;". An upgrade
            // code is appended only when it is known and not empty.
            if (_actualPackages[ea.PackageId])
            {
                _requestedPackages = _requestedPackages + ea.PackageId + ';';
                _requestedPackagesGuids += _usefulData.IdToUpgradeCode.ContainsKey(ea.PackageId) && !string.IsNullOrEmpty(_usefulData.IdToUpgradeCode[ea.PackageId]) ? _usefulData.IdToUpgradeCode[ea.PackageId] + ';' : "";
            }

            // Every package is recorded here, including packages not marked in _actualPackages,
            // and only a Present request counts as true.
            _finalPlanedPackages[ea.PackageId] = ea.Requested == RequestState.Present;
        }

        private void PlanRelatedBundle(PlanRelatedBundleEventArgs ea)
        {
            // An approved downgrade always asks for the related bundle to be removed.
            if (_cmdline.DowngradeApproved)
            {
                _engine.LogVerbose("Planning bundle remove by DowngradeApproved");
                ea.State = RequestState.Absent;
            }

            // When "normal" bundle downgrade detected request bundle remove.
            if (ea.State == RequestState.None)
            {
                // This comparison uses all four version parts, including revision, and it requires
                // _oldVersion to have been set during detection.
                System.Version selfVersion = System.Version.Parse(_engine["Version"]);
                System.Version foundRelatedBundleVersion = System.Version.Parse(_oldVersion);

                if (selfVersion == foundRelatedBundleVersion && _relatedBundlePresentProductCode != _engine["WixBundleProviderKey"])
                {
                    _engine.LogVerbose("Planning bundle remove by State");
                    ea.State = RequestState.Absent;
                }
            }

            // Bundles are matched by ProductCode against BundleId, ignoring case, and the matching
            // entry stores the final requested state.
            var relatedBundle = _relatedBundles.FirstOrDefault(b => b.ProductCode.Equals(ea.BundleId, StringComparison.InvariantCultureIgnoreCase));
            if (relatedBundle != null)
            {
                relatedBundle.State = ea.State;
            }
        }
    }
}
