/*
 * Handles the installer engine's execute and apply callbacks for the main window and turns them
 * into engine variables, error flags, tab changes and progress updates. At package begin, it can
 * cancel a redist after an earlier error, sets per-package engine variables, saves upgrade data
 * and prepares related bundles. At package complete, it lets related-bundle errors be resolved
 * first. Otherwise it records the failure and switches to rollback, or runs post-success checks,
 * then collects the post-install entries for the package into _execOnInstall. Progress callbacks
 * may block for a pause, cancel the engine and push state to _customProgress on the UI thread. At
 * apply complete, it chooses one error code and runs the silent or GUI final actions.
 */
using InstallerUI.InstallProcess;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.ComponentModel.Composition;
using InstallerUI.Various;
using InstallerUI.InstallProcess.PackageActions;
using System.Windows;
using InstallerUI.InstallerTools;
using InstallerUI.Extensions;
using System.Linq;
using System.Threading;
using System.Security.Principal;
using InstallerUI.ConfigActions;
using InstallerUI.InstallPrepare;
using System.Collections.Generic;
using InstallerUI.InstallPrepare.BootstrapperModel;
using System.Runtime.InteropServices;
using InstallerAPI.MefImpl;
using InstallerAPI.Extensions;
using InstallerAPI.Enumeration;
using Condition = InstallerUI.ConfigActions.Condition;

namespace InstallerUI
{
    public partial class MainWindow : Window
    {
        #region Overriding Events
        /// <summary>
        /// Stores the package id so later progress callbacks know whether a redist is running. The
        /// cancel only blocks the next redist after an error; the property, upgrade and bundle
        /// steps below still run for that package.
        /// </summary>
        private void ExecutePackageBegin(ExecutePackageBeginEventArgs ea)
        {
            _currentPackageId = ea.PackageId;
            // _errorDuringInstall can be set by a package failure, a failed redist re-check, a
            // fail-after flag or a cancel while a redist runs.
            if (_currentPackageId.IsRedistPackage() && _errorDuringInstall)
            {
                _engine.Log(LogLevel.Verbose, "Cancel pressed in previous package");
                ea.Result = Result.Cancel;
            }

            ExecutePackageBeginAddAdditionalProperties(ea);
            UpgradeFinalActions(ea);
            PrepareExecuteBundle(ea);
        }

        private void ExecutePackageBeginAddAdditionalProperties(ExecutePackageBeginEventArgs ea)
        {
            AddBootstrapperModeProperty(ea);
            AddPrevMsiVersionProperty(ea);
            AddInstallFolderProperty(ea);
        }

        /// <summary>
        /// The variable name uses the full package id, and the value depends on ShouldExecute:
        /// ForwardCommand when the package executes, RollbackCommand otherwise.
        /// </summary>
        private void AddBootstrapperModeProperty(ExecutePackageBeginEventArgs ea)
        {
            const string prefix = "BootstrapperMode_";
            _engine.AddIfContains(prefix + ea.PackageId,
                (ea.ShouldExecute ? _packagesStates[ea.PackageId].ForwardCommand // If install
                                  : _packagesStates[ea.PackageId].RollbackCommand)); // If Uninstall
        }

        /// <summary>
        /// The variable name uses the trimmed id, but the preinstalled package is matched on the
        /// full id, ignoring case. When there is no match or no version, the value is an empty
        /// string.
        /// </summary>
        private void AddPrevMsiVersionProperty(ExecutePackageBeginEventArgs ea)
        {
            const string prefix = "PreviousMsiVersion_";
            string trimmedId = ea.PackageId.GetTrimmedId();
            _engine.AddIfContains(prefix + trimmedId,
                _allPreinstalledPackages
                    .FirstOrDefault(x => x.Id.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase))
                    ?.Version ?? "");
        }
        private void AddInstallFolderProperty(ExecutePackageBeginEventArgs ea)
        {
            if(ea.PackageId.IsRedistPackage()) return;

            // The same computed folder is set twice, first without a package id and then for this
            // package id; GetInstallFolder is called once for each.
            _engine.SetInstallFolder(_engine.GetInstallFolder(ea.PackageId, _savedInstallLocation));
            _engine.SetInstallFolder(_engine.GetInstallFolder(ea.PackageId, _savedInstallLocation), ea.PackageId);
        }

        /// <summary>
        /// A related-bundle error that ProcessingBundleErrors resolves skips the normal completion
        /// handling, so the error flags and rollback tab are not set for it.
        /// </summary>
        private void ExecutePackageComplete(ExecutePackageCompleteEventArgs ea)
        {
            if (!ProcessingBundleErrors(ea))
            {
                PreviousExecutePackageComplete(ea);
            }
        }
        /// <summary>
        /// Returns false unless the id parses as a GUID, matches a related bundle's ProductCode and
        /// the status is non-zero. Otherwise it finishes the progress UI, lets _lackProcesses
        /// choose the result, falling back to ea.Result when it is null, and maps None to Ignore.
        /// Example: status 1603 and DelayProceed gives None, so the result is Ignore and the method
        /// returns true. Cancel or Error return false and continue to
        /// PreviousExecutePackageComplete.
        /// </summary>
        private bool ProcessingBundleErrors(ExecutePackageCompleteEventArgs ea)
        {
            var bundle = _relatedBundles.FirstOrDefault(b => b.ProductCode.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase));
            Guid packageGuid;
            if (!Guid.TryParse(ea.PackageId, out packageGuid) || ((bundle == null) || (ea.Status == 0)))
            {
                return false;
            }
            interactionService.RunOnUIThread(() =>
            {
                UpdateProgressUiFinally($"[{_chosenPath:G}] Disable cancel button by error");
            }, nameof(ProcessingBundleErrors));
            _engine.LogError($"{nameof(ProcessingBundleErrors)}: {ea.Status}");
            Result res = _lackProcesses?.DelayProceed(bundle, ea.Result) ?? ea.Result;
            _engine.LogError($"{nameof(ProcessingBundleErrors)}: try {res:G} with package {ea.PackageId}");
            ea.Result = res == Result.None ? Result.Ignore : res;
            return ea.Result == Result.Ignore || ea.Result == Result.Retry || ea.Result == Result.Continue 
                || ea.Result == Result.Restart || ea.Result == Result.Suspend;
        }
        /// <summary>
        /// Uses the same GUID and related-bundle match as ProcessingBundleErrors, but requires
        /// ShouldExecute. _lackProcesses gets the bundle before it runs.
        /// </summary>
        private void PrepareExecuteBundle(ExecutePackageBeginEventArgs ea)
        {
            var bundle = _relatedBundles.FirstOrDefault(b => b.ProductCode.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase));
            Guid packageGuid;
            if (!Guid.TryParse(ea.PackageId, out packageGuid) || ((bundle == null) || (!ea.ShouldExecute)))
            {
                return;
            }
            _lackProcesses?.LackNewMbaProcess(bundle);
        }

        /// <summary>
        /// On failure, every package sets _errorDuringInstall, reverses the progress and moves to
        /// the rollback tab. On success, the redist re-check and the fail-after flag can still turn
        /// the result into an error. The exec entries are prepared in both cases.
        /// </summary>
        private void PreviousExecutePackageComplete(ExecutePackageCompleteEventArgs ea)
        {
            if (ea.Status != 0)
            {
                // A redist failure that follows a cancel made while that redist ran is not counted
                // as a redist install error. That flag later feeds the final error code.
                if(ea.PackageId.IsRedistPackage() && !_cancelDuringRedistInstall)
                {
                    _errorDuringRedistInstall = true;
                }
                else
                {
                    // Only the Remove, Repair and Edit paths refresh the feature data of every
                    // preinstalled package after an error.
                    if (_chosenPath == ChosenPath.Remove || _chosenPath == ChosenPath.Repair || _chosenPath == ChosenPath.Edit)
                    {
                        _engine.Log(LogLevel.Verbose, "Error in " + _chosenPath + " path. Need to clean delete flags.");
                        foreach (var package in _allPreinstalledPackages)
                        {
                            GetAllFeaturesToPackage(_engine, package);
                        }
                    }
                }

                _errorDuringInstall = true;
                _customProgress.InstallForward = false;
                _currentTab.Tab = Tabs.RollbackInstallProcess;
            }
            else
            {
                // The re-check runs before the fail-after flag, so both can mark errors for the
                // same package.
                ReCheck2008Redists(ea);
                FailInstallAfterPackage(ea.PackageId);
            }

            interactionService.RunOnUIThread(() =>
            {
                if (ea.Status != 0)
                {
                    _engine.Log(LogLevel.Verbose, "Error in install process. Disabling cancel button");
                    CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
                }
            }, nameof(PreviousExecutePackageComplete));
            // Runs after failures too; only the _finalPlanedComponents lookups decide which
            // entries are kept.
            PrepareExecConditions(ea.PackageId, ea.Restart);
        }

        /// <summary>
        /// Each check fires only when its version variable equals "1", the completed package is
        /// that redist, and the preinstalled check fails after a reported success. It then moves to
        /// the cancel tab, not rollback. That makes later progress callbacks cancel, and
        /// UpdateProgressUiFinally returns early.
        /// </summary>
        private void ReCheck2008Redists(ExecutePackageCompleteEventArgs ea)
        {
            if (_engine.ContainsAndEqual(EngineVariables.Redist.Version["Vcredist_x86"], "1") && ea.PackageId.Equals("Vcredist_x86", StringComparison.InvariantCultureIgnoreCase)
                                    && !Redists.CheckPreinstalled2008X86(_engine))
            {
                _engine.Log(LogLevel.Verbose, "After install check of VS2008_X86 redist failed! Stopping install..");
                _errorDuringInstall = _errorDuringRedistInstall = true;
                _currentTab.Tab = Tabs.CancelInstallProcess;
                _customProgress.InstallForward = false;
            }
            if (_engine.ContainsAndEqual(EngineVariables.Redist.Version["Vcredist_x64"], "1") && ea.PackageId.Equals("Vcredist_x64", StringComparison.InvariantCultureIgnoreCase)
                         && !Redists.CheckPreinstalled2008X64(_engine))
            {
                _engine.Log(LogLevel.Verbose, "After install check of VS2008_X64 redist failed! Stopping install..");
                _errorDuringInstall = _errorDuringRedistInstall = true;
                _currentTab.Tab = Tabs.CancelInstallProcess;
                _customProgress.InstallForward = false;
            }
        }

        private void FailInstallAfterPackage(string packageId)
        {
            // A successful package is treated as failed when the engine holds a variable named by
            // the fail-after pattern plus the package id. _errorDuringRedistInstall is not set, so
            // the final error code does not change because of it.
            if (_engine.Contains(FailPatterns.FailafterWithoutDash + packageId))
            {
                _engine.Log(LogLevel.Verbose, "Error in install process according to " + FailPatterns.FailafterWithoutDash + packageId + " flag.");
                _errorDuringInstall = true;
                _currentTab.Tab = Tabs.RollbackInstallProcess;
                _customProgress.InstallForward = false;
                interactionService.RunOnUIThread(() =>
                {
                    CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");

                }, nameof(FailInstallAfterPackage));
            }
        }

        private void PrepareExecConditions(string packageId, ApplyRestart restart)
        {
            // Packages with no stored entries add nothing to _execOnInstall.
            if (!ExecOnInstall.Storage.ContainsKey(packageId)) return;

            var entries = 
                ExecOnInstall.Storage[packageId].Select(x => new { x.FeatureId, x.Condition, x.AddTo, x.Args }).ToList();
            
            // Entries are handled in ascending Condition value. A ChangeArgs entry can only
            // rewrite files already present in _execOnInstall at that point.
            entries.Sort((x,y) => x.Condition.CompareTo(y.Condition));
            
            foreach(var item in entries)
            {
                if(!_finalPlanedComponents.ContainsKey(packageId) || !_finalPlanedComponents[packageId].ContainsKey(item.FeatureId)) continue;
                // For a feature whose planned flag is false, only Condition.Any entries go on.
                if (!_finalPlanedComponents[packageId][item.FeatureId] && Condition.Any!= item.Condition) continue;
                try
                {
                    switch (item.Condition)
                    {
                        case Condition.Any:
                            // Each Any entry adds every Any entry of the package. When a restart
                            // is pending, entries with NeedReboot are left out. Repeats are merged
                            // by the Union in AppendToDictionary.
                            AppendToDictionary(packageId, restart == ApplyRestart.None
                                                          ? ExecOnInstall.Storage[packageId].FindAll(x => x.Condition == Condition.Any)
                                                          : ExecOnInstall.Storage[packageId].FindAll(x => !x.NeedReboot && x.Condition == Condition.Any));
                            break;
                        case Condition.ChangeArgs:
                            ChangeArguments(packageId, item.AddTo, item.Args);
                            break;
                        case Condition.OnRemove: // Nothing to do
                            break;
                        // Other conditions rescan all entries of the package in TakeFreshFeatures
                        // rather than handling only this item.
                        default:
                            TakeFreshFeatures(packageId, restart);
                            break;
                    }
                }
                catch (Exception ex) when (ex.IsOverallHandledException()) 
                {
                    _engine.Log(LogLevel.Verbose, "Error " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A feature is fresh when its current state is Absent and _usedComponents marks it true.
        /// The non-short-circuit &amp; always does both lookups. freshFeatures is a lazy query, so
        /// it is re-evaluated for each entry checked at 236.
        /// </summary>
        private void TakeFreshFeatures(string packageId, ApplyRestart restart)
        {
            var all = ExecOnInstall.Storage[packageId].Select(l => l.FeatureId);
            var freshFeatures =
                all.Where(l => _currentFeatures[packageId][l] == FeatureState.Absent & _usedComponents[packageId][l]);
            
            var applyable = ExecOnInstall.Storage[packageId].Where(l => freshFeatures.Contains(l.FeatureId)).ToList();

            // Удаление программ/файлов, которые не запускаются, если установлены такие-то аргументы командной строки
            foreach (var flag in _cmdline.Cmdline)
            {
                // Example: command line X=yes and an entry with DisablingFlags {X: "YES"} removes
                // the entry, because values compare ignoring case.
                applyable.RemoveAll(x => x.DisablingFlags.ContainsKey(flag.Key) && x.DisablingFlags[flag.Key].Equals(flag.Value, StringComparison.InvariantCultureIgnoreCase));    
            }

            // With a pending restart, entries that need a reboot are dropped.
            AppendToDictionary(packageId, restart == ApplyRestart.None ? applyable : applyable.FindAll(x => !x.NeedReboot));
        }

        /// <summary>
        /// Matching entries are removed and re-added at the end of the package's list with new
        /// Args. Nothing happens when the package has no list or no FileName matches addTo.
        /// </summary>
        private void ChangeArguments(string packageId, string addTo, string onWhat)
        {
            if (_execOnInstall.ContainsKey(packageId))
            {

                List<ExecOnInstall> to = _execOnInstall[packageId].FindAll(x => addTo.Equals(x.FileName, StringComparison.InvariantCultureIgnoreCase));
                _execOnInstall[packageId].RemoveAll(x => addTo.Equals(x.FileName, StringComparison.InvariantCultureIgnoreCase));
                foreach (var eoi in to)
                {
                    // The objects are changed in place. When they came from ExecOnInstall.Storage
                    // through AppendToDictionary, the new Args shows there too.
                    eoi.Args = " " + onWhat;
                }
                _execOnInstall[packageId].AddRange(to);
            }
        }

        /// <summary>
        /// The first list for a package is stored as passed.
        /// </summary>
        private void AppendToDictionary(string packageId, List<ExecOnInstall> list)
        {
            if (_execOnInstall.ContainsKey(packageId))
            {
                // Union keeps the existing order, appends new items and drops items already
                // present by ExecOnInstall's default equality.
                _execOnInstall[packageId] = _execOnInstall[packageId].Union(list).ToList();
            }
            else
            {
                _execOnInstall[packageId] = list;
            }
        }

        /// <summary>
        /// The pause runs first, so a thread released from the pause then checks the tab that is
        /// current at that moment for a cancel.
        /// </summary>
        private void ExecuteProgress(ExecuteProgressEventArgs ea)
        {
            ExecuteProgressPause();
            ExecuteProgressCancel(ea);
            ExecuteProgressRefreshPidValue(ea);
        }

        private void ExecuteProgressPause()
        {
            if (_currentTab.Tab == Tabs.InstallProcessPaused)
            {
                _engine.Log(LogLevel.Verbose, "Pause in install process");
                // The reset comes first so that an earlier Set cannot release the wait at once.
                _pauseEvent.Reset();
                // Blocks the engine's progress callback thread until the pause event is set again,
                // with no time limit.
                _pauseEvent.WaitOne(Timeout.Infinite);
            }
        }
        /// <summary>
        /// On the cancel or rollback tab, a non-redist package is cancelled at once. A redist is
        /// left to finish; the flags set here make ExecutePackageBegin cancel the next redist.
        /// </summary>
        private void ExecuteProgressCancel(ExecuteProgressEventArgs ea)
        {
            if (_currentTab.Tab == Tabs.CancelInstallProcess || _currentTab.Tab == Tabs.RollbackInstallProcess)
            {
                if (_currentPackageId.IsRedistPackage())
                {
                    _errorDuringInstall = true;
                    _cancelDuringRedistInstall = true;
                    interactionService.RunOnUIThread(() =>
                    {
                        CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
                    }, nameof(ExecuteProgressCancel));
                }
                else
                {
                    ea.Result = Result.Cancel;
                }
            }
        }
        private void ExecuteProgressRefreshPidValue(ExecuteProgressEventArgs ea)
        {
            interactionService.RunOnUIThread(() =>
            {
                // This runs on the UI thread after ExecuteProgressCancel, so a Cancel set there
                // turns the bar to reverse.
                _customProgress.InstallForward = (ea.Result == Result.None && !_errorDuringInstall);
                _customProgress.ChosenPath = _chosenPath;
                _customProgress.CurrentTab = _currentTab.Tab;
                _customProgress.BurnProgress = ea.OverallPercentage;
                // The 100 % switch to final UI happens once, and only with full display.
                if (ea.OverallPercentage == 100 && !_cancelButtonWasDisabled)
                {
                    if (_bootstrapper.Command.Display == Display.Full)
                    {
                        UpdateProgressUiFinally(
                            $"[{_chosenPath:G}] Disabling cancel button at 100 %");
                    }
                }
            }, nameof(ExecuteProgressRefreshPidValue));
        }
        private void UpdateProgressUiFinally(string logMessage = null)
        {
            // Nothing happens in non-full display or on the cancel tab, so a failed redist
            // re-check keeps its cancel screen.
            if (_bootstrapper.Command.Display != Display.Full
                || _currentTab.Tab == Tabs.CancelInstallProcess) return;
            UpdateProgressFinally();

            // Progress and tab are forced on every call, but the button and message change only
            // once.
            if(_cancelButtonWasDisabled) return;
            
            logMessage = logMessage ?? $"{_chosenPath:G} final actions. Disabling cancel button";
            _engine.LogVerbose(logMessage);
            CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
            // The resource key is built from the path name, for example "RemoveProcess_finalStep".
            tb_installMessage.Text = Defines.GetLocalizedString($"{_chosenPath:G}Process_finalStep");
            _cancelButtonWasDisabled = true;
        }

        /// <summary>
        /// Install, Repair and Edit map to InstallFinalActions, Upgrade to UpgradeFinalActions, and
        /// every other path, such as Remove, to RemoveFinalActions. Leaving the rollback or cancel
        /// tab here also stops ExecuteProgressCancel from cancelling.
        /// </summary>
        private void UpdateProgressFinally()
        {
            _customProgress.BurnProgress = 100;
            switch (_chosenPath)
            {
                case ChosenPath.Install:
                case ChosenPath.Repair:
                case ChosenPath.Edit:
                    _customProgress.CurrentTab = _currentTab.Tab = Tabs.InstallFinalActions; break;
                case ChosenPath.Upgrade:
                    _customProgress.CurrentTab = _currentTab.Tab = Tabs.UpgradeFinalActions; break;
                default:
                    _customProgress.CurrentTab = _currentTab.Tab = Tabs.RemoveFinalActions; break;
            }
        }

        /// <summary>
        /// Makes sure the final UI state is set even if progress never reported 100 %.
        /// </summary>
        private void ExecuteComplete(ExecuteCompleteEventArgs ea) // Not works in silent UI mode
        {
            interactionService.RunOnUIThread(() =>
            {
                UpdateProgressUiFinally();

            }, nameof(ExecuteComplete));
        }
        /// <summary>
        /// The error code is fixed before any final action. Uninstalling with a related bundle
        /// present exits with that code and skips the silent and GUI final actions.
        /// </summary>
        private void ApplyComplete(ApplyCompleteEventArgs ea)
        {
            int errorCode = GetFinalApplyPhaseError(ea);

            ApplyCompleteCreateRebootRequiredEntry();
            if (Display.Embedded == _bootstrapper.Command.Display) // Creates start menu shortcut only in embedded mode
            {
                Tools.AddStartMenuShortcut(_engine, false);
            }


            if ((_bootstrapper.Command.Action == LaunchAction.Uninstall) && _isRelatedBundlePresent)
            {
                interactionService.CloseUIAndExit(errorCode);
                return;
            }

            if(Display.None == _bootstrapper.Command.Display)
            {
                OnApplyComplete_Silent_FinalActions(errorCode, ea.Restart);
                return; 
            }
            ApplyCompleteGuiFinalActions(errorCode, ea.Restart);
        }

        /// <summary>
        /// The priority is the engine status, then the package listener's first error, then
        /// _errorAfterExternalPackage, then the redist flag. Example: status 0, no listener error,
        /// external error 0 and a redist failure give CUSTOM_ERROR_REDIST_INSTALL_FAIL.
        /// _errorDuringInstall alone does not change the code.
        /// </summary>
        private int GetFinalApplyPhaseError(ResultStatusEventArgs ea)
        {
            // Null when the listener service or its first error is absent.
            int? lastErrorFromPackageListener = Mef.GetService<InstallerUI.InstallProcess.InstallationStatusPackageListener>()?.GetFirstError()?.ErrorCode;
            int errorFrom = 0;
            string from = "IBootstrapperApplication";
            if (ea.Status != 0)
            {
                errorFrom = ea.Status;
            }
            else if (lastErrorFromPackageListener.HasValue)
            {
                errorFrom = lastErrorFromPackageListener.Value;
                from = "InstallationStatusPackageListener";
            }

            if (errorFrom == 0 && _errorAfterExternalPackage != 0)
            {
                errorFrom = _errorAfterExternalPackage;
                from = "ExternalPackageCommand";
            }

            if(errorFrom == 0 && _errorDuringRedistInstall)
            {
                errorFrom = MsiReturnCodes.CUSTOM_ERROR_REDIST_INSTALL_FAIL;
                from = nameof(PackageExtensions.IsRedistPackage);
            }

            _engine.LogVerbose($"[{nameof(GetFinalApplyPhaseError)}]: The error {errorFrom} was returned by {from}.");
            return errorFrom;
        }

        /// <summary>
        /// The run-once reboot entry is created only when an external package asked for a reboot
        /// and no related bundle is present.
        /// </summary>
        private void ApplyCompleteCreateRebootRequiredEntry()
        {
            if(_needRebootAfterExternalPackage && !_isRelatedBundlePresent)
            {
                var rbe = new RebootRequiredEntry(_bootstrapperApplicationData.Data.Id, _engine);
                rbe.CreateRunOnceTask();
            }
        }

        /// <summary>
        /// The non-UI final actions and the end-mode process start run on the calling thread, and
        /// the GUI part is marshalled to the UI thread. Both branches dispose the progress
        /// afterwards.
        /// </summary>
        private void ApplyCompleteGuiFinalActions(int errorCode, ApplyRestart restart)
        {
            if (errorCode == 0)
            {
                _engine.Log(LogLevel.Verbose, "GUI success final actions");
                OnApplyCompleteSuccess_FinalActions();
                StartProcesses(StartMode.End);

                interactionService.RunOnUIThread(() =>
                {
                    OnApplyCompleteSuccess_GUI_FinalActions(restart);

                }, nameof(ApplyCompleteGuiFinalActions));
            }
            else
            {
                _engine.Log(LogLevel.Verbose, "GUI error final actions");

                OnApplyCompleteError_FinalActions();
                StartProcesses(StartMode.End);
                // An engine restart requirement is added to the external-package reboot flag only
                // on error.
                _needRebootAfterExternalPackage |= restart == ApplyRestart.RestartRequired;

                interactionService.RunOnUIThread(() =>
                {
                    OnApplyCompleteError_GUI_FinalActions(errorCode);

                }, nameof(ApplyCompleteGuiFinalActions));
            }
            _engine.LogVerbose("Stop progress if it is not stopped yet.");
            _customProgress?.Dispose();
        }

        /// <summary>
        /// Runs only when this package is the present related bundle. It saves
        /// _requestedPackagesGuids in the 32-bit registry under a key named by the GlobalUpgradeKey
        /// engine variable.
        /// </summary>
        private void UpgradeFinalActions(ExecutePackageBeginEventArgs ea)
        {
            if (_isRelatedBundlePresent)
            {
                if (ea.PackageId.Equals(_relatedBundlePresentProductCode,StringComparison.InvariantCultureIgnoreCase))
                {
                    _engine.Log(LogLevel.Verbose, "Saving temporary information about new packages GUIDS in regedit - " + _requestedPackagesGuids);
                    RegistryHelpers.SetStringValueRegistryKey32(@"SOFTWARE\LanteVan\Setup\Products\UnifiedBootstrapper\" + _engine["GlobalUpgradeKey"] + @"\", "TempSetOfPackagesGUIDs", _requestedPackagesGuids);
                }
            }
        }

        /// <summary>
        /// When ModifyMsiPackages fails, its changes are rolled back before Error stops the apply.
        /// </summary>
        private void OnApplyBeginEditMode(ApplyBeginEventArgs ea)
        {
            if (!ModifyMsiPackages())
            {
                _engine.Log(LogLevel.Verbose, "Rollback changes");
                ModifyMsiPackagesRollback();
                ea.Result = Result.Error;
            }
        }

        /// <summary>
        /// Failure sets Error without a rollback step, unlike edit mode.
        /// </summary>
        private void OnApplyBeginRepairMode(ApplyBeginEventArgs ea)
        {
            if (!InstallMsiPackages(""))
            {
                ea.Result = Result.Error;
            }
        }

        #endregion
    }
}
