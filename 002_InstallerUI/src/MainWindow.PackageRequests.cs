using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using InstallerAPI;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.InstallProcess;
using InstallerUI.InstallProcess.PackageActions;
using InstallerUI.ModalWindows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using PackageCommands = InstallerUI.InstallProcess.PackageCommands;

namespace InstallerUI
{
	public partial class MainWindow
	{
		private void PlanComplete(PlanCompleteEventArgs ea)
		{
			SetAdditionalEngineVariables();
			if (ea.Status != 0)
			{
				FinalWindow.ShowError((_errorAfterExternalPackage != 0) ? _errorAfterExternalPackage : ea.Status, FinalWindowVm.Options.NotSet);
				return;
			}
			PackageCommands.IPackageCommandsFactory packageCommandsFactory = new PackageCommands.PackageCommandsFactory(_chosenPath, _allPreinstalledPackages.Select((Package x) => x.Id).ToList());
			_packagesStates = new PackagesStates(_engine, packageCommandsFactory, _finalPlanedPackages);
			_engine.Log(LogLevel.Verbose, "Final planed packages - " + JsonConvert.SerializeObject(_finalPlanedPackages));
			_engine.Log(LogLevel.Verbose, "Final planed packages/features - " + JsonConvert.SerializeObject(_finalPlanedComponents));
			if (_bootstrapper.Command.Display == Display.None && (_chosenPath == ChosenPath.Install || _chosenPath == ChosenPath.Repair) && !_cmdline.ContainsKey("-silentrepair"))
			{
				_compatNodes = new ObservableCollection<CompatNode>();
				_xmlData.GetIncompatibilities(_engine, _finalPlanedPackages, _finalPlanedComponents, _usefulData, ref _compatNodes);
				if ((_xmlData.WarningCompatibilityDetected && _compatNodes.Count != 0) || _xmlData.CriticalCompatibilityDetectedOnInstall)
				{
					_engine.Log(LogLevel.Verbose, "Incompatibility detected in onInstall time! Installation will be canceled.");
					interactionService.CloseUIAndExit(MsiReturnCodes.CUSTOM_ERROR_INCOMPATIBILITY_FOUND);
					return;
				}
			}
			if (_bootstrapper.Command.Action == LaunchAction.Help)
			{
				Tools.NotifyExtractor(_engine);
				interactionService.RunOnUIThread(delegate
				{
					UseStandartSet();
					new HelpWindow(_engine, _graph).ShowDialog();
					_exitCode = 0;
					interactionService.CloseUIAndExit(_exitCode);
				}, "PlanComplete");
			}
			else
			{
				RunApplyOnPlanCompleted();
			}
		}

		private void SetAdditionalEngineVariables()
		{
			string value = ((_cmdline != null && _cmdline.SkipCheckingInCompability) ? string.Format("{0:G}", Microsoft.Tools.WindowsInstallerXml.YesNoType.Yes) : string.Format("{0:G}", Microsoft.Tools.WindowsInstallerXml.YesNoType.No));
			_engine["SkipCheckingIncompatibility"] = value.ToLowerInvariant();
		}

		private void RunApplyOnPlanCompleted()
		{
			_allPreinstalledPackages.ApplyAction(delegate(Package package)
			{
				package.ApplyAssignedActions();
			});
			if (RaisePlanCompletedBeforeApplyingEvent(_allPreinstalledPackages, _finalPlanedPackages, _packagesStates))
			{
				UserQuit();
			}
			else
			{
				_engine.Apply(interactionService.GetMainWindowHandle());
			}
		}

		private bool RaisePlanCompletedBeforeApplyingEvent(IEnumerable<Package> exPackages, IDictionary<string, bool> plannedPackages, PackagesStates packagesStates)
		{
			_engine.LogVerbose("RaisePlanCompletedBeforeApplyingEvent");
			var e = new InstallerUI.ModalWindows.Messaging.Events.PlanCompletedBeforeApplyingEventArgs((from package in exPackages
			where plannedPackages.ContainsKey(package.Id) && plannedPackages[package.Id]
			select new
			{
				Package = package,
				Action = packagesStates[package.Id]
			}).Select(x => new InstallerUI.ModalWindows.Messaging.Events.PlannedPackageInfo(x.Package, x.Action)).ToList());
			PlanCompletedBeforeApplyingEvent?.Invoke(this, e);
			return e.Cancel;
		}

		private void PlanPackageBeginInstallOrRepair(PlanPackageBeginEventArgs ea)
		{
			if (!_somethingInstallInPackage.ContainsKey(ea.PackageId))
			{
				_engine.Log(LogLevel.Verbose, "PlanPackageBeginInstallOrRepair: Skipp checking package " + ea.PackageId + " state");
				return;
			}
			_engine.Log(LogLevel.Verbose, $"Set state of package {ea.PackageId} into - {_somethingInstallInPackage[ea.PackageId]}");
			_engine.Log(LogLevel.Verbose, $"Previous state - {ea.State}");
			_engine["MAINLINEINSTALLATIONMODE"] = "OverWrite";
			if (_relatedPackageOperation.ContainsAndEqual(ea.PackageId, RelatedOperation.Downgrade))
			{
				_engine.Log(LogLevel.Verbose, "Already installed higher version of product - " + ea.PackageId);
				ea.State = RequestState.None;
			}
			else if (_somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true))
			{
				if (_chosenPath == ChosenPath.Repair)
				{
					ea.State = RequestState.Repair;
					DesktopShortcuts.RestorePackageDesktopShortcutValue(_engine, ea.PackageId, GetProductRegistryEntry(ea.PackageId));
				}
				else
				{
					ea.State = RequestState.Present;
					DesktopShortcuts.SetPackageDesktopShortcutState(_engine, ea.PackageId, null);
				}
			}
			else if (_currentPackages[ea.PackageId] != PackageState.Present)
			{
				ea.State = RequestState.Absent;
			}
			_engine.Log(LogLevel.Verbose, $"New state - {ea.State}");
		}

		private string GetProductRegistryEntry(string packageId)
		{
			return _allPreinstalledPackages?.FirstOrDefault((Package x) => StringComparer.InvariantCultureIgnoreCase.Equals(x.Id, packageId))?.ProductRegistryEntry;
		}

		private void PlanPackageBeginSilentRepair(PlanPackageBeginEventArgs ea)
		{
			_engine.Log(LogLevel.Verbose, "Plan package in repair silent bootstrapper mode");
			_engine.Log(LogLevel.Verbose, $"Previous state - {ea.State}");
			_engine["MAINLINEINSTALLATIONMODE"] = "OverWrite";
			if (_relatedPackageOperation.ContainsAndEqual(ea.PackageId, RelatedOperation.Downgrade))
			{
				_engine.Log(LogLevel.Verbose, "Already installed higher version of product - " + ea.PackageId);
				ea.State = RequestState.None;
			}
			else if (_somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true) && _actualPackages.ContainsAndEqual(ea.PackageId, true))
			{
				ea.State = ((_chosenPath == ChosenPath.Repair) ? RequestState.Repair : RequestState.Present);
			}
			else if (_currentPackages[ea.PackageId] != PackageState.Present)
			{
				ea.State = RequestState.Absent;
			}
			_engine.Log(LogLevel.Verbose, $"New state - {ea.State}");
		}

		private void PlanPackageBeginUpgrade(PlanPackageBeginEventArgs ea)
		{
			if (_somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true))
			{
				if (!DesktopShortcuts.IsUndefined(_engine))
				{
					DesktopShortcuts.SetPackageDesktopShortcutState(_engine, ea.PackageId, null);
				}
				else
				{
					DesktopShortcuts.RestorePackageDesktopShortcutValue(_engine, ea.PackageId, GetProductRegistryEntry(ea.PackageId));
				}
			}
			if (_relatedPackageOperation.ContainsAndEqual(ea.PackageId, RelatedOperation.Downgrade))
			{
				if (_cmdline.DowngradeApproved)
				{
					_engine["DowngradeApproved"] = "yes";
					ea.State = RequestState.Present;
				}
				else
				{
					_engine.Log(LogLevel.Verbose, "Already installed higher version of product - " + ea.PackageId);
					ea.State = RequestState.None;
				}
				return;
			}
			bool somethingInstalled = _somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true);
			_engine.Log(LogLevel.Verbose, $"Something installed for {ea.PackageId} - {somethingInstalled}");
			if (!_isRelatedBundlePresent || !_previousBundleSetOfPackages.Contains(ea.PackageId))
			{
				RequestState previousState = ea.State;
				ea.State = (somethingInstalled ? RequestState.Present : RequestState.None);
				_engine.Log(LogLevel.Verbose, $"new {ea.PackageId} state: {previousState} -> {ea.State}");
				return;
			}
			_engine.Log(LogLevel.Verbose, "Previous bundle included: " + ea.PackageId);
			if (_relatedPackageOperation.ContainsKey(ea.PackageId))
			{
				if (!somethingInstalled)
				{
					ea.State = RequestState.None;
				}
				_engine.Log(LogLevel.Verbose, $"Related package operation for this package: {_relatedPackageOperation[ea.PackageId]}");
			}
			else if (_currentPackages[ea.PackageId] != PackageState.Present)
			{
				_engine.Log(LogLevel.Verbose, "Package will not be installed");
				ea.State = RequestState.Absent;
			}
			else
			{
				_engine.Log(LogLevel.Verbose, "This package have same version like previous");
			}
		}

		private void PlanPackageBeginEdit(PlanPackageBeginEventArgs ea)
		{
			Package externalPackage = _externalPackages.FirstOrDefault((Package x) => x.Id.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase));
			if (externalPackage != null)
			{
				Package bundlePackage = _bootstrapperApplicationData.Data.Packages.First((Package x) => x.Id.Equals(ea.PackageId, StringComparison.InvariantCultureIgnoreCase));
				bool installedVersionIsOlder = Tools.CompareVersions(_engine, externalPackage.Version, bundlePackage.Version) < 0;
				ea.State = (installedVersionIsOlder && _somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true)) ? RequestState.Present : RequestState.None;
				return;
			}
			_engine["MAINLINEINSTALLATIONMODE"] = "Modify";
			if (_somethingInstallInPackage.ContainsAndEqual(ea.PackageId, true))
			{
				ea.State = RequestState.Present;
				DesktopShortcuts.SetPackageDesktopShortcutState(_engine, ea.PackageId, null);
			}
			else
			{
				if (_currentPackages[ea.PackageId] != PackageState.Present)
				{
					ea.State = RequestState.Absent;
				}
				DesktopShortcuts.RestorePackageDesktopShortcutValue(_engine, ea.PackageId, GetProductRegistryEntry(ea.PackageId));
			}
		}

		private void PlanPackageBeginRemove(PlanPackageBeginEventArgs ea)
		{
			if (Tools.GetProductsThatUseThisPackageEx(new InstallerTools.ExternalUsagesInfo(_engine, ea.PackageId, _externalLinks, _usefulData, _externalUnifiedBootstrappersInfo, _allPreinstalledPackages)).Any())
			{
				_engine.Log(LogLevel.Verbose, "This package need for another product!");
				ea.State = RequestState.None;
			}
			else
			{
				if (!_cmdline.ContainsKey("-burnsilentuninstall") && (_cmdline.ContainsKey("-silentuninstall") || (_somethingInstallInPackage.ContainsKey(ea.PackageId) && _somethingInstallInPackage[ea.PackageId])))
				{
					_engine.Log(LogLevel.Verbose, "This package will be deleted!");
					ea.State = RequestState.Absent;
				}
				else if (_cmdline.ContainsKey("-burnsilentuninstall"))
				{
					bool leftOutOfNextBundle = _usefulData.IdToUpgradeCode.ContainsKey(ea.PackageId) && !_nextPackages.Contains(_usefulData.IdToUpgradeCode[ea.PackageId]);
					if ((_currentPackages[ea.PackageId] == PackageState.Present) & leftOutOfNextBundle)
					{
						_engine.Log(LogLevel.Verbose, "This package will be deleted!");
						ea.State = RequestState.Absent;
					}
					else
					{
						_engine.Log(LogLevel.Verbose, "This package will not be deleted!");
						ea.State = RequestState.None;
					}
				}
				else
				{
					ea.State = ((_currentPackages[ea.PackageId] == PackageState.Present) ? RequestState.Present : RequestState.Absent);
				}
			}
			if (!_cmdline.SaveUserData)
			{
				_engine["DELETEUDATA"] = "Yes";
			}
			
			DesktopShortcuts.RestorePackageDesktopShortcutValue(_engine, ea.PackageId, GetProductRegistryEntry(ea.PackageId));
		}

		private void PlanPackageBeginCleanSilentInstall(PlanPackageBeginEventArgs ea)
		{
			if (_usedComponents != null && _usedComponents.ContainsKey(ea.PackageId) && !_usedComponents[ea.PackageId].Values.Any((bool x) => x))
			{
				_engine.Log(LogLevel.Verbose, "All features of " + ea.PackageId + " disabled. Package will not be installed!");
				ea.State = RequestState.Absent;
			}
		}

		private bool CheckData()
		{
			if (!_dependencies.CheckValid())
			{
				_engine.Log(LogLevel.Verbose, "Check dependencies failed");
				return false;
			}
			if (!_windowsRestrictions.CheckValid())
			{
				_engine.Log(LogLevel.Verbose, "Check restrictions failed");
				return false;
			}
			return true;
		}
		
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
			return System.Delegate.CreateDelegate(delegateType, this, handler);
		}
	}
}
