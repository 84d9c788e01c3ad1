/*
 * Drives the installer window through detection and the end of apply. Engine detection callbacks
 * record install state, related bundles, MSI packages and features into shared fields. When
 * detection completes, the component graph and caches are built, the silent flow is planned, and
 * `StartDetect` is released. After apply, success or error handlers run cleanup, rollback and
 * registry steps, then the silent or GUI path picks the exit code.
 * `OnApplyCompleteSuccess_FinalActions` unlocks the distributive before it copies cache files, and
 * `StartDetect` blocks until `DetectComplete` signals.
 */
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerResources;
using InstallerUI.ConfigActions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess;
using InstallerUI.InstallProcess.PackageActions;
using InstallerUI.ModalWindows;
using InstallerUI.ModalWindows.Messaging.Events;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using WPFControls;

namespace InstallerUI
{
	public partial class MainWindow : Window
	{
		private void OnApplyBeginRemoveMode(ApplyBeginEventArgs ea)
		{
			// If removal of the external MSI packages fails, the packages removed so far are
			// restored, and `Result.Error` is returned to the engine so the apply does not go on.
			if (!RemoveMsiPackages(_externalPackageInformation))
			{
				_engine.Log(LogLevel.Verbose, "Rollback changes");
				RemoveMsiPackagesRollback();
				ea.Result = Result.Error;
			}
		}

		private void OnApplyBeginUpgradeInstallMode(ApplyBeginEventArgs ea)
		{
			// Same pattern as remove mode, but over the packages listed for actions, with their
			// own rollback.
			if (!RemoveMsiPackages(_externalMsiPackagesForActionsInformation))
			{
				_engine.Log(LogLevel.Verbose, "Rollback changes");
				RemoveMsiPackagesForActionsRollback();
				ea.Result = Result.Error;
			}
		}

		private void OnApplyCompleteSuccess_FinalActions()
		{
			// The distributive is unlocked before any branch copies or removes cached files.
			PrepareFinalActions();
			switch (_chosenPath)
			{
				case ChosenPath.Install:
				case ChosenPath.Upgrade:
					Tools.CopyCacheFiles(_engine, _cmdline["-productPath"], _bootstrapperApplicationData.Data.Id);
					// Each preinstalled package gets its system-component flag set to 1 after
					// install or upgrade.
					_allPreinstalledPackages.ApplyAction(delegate (InstallerUI.InstallPrepare.BootstrapperModel.Package package)
					{
						Tools.SetSystemComponentFlagForProduct(_engine, package, 1);
					});
					break;
				case ChosenPath.Remove:
					Tools.AddStartMenuShortcut(_engine, clearOldShortcuts: false);
					Tools.SetSystemComponentsFlagToUncontrolledPackage(_engine, _allPreinstalledPackages, _externalUnifiedBootstrappersInfo, _engine["GlobalUpgradeKey"]);
					Tools.RemoveCachePackages(_engine, _allPreinstalledPackages);
					break;
				case ChosenPath.Repair:
					// The distributive is copied back only when the command line does not report
					// the product as installed; otherwise only a warning is logged.
					if (InstallerStates.Installed != _cmdline.InstallerState)
					{
						Tools.CopyCacheFiles(_engine, _cmdline["-productPath"], _bootstrapperApplicationData.Data.Id);
					}
					else
					{
						_engine.Log(LogLevel.Error, "WARNING!!! Can't restore distributive.");
					}
					break;
				default:
					_engine.LogError(string.Format("[{0}]: unsupported scenario {1:G}.", "OnApplyCompleteSuccess_FinalActions", _chosenPath));
					break;
			}
			// Reached for every chosen path, including unsupported ones, so the registry record is
			// always written after a successful apply.
			BootstrapperFinalData dataToWrite = new BootstrapperFinalData
			{
				engine = _engine,
				chosenPath = _chosenPath,
				requestedPackages = _requestedPackages,
				requestedPackagesGuids = _requestedPackagesGuids,
				cmdLine = _cmdline,
				distributiveProductCode = _bootstrapperApplicationData.Data.Id
			};
			Tools.SetInfoAboutDistributiveInRegedit(dataToWrite);
		}

		private void OnApplyCompleteError_FinalActions()
		{
			// Undoes the pre-apply package work that matches the chosen path. Repair has no
			// rollback here and falls to the log-only default.
			switch (_chosenPath)
			{
				case ChosenPath.Remove:
					RemoveMsiPackagesRollback();
					break;
				case ChosenPath.Edit:
					ModifyMsiPackagesRollback();
					break;
				case ChosenPath.Install:
				case ChosenPath.Upgrade:
					{
						// Stays empty when no related bundle was detected, so `InstallMsiPackages`
						// then gets an empty list of repaired packages.
						string repairedPackages = string.Empty;
						if (!string.IsNullOrEmpty(_relatedBundlePresentProductCode))
						{
							RepairPreviousBundle(ref repairedPackages);
						}
						InstallMsiPackages(repairedPackages);
						RemoveMsiPackagesForActionsRollback();
						break;
					}
				default:
					_engine.LogError(string.Format("[{0}]: unsupported scenario {1:G}.", "OnApplyCompleteError_FinalActions", _chosenPath));
					break;
			}
		}

		/// <summary>
		/// Subscribed in `RaiseBeforeDetectionEvent` and raised by `RaisePlanSilentFlowEvent` with
		/// the planned launch action.
		/// </summary>
		private event EventHandler<LaunchAction> SilentPlanFlowAction;

		/// <summary>
		/// Silent completion: run success or rollback actions, launch end-mode processes, then exit
		/// with a code mapped from the restart flag: None gives 0, RestartInitiated gives 1604,
		/// RestartRequired gives 3010. A non-zero errorCode is passed straight through as the exit
		/// code.
		/// </summary>
		private void OnApplyComplete_Silent_FinalActions(int errorCode, ApplyRestart restart)
		{
			_engine.Log(LogLevel.Verbose, "Silent final actions");
			_currentTab.Tab = Tabs.SilentInstall;

			// Success or error actions run first, and end-mode processes start for both outcomes,
			// before any exit code is chosen.
			if (errorCode == 0)
			{
				OnApplyCompleteSuccess_FinalActions();
			}
			else
			{
				OnApplyCompleteError_FinalActions();
			}

			StartProcesses(StartMode.End);

			if (errorCode == 0)
			{
				switch (restart)
				{
					case ApplyRestart.None:
						interactionService.CloseUIAndExit(0);
						break;	
					case ApplyRestart.RestartInitiated:
						interactionService.CloseUIAndExit(MsiReturnCodes.ERROR_INSTALL_SUSPEND);
						break;
					case ApplyRestart.RestartRequired:
						interactionService.CloseUIAndExit(MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED);
						break;
					default:
						_engine.LogError($"[{nameof(OnApplyComplete_Silent_FinalActions)}]: unsupported restart flag {restart:G}.");
						// With an unknown flag, a stored non-zero `_exitCode` wins; otherwise 3010
						// is used. For example, `_exitCode` 0 exits with 3010, and 1603 exits with
						// 1603.
						interactionService.CloseUIAndExit(_exitCode == 0 ? MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED : _exitCode);
						break;
				}
				StartProcesses(StartMode.Silent);
			}
			else
			{
				// The error code is stored in `_exitCode` as well as passed to the exit call.
				_exitCode = errorCode;
				interactionService.CloseUIAndExit(_exitCode);
			}
		}

		private void OnApplyCompleteSuccess_GUI_FinalActions(ApplyRestart restart)
		{
			// A reboot is offered when the engine reported a restart or an external package asked
			// for one, or when a reboot was planned regardless of the engine flag.
			var options = FinalWindowVm.CreateOptions(restart != ApplyRestart.None || _needRebootAfterExternalPackage || CheckPlannedReboot(), CancelFromUser);
			// Only `RestartInitiated` shows the suspend view; a required or planned reboot still
			// shows the success view with a reboot option.
			FinalWindowVm.ViewKind viewKind = (restart == ApplyRestart.RestartInitiated) ? FinalWindowVm.ViewKind.Suspend : FinalWindowVm.ViewKind.Success;
			FinalWindow.ConfigureWindow(viewKind, options, 0, _chosenPath);
			// `_installSuccess` means success with no reboot pending; it is false whenever the
			// reboot option was set.
			_installSuccess = !options.HasFlag(FinalWindowVm.Options.Reboot);

			if (_installSuccess)
				return;

			// Same mapping as the silent path: RestartInitiated gives 1604, any other reboot case
			// gives 3010.
			_exitCode = restart == ApplyRestart.RestartInitiated ? MsiReturnCodes.ERROR_INSTALL_SUSPEND : MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED;

			if (_cmdline.Autoreboot)
			{
				// The exit is marshalled to the UI thread, because the window must close there.
				interactionService.RunOnUIThread(() =>
				{
					interactionService.CloseUIAndExit(_exitCode);
				}, "OnApplyCompleteSuccess_GUI_FinalActions");
			}
		}

		/// <summary>
		/// Public hook raised before each detection; any handler can set `Cancel` to abort
		/// detection and quit.
		/// </summary>
		public event BeforeDetectionEventHandler InitializeStartBeforeDetectionEvent;

		private void StartProcesses(StartMode mode)
		{
			// With an empty exec list, nothing is logged or started.
			if (!_execOnInstall.Any())
				return;

			_engine.Log(LogLevel.Verbose, "Exec list: " + JsonConvert.SerializeObject(_execOnInstall));
			List<string> startedProcesses = new List<string>();

			foreach (var package in _execOnInstall)
			{
				foreach (var execOnInstall in package.Value)
				{
					// A file name is recorded only after a successful start. A later entry with
					// the same file name is skipped once one start succeeded, but is still tried
					// if earlier ones failed. For example, [A fails, A ok, A] starts A twice and
					// skips the third.
					if (!startedProcesses.Contains(execOnInstall.FileName) && execOnInstall.Start(_engine, _chosenPath, mode))
					{
						startedProcesses.Add(execOnInstall.FileName);
					}
				}
			}
		}

		/// <summary>
		/// Returns the window's `DataContext` once detection has fully completed, or null when a
		/// before-detection handler cancelled.
		/// </summary>
		internal object StartDetect()
		{
			// The wait handle and the related-bundle list are reset so that a repeated detection
			// starts clean and waits for its own completion.
			_detectFinished.Reset();
			_relatedBundles.Clear();

			if (RaiseBeforeDetectionEvent())
			{
				UserQuit();
				return null;
			}

			_engine.Detect();
			// Blocks until `DetectComplete` runs `DetectCompleteEngine` and sets
			// `_detectFinished`.
			_detectFinished.WaitOne();
			return DataContext;
		}

		private void OnApplyCompleteError_GUI_FinalActions(int errorCode)
		{
			var options = FinalWindowVm.CreateOptions(_needRebootAfterExternalPackage, CancelFromUser);

			// The cancel view is shown only for a user cancel that did not come from a
			// redistributable failure; every other error shows the error view with its code.
			if (CancelFromUser && !_errorDuringRedistInstall)
			{
				FinalWindow.ShowCancel(options, 0);
			}
			else
			{
				FinalWindow.ShowError(errorCode, options);
			}

			_exitCode = errorCode;
		}

		private void PrepareFinalActions()
		{
			_engine.Log(LogLevel.Verbose, "UnLock distributive file");
			// A failed unlock is only logged, so the final actions still go ahead.
			if (!_productDistributiveLock.UnLock())
			{
				_engine.Log(LogLevel.Verbose, "Failed to UnLock distributive");
			}
		}

		private bool RaiseBeforeDetectionEvent()
		{
			_engine.LogVerbose("RaiseBeforeDetectionEvent");
			var eventArgs = new BeforeDetectionEventArgs();

			InitializeStartBeforeDetectionEvent?.Invoke(this, eventArgs);

			if (!eventArgs.Cancel)
			{
				// Removing before adding keeps exactly one subscription, even when detection runs
				// more than once.
				SilentPlanFlowAction -= OnSilentPlanFlowAction;
				SilentPlanFlowAction += OnSilentPlanFlowAction;
			}

			return eventArgs.Cancel;
		}

		private void RaisePlanSilentFlowEvent(LaunchAction action)
		{
			_engine.LogVerbose($"{nameof(RaisePlanSilentFlowEvent)}: {action}");
			SilentPlanFlowAction?.Invoke(this, action);
		}

		private void GetCurrentInstallPath()
		{
			// installer can't find distributive in cache in this case and do not allow change installPath
			if (_currentOperation == RelatedOperation.Install)
				return;

			// Looks in the 32-bit Uninstall key of the related bundle's product code when one was
			// detected, and otherwise in this bundle's own id.
			string installPath = RegistryHelpers.GetRegistryValue32(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" +
																   (_relatedBundlePresentProductCode.IsNotNullOrWhiteSpace() ?
																		_relatedBundlePresentProductCode
																		: _bootstrapperApplicationData.Data.Id), "InstallLocation")?.ToString();

			if (installPath.IsNotNullOrWhiteSpace())
			{
				_engine.SetInstallFolder(installPath);
			}
			else
			{
				_engine.Log(LogLevel.Error, "Warning! Failed to obtain previous install path");
			}
		}

		private void DetectBegin(DetectBeginEventArgs ea)
		{
			// An installed bundle starts as Modify/Remove and an absent one as Install/Install;
			// related-bundle and MSI detection may later change `_currentOperation`.
			if (ea.Installed)
			{
				_stateValue = InstallationState.Modify;
				_currentOperation = RelatedOperation.Remove;
			}
			else
			{
				_stateValue = InstallationState.Install;
				_currentOperation = RelatedOperation.Install;
			}

			if (_bootstrapperApplicationData?.Data.Packages != null)
			{
				foreach (var package in _bootstrapperApplicationData.Data.Packages)
				{
					// Indexed by package id, so a repeated id keeps the value from the last
					// package in the list.
					_actualPackages[package.Id] = package.InstallCondition.ActualWinPackage();
				}
			}
		}

		private void DetectRelatedBundle(DetectRelatedBundleEventArgs ea)
		{
			_isRelatedBundlePresent = true;
			_relatedBundlePresentProductCode = ea.ProductCode;
			_oldVersion = ea.Version.Major + "." + ea.Version.Minor + "." + ea.Version.Build + "." + ea.Version.Revision;
			_relatedBundles.Add(new RelatedBundleInfo(_engine["GlobalUpgradeKey"], ea));

			if (ea.Operation == RelatedOperation.Downgrade)
			{
				// A true result from `DirtyDowngradeCrutch` approves the downgrade just as the
				// command-line flag would.
				if (DirtyDowngradeCrutch(ea.Version))
					_cmdline.DowngradeApproved = true;

				if (!_cmdline.DowngradeApproved)
				{
					_downgradeValue = true;
					_engine.Log(LogLevel.Verbose, string.Format("Downgrade detected in RelatedBundle - {0}", _currentOperation));
				}
				else
				{
					_engine.Log(LogLevel.Verbose, "Downgrade detected in RelatedBundle, but will be ignored!");
				}
			}

			// An approved downgrade is handled as a major upgrade, and the previous bundle's
			// package set is loaded.
			if (ea.Operation == RelatedOperation.MajorUpgrade || (ea.Operation == RelatedOperation.Downgrade && _cmdline.DowngradeApproved))
			{
				_currentOperation = RelatedOperation.MajorUpgrade;
				_engine.Log(LogLevel.Verbose, string.Format("Operation after detecting RelatedBundle - {0}", _currentOperation));
				GetPreviousRelatedBundleSetOfPackages();
			}
		}

		private void DetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs ea)
		{
			// Package ids are matched case-insensitively, so only the first detection of an id
			// creates and classifies a package. Later detections of the same id only update the
			// operation map.
			Package existingPackage = _allPreinstalledPackages.FirstOrDefault(x => x.Id.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase));
			if (existingPackage == null)
			{
				Package newPackage = new Package {
					Id = ea.PackageId,
					ProductCode = ea.ProductCode,
					Version = ea.Version.ToString()
				};

				GetInformationFromDetectedPackage(ref newPackage);

				if (ea.Operation == RelatedOperation.MajorUpgrade || ea.Operation == RelatedOperation.MinorUpdate)
				{
					DetectRelatedMsiPackageUpgrade(ea, ref newPackage);
				}
				else if (ea.Operation == RelatedOperation.Downgrade)
				{
					if (!_cmdline.DowngradeApproved)
					{
						DetectRelatedMsiPackageDowngrade(ea, ref newPackage);
					}
					else
					{
						DetectRelatedMsiPackageDowngradeApproved(ea, ref newPackage);
					}
				}
				else if (ea.Operation == RelatedOperation.None)
				{
					DetectRelatedMsiPackageNone(ea, ref newPackage);
				}
				_allPreinstalledPackages.Add(newPackage);
			}
			// Once an id is recorded as Downgrade it keeps that value; any other recorded
			// operation is overwritten by the latest detection.
			if (!_relatedPackageOperation.ContainsKey(ea.PackageId) ||
			    (_relatedPackageOperation.ContainsKey(ea.PackageId) &&
			     _relatedPackageOperation[ea.PackageId] != RelatedOperation.Downgrade))
			{
				_relatedPackageOperation[ea.PackageId] = ea.Operation;
			}
			_engine.Log(LogLevel.Verbose, $"Operation after detecting RelatedMsiPackage - {_currentOperation}");
		}

		private void DetectMsiFeature(DetectMsiFeatureEventArgs ea)
		{
			// Keeps a nested map of package id, then feature id, then feature state, with the
			// inner map created on the first feature of each package.
			if (!_currentFeatures.ContainsKey(ea.PackageId))
				_currentFeatures[ea.PackageId] = new Dictionary<string, FeatureState>();

			_currentFeatures[ea.PackageId][ea.FeatureId] = ea.State;
		}

		private void DetectPackageComplete(DetectPackageCompleteEventArgs ea)
		{
			_currentPackages[ea.PackageId] = ea.State;
			// Present, non-redistributable packages go into the temporary list with an empty
			// product code.
			if (ea.State == PackageState.Present && !ea.PackageId.IsRedistPackage())
			{
				var package = new Package() { Id = ea.PackageId, ProductCode = "" };
				_allPreinstalledPackagesTemp.Add(package);
			}
		}

		private void DetectComplete(DetectCompleteEventArgs ea)
		{
			DetectCompleteEngine(ea);
			// Signalled only after `DetectCompleteEngine` returns, so the caller blocked in
			// `StartDetect` sees the graph and all fields already built.
			_detectFinished.Set();
		}

		public void DetectCompleteStartUiConfiguration()
		{
			_engine.Log(LogLevel.Verbose, "DetectComplete UI configuration " + "started");
			// Depends on `_graph` and the engine-side setup done in `DetectCompleteEngine`.
			treeView.ItemsSource = _graph.Nodes;
			CreateShortcuts.IsChecked = DesktopShortcuts.IsSet(_engine);
			InstallationConfig();
			// The snapshot is taken after the graph reports its used components, so it holds the
			// state as first detected.
			SaveFirstlyDetectedComponents();
			Tools.CompatibilityAnalyze(_engine, ref _xmlData, _cmdline);
			Tools.NotifyExtractor(_engine);
			AllCompatibilityCheckings();
			_engine.Log(LogLevel.Verbose, "DetectComplete UI successfully ended!");
		}

		private void DetectCompleteEngine(DetectCompleteEventArgs e)
		{
			// The graph model has to come first, because `_usefulData.TitleToId`, used for
			// external links, is set inside it.
			InitializeComponentGraphModel();
			DesktopShortcuts.Initialize(_engine);
			_externalLinks = Tools.GetExternalLinks(_engine, _usefulData.TitleToId);
			_externalUnifiedBootstrappersInfo = Tools.GetExternalUnifiedBootstrappersInfo(_engine);
			CacheFiles();
			_lackProcesses = new LackRelatedBundleProcess(_engine, _cmdline);
			PlanSilentInstallationFlow(e.Status);
			GetCurrentInstallPath();
			_engine.Log(LogLevel.Verbose, "DetectCompleteEngine successfully ended!");
		}

		private void InitializeComponentGraphModel()
		{
			_engine.LogVerbose($"[{nameof(InitializeComponentGraphModel)}]: started.");

			// Each service is checked right after lookup; a null result exits with code 350 before
			// anything uses it.
			_graph = Mef.GetService<IMsiGraph>();
			CloseIfWrong<IMsiGraph>(v => v == null, _graph);
			_graph.InitializeFromXml(_externalPackages, _bootstrapperApplicationData?.Data.Packages);

			_usefulData = Mef.GetService<IUsefulData>();
			CloseIfWrong<IUsefulData>(v => v == null, _usefulData);
			_usefulData.SetData(_bootstrapperApplicationData?.Data.Packages, _externalPackages);
			// The dictionary is filled from the graph nodes, so the graph must be initialized
			// first; `ExecOnInstall` then loads from its keys.
			_usefulData.FillPackagesDictionary(_graph.Nodes);

			ExecOnInstall.LoadDictionary(_usefulData.PackagesDictionary.Keys, _engine);

			_externalMsiActions = new ExternalMsiActions(_engine);

			_renamePackages = new RenamePackages(_engine);
			_renamePackages.RenameNodes(_graph.Nodes);

			_hiddenPackages = new HiddenPackages(_engine);
			_hiddenPackages.HideNodes(_graph.Nodes);

			_windowsRestrictions = Mef.GetService<IWindowsRestrictions>();
			CloseIfWrong<IWindowsRestrictions>(v => v == null, _windowsRestrictions);

			_locDefaultSet = new LocDefaultSet(_engine, _graph.Nodes);

			_packagesGroups = new PackagesGroups(_engine);
			_packagesGroups.RecreateNodesInGroups(_graph.Nodes);

			_dependencies = Mef.GetService<IDependencies>();
			CloseIfWrong<IDependencies>(v => v == null, _dependencies);

			DetectCompleteCollectInformationAboutPackages();

			_engine.LogVerbose($"[{nameof(InitializeComponentGraphModel)}]: finished.");
		}

		private void CloseIfWrong<T>(Predicate<T> objectIsWrong, T compareObject)
		{
			// Returns when the predicate is null or returns false; only an explicit true logs the
			// type name and exits.
			if (objectIsWrong?.Invoke(compareObject) != true)
				return;

			_engine.LogError($"[{nameof(CloseIfWrong)}]: object with type {typeof(T).Name} is wrong.");
			interactionService.CloseUIAndExit(350);
		}
		private bool CacheFiles()
		{
			try
			{
				Tools.CopyExtractorToTempDirectory(_engine, _cmdline);

				// With no bundle path, caching stops here; the `finally` block still schedules
				// removal of the original source folder's files.
				if (string.IsNullOrWhiteSpace(CheckBurnPath()))
				{
					_engine.LogVerbose("Failed to CacheFiles, because bundle is not found.");
					return false;
				}

				// Preinstalled packages are cached (every file, MSP and CAB included) before
				// the product distributive is locked.
				CopyCache(_allPreinstalledPackages, restoreCache: true, checkBundle: true);
				GetInformationAboutExternalMsiActions();
				BlockProductDistributive();

				return true;
			}
			catch (Exception e) when (e.IsOverallHandledException())
			{
				e.HandleException(_engine, $"Unexpected exception on {nameof(DetectCompleteEngine)} while {nameof(CacheFiles)}.");
				return false;
			}
			finally
			{
				if (_engine.Contains("WixBundleOriginalSourceFolder"))
				{
					Tools.DelayRemoveFilesInFolder(_engine["WixBundleOriginalSourceFolder"]);
				}
			}
		}

		private void DetectCompleteEngineStartSilentPlan()
		{
			_engine.Log(LogLevel.Verbose, "Start compatibility checking " + "in silent mode");

			// An uninstall command always maps to Remove. Otherwise only a major upgrade sets
			// Upgrade, and any other case keeps the current `_chosenPath`.
			if (_bootstrapper.Command.Action == LaunchAction.Uninstall)
			{
				_chosenPath = ChosenPath.Remove;
				CompatibilityEndedNonInteractive();
			}
			else
			{
				if (_currentOperation == RelatedOperation.MajorUpgrade)
					_chosenPath = ChosenPath.Upgrade;

				CompatibilityCheckingNotUninstall();
			}
		}
		private void SaveFirstlyDetectedComponents()
		{
			_graph.CheckUsedComponents(_usedComponents, _somethingInstallInPackage, _usedPackages);

			_engine.Log(LogLevel.Verbose, "Saving used components in DetectComplete");

			// The JSON round trip builds new dictionaries, so later edits to the live maps leave
			// the snapshot unchanged.
			string json = JsonConvert.SerializeObject(_usedComponents);
			_firstlyUsedComponents = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, bool>>>(json);

			json = JsonConvert.SerializeObject(_somethingInstallInPackage);
			_firstlySomethingInstallInPackage = JsonConvert.DeserializeObject<Dictionary<string, bool>>(json);
		}

		private void RestoreFirstlyDetectedComponents()
		{
			_engine.Log(LogLevel.Verbose, "Restoring used components");

			// Restoring also goes through JSON, so the snapshot stays intact for later restores.
			string json = JsonConvert.SerializeObject(_firstlyUsedComponents);
			_engine.Log(LogLevel.Verbose, "Used components after DetectComplete: " + json);
			_usedComponents = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, bool>>>(json);

			json = JsonConvert.SerializeObject(_firstlySomethingInstallInPackage);
			_engine.Log(LogLevel.Verbose, "Something installed in packages after DetectComplete: " + json);
			_somethingInstallInPackage = JsonConvert.DeserializeObject<Dictionary<string, bool>>(json);
		}

		private void GetPreviousRelatedBundleSetOfPackages()
		{
			string setOfPackages = RegistryHelpers.GetRegistryValue32($@"SOFTWARE\LanteVan\Setup\Products\UnifiedBootstrapper\{_engine["GlobalUpgradeKey"]}\", "SetOfPackages")?.ToString();
			if (!string.IsNullOrEmpty(setOfPackages))
			{
				// The stored value is a semicolon-separated list, for example "A;B" adds A and B.
				foreach (string name in setOfPackages.Split(';'))
				{
					_previousBundleSetOfPackages.Add(name);
				}
				_engine.Log(LogLevel.Verbose, "Previous bundle set of components - " + JsonConvert.SerializeObject(_previousBundleSetOfPackages));
			}
		}

		private void DetectRelatedMsiPackageUpgrade(DetectRelatedMsiPackageEventArgs ea, ref Package package)
		{
			_engine.Log(LogLevel.Verbose, "DetectRelatedMsiPackage - upgrade actions");
			package.Upgrade = true;
			_externalPackages.Add(package);

			// For the main package, the operation follows the event unless a downgrade was
			// flagged. The old version is set here only if related-bundle detection did not set it
			// first.
			if (_engine.IsMainPackage(package.Id))
			{
				if (!_downgradeValue)
				{
					_currentOperation = ea.Operation;
				}

				if (string.IsNullOrEmpty(_oldVersion))
				{
					_oldVersion = ea.Version.Major + "." + ea.Version.Minor + "." + ea.Version.Build + "." + ea.Version.Revision;
				}
			}
			else if (!(_downgradeValue ||
					   _currentOperation == RelatedOperation.MajorUpgrade ||
					   _stateValue == InstallationState.Modify))
			{
				// A non-main package forces Install unless a downgrade, a major upgrade or an
				// already-installed (Modify) state was seen.
				_currentOperation = RelatedOperation.Install;
			}
		}
	}
}
