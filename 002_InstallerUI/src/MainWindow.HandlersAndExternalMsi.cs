/*
 * Handles the main window's button, checkbox, hyperlink and closing events, and runs the external
 * MSI packages that sit outside the bundle's own chain. The event handlers move the wizard between
 * tabs through _currentTab and end the UI through interactionService with the shared _exitCode.
 * The package runners build a command line per package from _externalPackageInformation, run it
 * through cmd.exe, and report into two shared fields: _needRebootAfterExternalPackage on a
 * reboot-required code and _errorAfterExternalPackage on any other failure. Each install, modify
 * and rollback runner first passes every preinstalled package through GetAllFeaturesToPackage,
 * which clears service DeleteFlag registry values. The install runner fills
 * _externalPackageInformation itself through GetInfoAboutPackages, while the modify runner and the
 * rollbacks use whatever was last stored there.
 */
namespace InstallerUI
{
    #region usings

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;

    using InstallerAPI.Common;
    using InstallerAPI.Enumeration;
    using InstallerAPI.Extensions;

    using InstallerResources;

    using InstallerUI.ConfigActions;
    using InstallerUI.Extensions;
    using InstallerUI.Graph;
    using InstallerUI.Graph.Validation;
    using InstallerUI.InstallerTools;
    using InstallerUI.InstallPrepare;
    using InstallerUI.InstallPrepare.BootstrapperModel;
    using InstallerUI.InstallProcess;
    using InstallerUI.InstallProcess.PackageActions;
    using InstallerUI.InstallProcess.PackageCommands;
    using InstallerUI.Various;
    using InstallerUI.Various.Disposables;

    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    using Newtonsoft.Json;

    using Ookii.Dialogs.Wpf;

    using Application = System.Windows.Application;
    using Exception = System.Exception;
    using File = System.IO.File;
    using Tab = InstallerUI.InstallProcess.Tabs;
    using Thread = System.Threading.Thread;
    #endregion

    public partial class MainWindow
    {
        #region methods

        /// <summary>
        /// Returns from the compatibility tab to component editing. PreviousTab is set before
        /// OpenEditComponents runs, so that screen is opened knowing the compatibility tab came
        /// before it. The bool result and the out value of the following free-space check are both
        /// discarded.
        /// </summary>
        private void Back_Compat_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Pushed back button in compatibility menu");

            _currentTab.PreviousTab = Tab.CompatibilityTab;
            OpenEditComponents();
            HasEnoughFreeSpace(out _, true);
        }

        /// <summary>
        /// Reruns the compatibility analysis. The tree and both buttons are locked and the loader
        /// is shown first, so the user cannot act on stale results while the analysis runs.
        /// </summary>
        private void Repeat_Compat_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Pushed repeat button in compatibility menu");
            var bc = new BrushConverter();
            
            treeViewCompat.IsEnabled = false;
            // Tints the tree background so it reads as inactive while it is disabled.
            treeViewCompat.Background = (Brush)bc.ConvertFrom("#FFF5F2F2");
            Repeat_Compat.Style = (Style)FindResource("ButtonStyleDisabled");
            Continue_Compat.Style = (Style)FindResource("ButtonStyleDisabled");

            CompatLoader.Visibility = Visibility.Visible;

            // The analysis runs on its own thread so the UI thread stays responsive.
            // OpenCompatWindow is then queued back onto the UI thread through the dispatcher. If
            // Dispatcher is null, the analysis still finishes but the window is not reopened.
            new Thread(() =>
                {
                    Tools.CompatibilityAnalyze(_engine, ref _xmlData, _cmdline);
                    Dispatcher?.BeginInvoke((Action)OpenCompatWindow);
                })
                .Start();
        }

        private void Continue_Compat_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Continue install in compatibility menu");
            // The next step is passed in as a callback. Whether and when it runs is decided by
            // GoToNextActionFromCompabilityTab.
            GoToNextActionFromCompabilityTab(() => OpenInstallProcess(null, null));
        }

        /// <summary>
        /// This handler and the next two do the same thing: they end the UI with _exitCode as it
        /// stands, without the confirmation dialog that MainWindow_Closing shows.
        /// </summary>
        private void Cancel_MainMenu_Click(object sender, RoutedEventArgs e)
        {
            interactionService.CloseUIAndExit(_exitCode);
        }

        private void Cancel_AdjustComp_Click(object sender, RoutedEventArgs e)
        {
            interactionService.CloseUIAndExit(_exitCode);
        }

        private void CancelInstallButton_Click(object sender, RoutedEventArgs e)
        {
            interactionService.CloseUIAndExit(_exitCode);
        }

        /// <summary>
        /// Decides what closing the window means on each tab. In help mode it quits with 0. Before
        /// installation starts, it asks for confirmation and either quits with the user-exit code
        /// or cancels the close. During installation, it pauses and asks whether to cancel. On tabs
        /// that are already cancelling, rolling back or running final actions, it refuses to close.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Exit!");
            
            // The help screen quits with code 0 right away, and no confirmation is asked.
            if (interactionService.IsHelp())
            {
                interactionService.Quit(0);
                return;
            }

            switch (_currentTab.Tab)
            {
                case Tab.CompatibilityTab:
                case Tab.MainMenu:
                case Tab.AdjustComp:
                // On the pre-install tabs, a null dialog result counts as "no". A confirmed exit
                // quits with ERROR_INSTALL_USEREXIT. Otherwise e.Cancel keeps the window open.
                case Tab.Checkboxes:
                {
                    _engine.Log(LogLevel.Verbose, "Pushed exit button");
                    var realyExitWindow = new RealyExitWindow(_engine, e);
                    CancelFromUser = realyExitWindow.ShowDialog() ?? false;
                    if (CancelFromUser)
                    {
                        interactionService.Quit(MsiReturnCodes.ERROR_INSTALL_USEREXIT);
                        return;
                    }

                    e.Cancel = true;
                    
                    break;
                }
                case Tab.InstallProcess:
                {
                    _engine.Log(LogLevel.Verbose, "Pushed pause install button");
                    // The dialog is created here but shown only in the else branch.
                    var cancelInstallWindow = new CancelInstallWindow(_engine, e);

                    // If the user already approved cancelling and no custom progress is running,
                    // the state moves straight to the cancel tab without asking again. The tab is
                    // changed only while IsNotFinalTab holds, so a finished install is not pushed
                    // back into cancellation.
                    if (_customProgress == null && CancelFromUser)
                    {
                        _engine.Log(LogLevel.Verbose, "Cancel install approved");
                        if (_currentTab.IsNotFinalTab)
                        {
                            _currentTab.Tab = Tab.CancelInstallProcess;
                            CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
                        }
                    }
                    else
                    {
                        // Marks the install as paused and stops the progress animation before the
                        // modal question is asked.
                        _currentTab.Tab = Tab.InstallProcessPaused;

                        _customProgress?.Stop();

                        // A null dialog result counts as declining.
                        CancelFromUser = cancelInstallWindow.ShowDialog() ?? false;
                        if (CancelFromUser)
                        {
                            _engine.Log(LogLevel.Verbose, "Cancel install approved");
                            if (_currentTab.IsNotFinalTab)
                            {
                                _currentTab.Tab = Tab.CancelInstallProcess;
                                CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
                            }
                        }
                        else
                        {
                            _engine.Log(LogLevel.Verbose, "Cancel install declined");
                            if (_currentTab.IsNotFinalTab)
                            {
                                _currentTab.Tab = Tab.InstallProcess;
                            }
                        }

                        // _pauseEvent is signalled on both answers, so any code waiting on it can
                        // carry on. This is why the tab is set to cancel or back to InstallProcess
                        // before the Set call. The progress animation restarts afterwards.
                        _pauseEvent.Set();
                        _customProgress?.Start();
                    }

                    break;
                }
                // Once cancellation, rollback or final actions are under way, closing the window
                // is refused.
                case Tab.CancelInstallProcess:
                case Tab.RollbackInstallProcess:
                case Tab.InstallFinalActions:
                case Tab.UpgradeFinalActions:
                case Tab.RemoveFinalActions:
                    e.Cancel = true;

                    break;
                // An unlisted tab is only logged. e.Cancel is left untouched here.
                default:
                    _engine.LogError(string.Format(@"[{0}]: unexpected behavior for tab {1}.", nameof(MainWindow_Closing), _currentTab?.Tab));
                    
                    break;
            }
        }

        /// <summary>
        /// Acts only on the reboot, cancel and error final tabs; on any other tab the click is just
        /// logged. It turns on auto-reboot and makes sure the exit code asks for a restart before
        /// the UI closes.
        /// </summary>
        private void FinalButton2_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Pushed 2nd button in final menu");
            
            if (_currentTab.Tab != Tab.FinalTabReboot && _currentTab.Tab != Tab.FinalTabCancel && _currentTab.Tab != Tab.FinalTabError)
            {
                _engine.LogVerbose(string.Format(@"[{0}]: No action detected for {1}.", nameof(FinalButton2_Click), FinalButton2.Content));
                return;
            }

            _cmdline.Autoreboot = true;

            // An exit code that already signals a reboot is kept as it is. Otherwise the switch
            // picks a replacement. For example, on FinalTabError with a non-reboot code, the
            // default branch sets ERROR_SUCCESS_REBOOT_REQUIRED.
            if (!MsiReturnCodes.IsRebootComputerCode(_exitCode))
            {
                var oldExitCode = _exitCode;
                switch (_currentTab.Tab)
                {
                    case Tab.UpgradeFinalActions:
                    case Tab.InstallFinalActions:
                        _exitCode = MsiReturnCodes.ERROR_INSTALL_SUSPEND;
                        break;
                    default:
                        _exitCode = MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED;
                        break;
                }
                _engine.LogVerbose($@"Exit Code switched: {oldExitCode} -> {_exitCode}. Need restart Windows.");
            }

            interactionService.CloseUIAndExit(_exitCode);
        }

        private void FinalButton3_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Pushed 3rd button in final menu");
            // The configured processes are started in GUI mode only after a successful install.
            // The UI closes with the same _exitCode either way.
            if (_installSuccess)
            {
                StartProcesses(StartMode.Gui);
            }

            interactionService.CloseUIAndExit(_exitCode);
        }

        private void AutorebootClicked(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Autorestart checkbox pushed");

            // Two checkboxes feed the same flag. Auto-reboot stays on while either one is checked
            // and turns off only when both are cleared. An indeterminate (null) state counts as
            // unchecked.
            _cmdline.Autoreboot = Autoreboot.IsChecked == true || AutorebootUpgrade.IsChecked == true;
        }

        private void CreateShortCutsClicked(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "CreateShortCuts checkbox pushed");
            // The nullable checkbox state is passed through as it is, so an indeterminate state
            // reaches DesktopShortcuts.Set as null.
            DesktopShortcuts.Set(_engine, CreateShortcuts.IsChecked);
        }

        #region AdjustComp menu events

        private void StandartSet_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Standart set activated");
            
            // The default selection is applied before the Next button style is recomputed, because
            // that style depends on which nodes are checked.
            UseStandartSet();
            OnNextButtonOnEditPathChangeStyle();
        }

        private void UseStandartSet()
        {
            _engine.Log(LogLevel.Verbose, "Use default set of components");
            // The default set receives the graph nodes, the IDs of every preinstalled package and
            // the chosen scenario. A full validation follows so that dependencies and free-space
            // figures match the new selection.
            _locDefaultSet.SetComponents(_graph.Nodes, _allPreinstalledPackages.Select(p => p.Id).ToList(), _chosenPath);
            ValidateGraph();
        }

        /// <summary>
        /// Performs validation requests on the common graph.
        /// </summary>
        private void ValidateGraph()
        {
            // The install path is read from the text box, not from the engine, so a path typed but
            // not yet confirmed still drives the free-space calculation. Results reach the
            // free-space controls through the UpdateFreeSpaceControls callback.
            _graph.ValidateStandard(
                new GraphExtensions.StandardValidationData
                    {
                        InstallPath = tb_DefaultPathText.Text,
                        Scenario = _chosenPath,
                        RelatedOperations = _relatedPackageOperation,
                        InstalledComponents = _previousInstalledComponents
                    },
                new Action<IValidationResult>[] { UpdateFreeSpaceControls });
        }

        /// <summary>
        /// Performs validation requests based on optional dependencies on a single node ("light" validation).
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void OnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // The direct cast requires each checkbox's DataContext to be a Node; any other binding
            // throws InvalidCastException. Unlike ValidateGraph, no related operations are passed
            // here.
            var node = (Node)((CheckBox)sender).DataContext;
            _graph.ValidateDependencies(
                new GraphExtensions.DependencyValidationData
                    {
                        InstallPath = tb_DefaultPathText.Text,
                        Scenario = _chosenPath,
                        InstalledComponents = _previousInstalledComponents,
                        Component = node
                    },
                new Action<IValidationResult>[] { UpdateFreeSpaceControls });

            OnNextButtonOnEditPathChangeStyle();

            // An empty selection is only logged here. Disabling the Next button is handled by the
            // style update above.
            if (!_graph.AnyChecked())
            {
                _engine.LogVerbose("All components are not chosen");
            }
        }

        /// <summary>
        /// Recomputes the Next button style after a 150 ms delay, on a background executor, then
        /// applies it on the UI thread. Since &amp;&amp; binds tighter than ||, the button is
        /// disabled when nothing is checked, or when the graph has several packages and the user
        /// changed nothing for the chosen path. For example, one package with one node checked
        /// gives enabled; three packages at their defaults gives disabled. If interactionService is
        /// null, nothing is applied.
        /// </summary>
        private void OnNextButtonOnEditPathChangeStyle()
        {
            ActionExecutorFactory.GetDeferredExecutor(TimeSpan.FromMilliseconds(150))
                .EngageBackground(
                    () =>
                        {
                            interactionService?.RunOnUIThread(
                                () =>
                                    {
                                        Next_AdjustComp.Style = !_graph.AnyChecked()
                                                                || _graph.HasMultiplePackages()
                                                                && !_graph.UserMadeChanges(_chosenPath)
                                                                    ? (Style)FindResource("ButtonStyleDisabled")
                                                                    : (Style)FindResource("ButtonStyleEnabled");
                                    },
                                nameof(OnNextButtonOnEditPathChangeStyle));
                        },
                    $"{nameof(MainWindow)}{nameof(OnNextButtonOnEditPathChangeStyle)}");
        }

        private void DefaultPath_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "Chosen install path link pushed");

            var folderBrowser = new VistaFolderBrowserDialog();
            // The folder form check runs before the dialog opens, and its result is not used here.
            CheckInstallFolderForm(true);
            var currentPath = Path.GetFullPath(tb_DefaultPathText.Text);
            folderBrowser.SelectedPath = currentPath;
            // A cancelled or closed dialog leaves both the path and the engine untouched.
            if (folderBrowser.ShowDialog(this) != true)
            {
                return;
            }

            // ActionWrapper receives one action that creates the current folder and one that
            // deletes empty folders under it. The using block bounds the wrapper's lifetime around
            // the whole path change.
            using (ActionWrapper.Create(() => { Tools.CreateDirectory(currentPath); }, () => { Tools.DeleteEmptyFolders(currentPath); }))
            {
                string newPath = folderBrowser.SelectedPath;
                tb_DefaultPathText.Text = newPath;

                // Both checks read the text box, so it is updated first. Because &&
                // short-circuits, the folder form is not checked when free space is insufficient.
                // Only when both pass is the engine's install folder changed.
                if (HasEnoughFreeSpace(out _, true) && CheckInstallFolderForm(true))
                {
                    _engine.SetInstallFolder(newPath);
                    // The comparison ignores case, so C:\App and c:\app count as the same path,
                    // and in that case no cleanup runs under the new path.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(currentPath, newPath))
                    {
                        Tools.DeleteEmptyFolders(newPath);
                    }
                }
                else
                {
                    // The engine keeps its previous install folder when the new one is rejected.
                    ShowInvalidInstallLocationMessage();
                }
            }
        }

        /// <summary>
        /// The hyper link_ mouse left button down.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void HyperLink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            // Senders that are not Hyperlink objects are ignored.
            var link = sender as Hyperlink;
            if (link == null)
            {
                return;
            }

            try
            {
                // UseShellExecute opens the URI with the system's default handler. The returned
                // Process is disposed at once, because only the launch matters.
                using (Process.Start(new ProcessStartInfo(link.NavigateUri.ToString()) { UseShellExecute = true }))
                {
                    _engine.LogSeverity(nameof(HyperLink_MouseLeftButtonDown), null);
                }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(_engine, "Hyperlink");
            }
        }

        #endregion

        #region Install and Modify methods

        /// <summary>
        /// Returns the package's non-blank feature names in their PackageFeatures order, duplicates
        /// included. As a side effect, it deletes the DeleteFlag value from the registry key of
        /// every service listed for those features in ServiceFeature. The install, modify,
        /// remove-rollback and bundle-repair code all call it first.
        /// </summary>
        internal static List<string> GetAllFeaturesToPackage(IEngineWrapper engine, Package package)
        {
            engine.Log(LogLevel.Verbose, "Cleaning reboot flags for package - " + package.Id);

            var allPackageFeatures = package.PackageFeatures.Where(x => !string.IsNullOrWhiteSpace(x.Feature)).Select(x => x.Feature).ToList();

            // Only features that have an entry in ServiceFeature are processed. Features with a
            // blank Feature are dropped before this loop, and they are also left out of
            // the returned list.
            foreach (var f in allPackageFeatures.Where(f => package.ServiceFeature.ContainsKey(f)))
            {
                // For Monitor deleting flag from IplirLwf
                if (StringComparer.InvariantCultureIgnoreCase.Equals(f, "Monitor"))
                {
                    package.ServiceFeature[f].Add("IplirLwf");
                }

                // Each feature's entry in ServiceFeature holds service names. Each name becomes a
                // key under the Services branch.
                foreach (var sfeature in package.ServiceFeature[f])
                {
                    // For example, the service name "IplirLwf" gives
                    // SYSTEM\CurrentControlSet\Services\IplirLwf.
                    var regkey = Path.Combine(@"SYSTEM\CurrentControlSet\Services\", sfeature);

                    // Deleting "DeleteFlag" in services
                    RegistryHelpers.DeleteRegistryValue(engine, regkey, "DeleteFlag", false);
                }
            }

            return allPackageFeatures;
        }

        /// <summary>
        /// Fills _externalPackageInformation with the per-package command data for one scenario.
        /// Only packages flagged true in _actualPackages are included.
        /// </summary>
        private void GetInfoAboutPackages(IEnumerable<Package> packages, ChosenPath chosenPath)
        {
            _engine.Log(LogLevel.Verbose, "Getting information about changes in external packages");
            var actualPackages = packages.Where(package => _actualPackages[package.Id]).ToList();

            switch (chosenPath)
            {
                case ChosenPath.Edit:
                {
                    // Edit builds its information from the components in use rather than from MSI
                    // properties.
                    _externalPackageInformation = new ExternalPackagesInformation(_engine, actualPackages, _usedComponents);
                    break;
                }
                case ChosenPath.Install:
                {
                    var msiProperties = new MsiPropertyInformation
                                            {
                                                InstallLocation = _engine.GetInstallFolder()
                                            };
                    // Install passes the engine's current install folder as the MSI install
                    // location.
                    _externalPackageInformation = new ExternalPackagesInformation(_engine, actualPackages, chosenPath, msiProperties);
                    break;
                }
                case ChosenPath.Remove:
                {
                    // Remove sets DeleteUdata to "yes" unless the command line asks to keep user
                    // data, in which case the value is an empty string.
                    var msiProperties = new MsiPropertyInformation { DeleteUdata = !_cmdline.SaveUserData ? "yes" : string.Empty };
                    _externalPackageInformation = new ExternalPackagesInformation(_engine, actualPackages, chosenPath, msiProperties);
                    break;
                }

                default:
                {
                    // Any scenario other than Edit, Install or Remove leaves
                    // _externalPackageInformation as it was.
                    _engine.LogVerbose(string.Format(@"[{0}]: {1:G} is not supported.", nameof(GetInfoAboutPackages), chosenPath));

                    break;
                }
            }
        }

        /// <summary>
        /// Installs or repairs every external package and stops at the first failure. Before that,
        /// it clears service delete flags and rolls back the actions already assigned to each
        /// preinstalled package. It then rebuilds _externalPackageInformation for the Install
        /// scenario. It returns false with _errorAfterExternalPackage set on failure, and true
        /// otherwise.
        /// </summary>
        private bool InstallMsiPackages(string repairedPackages = "")
        {
            _engine.Log(LogLevel.Verbose, "Prepare for repair external msi packages");
            foreach (var p in _allPreinstalledPackages)
            {
                GetAllFeaturesToPackage(_engine, p);
                p.RollBackAssignedActions();
            }

            // Getting commands for repair all packages(i.e. repair already installed ones and install missing ones).
            GetInfoAboutPackages(_externalPackages, ChosenPath.Install);

            foreach (var package in _externalPackageInformation.Information)
            {
                // repairedPackages is the "-p=..." text from RepairPreviousBundle, searched
                // case-insensitively as a substring. For example, with "-p=A,B", a package keyed
                // "b" is skipped.
                if (repairedPackages.IndexOf(package.Key, StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    _engine.Log(LogLevel.Verbose, $"Package: {package.Key} already was repaired. Continue...");
                    continue;
                }

                package.Value.RestoreCache();
                // The information was built for Install, but the Restore scenario runs each
                // package in InstallOneByOne mode.
                var cmd = package.Value.GetCommandLine(_chosenPath == ChosenPath.Restore ? BootstrapperMode.InstallOneByOne : BootstrapperMode.Install);

                var exitCode = Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd);
                switch (exitCode)
                {
                    // A reboot-required code counts as success: the reboot is recorded and the
                    // loop continues.
                    case MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                    {
                        _needRebootAfterExternalPackage = true;
                        break;
                    }
                    case 0:
                    {
                        break;
                    }
                    // Any other non-zero code is stored and the loop stops, so the remaining
                    // packages are not processed.
                    default:
                    {
                        _engine.Log(LogLevel.Verbose, "Error while repairing package - " + package.Key + ".");
                        _errorAfterExternalPackage = exitCode;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the cached bootstrapper of the related bundle in quiet repair mode, naming every
        /// preinstalled package and its features. Through the ref argument it returns the package
        /// list it passed. If the bundle has no cache path, it returns at once and the argument is
        /// not changed.
        /// </summary>
        private void RepairPreviousBundle(ref string packages)
        {
            _engine.Log(LogLevel.Verbose, "Launch previous bootstrapper(if it exists) for repair");

            // Load BundleCachePath
            string bundleCachePath = GetRelatedBundleProperty(_relatedBundlePresentProductCode, "BundleCachePath");

            // If it is IsNullOrWhiteSpace - don't repair
            if (string.IsNullOrWhiteSpace(bundleCachePath))
            {
                _engine.LogVerbose($@"Related BundleCachePath for bundle [{_relatedBundlePresentProductCode}] is not presented.");
                return;
            }

            // Count all features for each product and get packages, which we want to repair
            var sbPackage = new StringBuilder("-p=");
            // Features are comma-separated within a package and semicolon-separated between
            // packages. For example, package A with F1,F2 and package B with none give
            // "-f=F1,F2;;", and the final trim leaves "-f=F1,F2;". The matching package list is
            // "-p=A,B".
            var sbFeatures = new StringBuilder("-f=");
            foreach (var package in _allPreinstalledPackages)
            {
                sbPackage.Append(package.Id);
                sbPackage.Append(@",");

                var allPackageFeatures = GetAllFeaturesToPackage(_engine, package);
                foreach (var feature in allPackageFeatures)
                {
                    sbFeatures.Append(feature);
                    sbFeatures.Append(@",");
                }

                //delete "," (a package with no features keeps an empty group)
                if (sbFeatures[sbFeatures.Length - 1] == ',')
                {
                    sbFeatures = sbFeatures.Remove(sbFeatures.Length - 1, 1);
                }

                // separator of features (after each product)
                sbFeatures.Append(@";");
            }

            // delete last "," or ";"
            sbPackage = sbPackage.Remove(sbPackage.Length - 1, 1);
            sbFeatures = sbFeatures.Remove(sbFeatures.Length - 1, 1);

            var parameters = "-quiet -silentrepair " + sbPackage + @" " + sbFeatures;
            // The parameters look like "-quiet -silentrepair -p=A,B -f=F1,F2;". The repair's exit
            // code is not examined here.
            Tools.StartProcess(_engine, bundleCachePath, parameters);

            // return the packages, which we have been repaired
            packages = sbPackage.ToString();
        }

        /// <summary>
        /// Uninstalls each external package that no other product uses. A null information object
        /// means there is nothing to remove, which counts as success.
        /// </summary>
        private bool RemoveMsiPackages(ExternalPackagesInformation packagesInformation)
        {
            if (packagesInformation == null)
            {
                return true;
            }

            _engine.Log(LogLevel.Verbose, "Removing external msi packages");

            foreach (var package in packagesInformation.Information)
            {
                // A package is removed only if no other product uses it and the command line does
                // not contain -burnsilentuninstall. If either condition fails, the package is
                // logged and kept.
                if (!Tools.GetProductsThatUseThisPackageEx(new ExternalUsagesInfo(_engine, package.Key, _externalLinks, _usefulData, _externalUnifiedBootstrappersInfo, _allPreinstalledPackages)).Any()
                    && !_cmdline.ContainsKey("-burnsilentuninstall"))
                {
                    _engine.Log(LogLevel.Verbose, "This package:" + package.Key + " will be deleted!");
                    package.Value.RestoreCache();
                    var cmd = package.Value.GetCommandLine(BootstrapperMode.Remove);
                    var exitCode = Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd);

                    switch (exitCode)
                    {
                        case 0:
                        case MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                        {
                            if (exitCode == MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                            {
                                    _needRebootAfterExternalPackage = true;
                            }

                            // Installed is one flag on the whole information object. After the
                            // first successful removal it tells the rollback that there is
                            // something to reinstall.
                            packagesInformation.Installed = true;
                            continue;
                        }
                        default:
                        {
                                _engine.Log(LogLevel.Verbose, "Error while removing package - " + package.Key + ". Need rollback changes");
                            // The failing code is stored and removal stops. Packages already
                            // removed stay removed until the rollback runs.
                            _errorAfterExternalPackage = exitCode;
                           return false;
                        }
                    }
                }
                else
                {
                    _engine.Log(LogLevel.Verbose, "This package:" + package.Key + " need for another product!");
                }
            }

            return true;
        }

        /// <summary>
        /// Reinstalls the external packages after a failed removal, using the rollback command for
        /// InstallInRemoveRollback. Only a reboot-required code is acted on; other exit codes are
        /// not checked.
        /// </summary>
        private void RemoveMsiPackagesRollback()
        {
            _engine.Log(LogLevel.Verbose, "Prepare for rollback remove of external msi packages");
            foreach (var p in _allPreinstalledPackages)
            {
                GetAllFeaturesToPackage(_engine, p);
            }

            _engine.Log(LogLevel.Verbose, "Rollback remove of external msi packages");
            foreach (var package in _externalPackageInformation.Information)
            {
                // Installed is read from the shared information object, not per package. Once it
                // is set, every entry gets the rollback command; while it is false, none does.
                if (!_externalPackageInformation.Installed)
                {
                    continue;
                }

                package.Value.RestoreCache();
                var cmd = package.Value.GetCommandLineRollback(BootstrapperMode.InstallInRemoveRollback);
                if (Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd) == MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                {
                      _needRebootAfterExternalPackage = true;
                }
            }
        }

        /// <summary>
        /// Does the same rollback for external packages that are not part of the unified
        /// bootstrapper. It returns early when their information was never built or the list is
        /// empty.
        /// </summary>
        private void RemoveMsiPackagesForActionsRollback()
        {
            if (_externalMsiPackagesForActionsInformation == null || _externalMsiPackagesForActions.Count == 0)
            {
                return;
            }

            _engine.Log(LogLevel.Verbose, "Prepare for rollback remove of external(not from UB) msi packages");
            foreach (var p in _externalMsiPackagesForActions)
            {
                GetAllFeaturesToPackage(_engine, p);
            }

            _engine.Log(LogLevel.Verbose, "Rollback remove of external(not from UB) msi packages");
            foreach (var package in _externalMsiPackagesForActionsInformation.Information)
            {
                if (!_externalMsiPackagesForActionsInformation.Installed)
                {
                    continue;
                }

                package.Value.RestoreCache();
                var cmd = package.Value.GetCommandLineRollback(BootstrapperMode.InstallInRemoveRollback);
                if (Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd) == MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                {
                    _needRebootAfterExternalPackage = true;
                }
            }
        }

        /// <summary>
        /// Modifies every external package, without the usage check that removal makes. It stops at
        /// the first failure and returns false after storing the code in
        /// _errorAfterExternalPackage. It uses _externalPackageInformation as last built, so
        /// GetInfoAboutPackages must have run for the intended scenario first.
        /// </summary>
        private bool ModifyMsiPackages()
        {
            _engine.Log(LogLevel.Verbose, "Modifying external msi packages");
            foreach (var p in _allPreinstalledPackages)
            {
                GetAllFeaturesToPackage(_engine, p);
            }

            foreach (var package in _externalPackageInformation.Information)
            {
                package.Value.RestoreCache();
                var cmd = package.Value.GetCommandLine(BootstrapperMode.Modify);
                var exitCode = Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd);

                switch (exitCode)
                {
                    case 0:
                    case MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED:
                    {
                        if (exitCode == MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                        {
                            _needRebootAfterExternalPackage = true;
                        }

                        // As with removal, one success sets the shared Installed flag, which makes
                        // ModifyMsiPackagesRollback undo the whole set.
                        _externalPackageInformation.Installed = true;
                        break;
                    }
                    default:
                    {
                        _engine.Log(LogLevel.Verbose, "Error while modifying package - " + package.Key + ". Need rollback changes");
                        _errorAfterExternalPackage = exitCode;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Undoes modifications with ModifyRollback commands, but only when at least one
        /// modification succeeded. A reboot-required code is recorded; other codes are ignored.
        /// </summary>
        private void ModifyMsiPackagesRollback()
        {
            _engine.Log(LogLevel.Verbose, "Prepare for rollback changes of external msi packages");
            foreach (var p in _allPreinstalledPackages)
            {
                GetAllFeaturesToPackage(_engine, p);
            }

            _engine.Log(LogLevel.Verbose, "Rollback changes of external msi packages");
            foreach (var package in _externalPackageInformation.Information)
            {
                if (!_externalPackageInformation.Installed)
                {
                    continue;
                }

                package.Value.RestoreCache();
                var cmd = package.Value.GetCommandLineRollback(BootstrapperMode.ModifyRollback);
                if (Tools.StartProcess(_engine, "cmd.exe", "/C " + cmd) == MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED)
                {
                    _needRebootAfterExternalPackage = true;
                }
            }
        }

        /// <summary>
        /// Copies the package files into a temporary directory; the ref argument lets the copy
        /// replace the list. A failed copy, whether it returns false or throws a handled exception,
        /// triggers a single RestoreCache when restoreCache is true.
        /// </summary>
        private void CopyCache(List<Package> packages, bool restoreCache = true, bool checkBundle = true)
        {
            try
            {
                if (!Tools.CopyFilesToTempDirectory(_engine, ref packages))
                {
                    if (restoreCache)
                    {
                        // RestoreCache calls back into CopyCache with restoreCache false. This
                        // limits the retry to one: a second false result simply ends, and a second
                        // handled exception is rethrown.
                        RestoreCache(packages, checkBundle);
                    }
                }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(_engine, @"Failed to CopyCache...");
                if (restoreCache)
                {
                    RestoreCache(packages, checkBundle);
                }
                else
                {
                    // When restoring is not allowed, the handled exception is logged and rethrown,
                    // so it reaches the RestoreCache caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks the cache for these packages, optionally including the bundle, then copies once
        /// more with restoring turned off. A second failure therefore cannot loop back here.
        /// </summary>
        private void RestoreCache(List<Package> packages, bool checkBundle = true)
        {
            _engine.LogVerbose("Try restore Cache...");
            CheckCache(packages, checkBundle);
            CopyCache(packages, restoreCache: false);
        }
        #endregion

        #endregion
    }
}
