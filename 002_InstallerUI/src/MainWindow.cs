/*
 * Drives the installer window's startup checks and its first tabs: the main menu, the
 * compatibility report, the checkboxes tab and the way out of the component editor.
 * AllCompatibilityCheckings runs three startup checks in order: critical start problems,
 * downgrade, then a pending reboot. Each failing check assigns a tab, shows a dialog only in Full
 * display, sets _exitCode and asks interactionService to close. Main-menu and editor buttons lead
 * to OpenCompatWindow, which rebuilds _compatNodes from the XML data, a free-space check and, in
 * Edit mode, packages other products still use. It shows the compatibility tab only when some node
 * exists; otherwise _currentTab.PreviousTab picks the next step.
 */
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerResources.Img;
using Microsoft.Win32;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO.Compression;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.InstallProcess;
using InstallerUI.SetupEventHandlers.Interfaces;
using System.Runtime.Versioning;
using InstallerUI.Various;
using InstallerUI.InstallPrepare;
using static InstallerUI.InstallerTools.Tools;

namespace InstallerUI
{
    // ReSharper disable once RedundantUsingDirective
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    // ReSharper disable once PartialTypeWithSinglePart
    [Export(typeof(MainWindow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    // ReSharper disable once ClassNeverInstantiated.Global
    public partial class MainWindow : Window
    {
        #region fields

        /// <summary>
        /// Imported through MEF with AllowDefault, so it stays null when no export matches. The
        /// startup checks use it to close the UI with _exitCode.
        /// </summary>
        [Import(AllowDefault = true)]
        // ReSharper disable once UnassignedField.Local
        // ReSharper disable once NotAccessedField.Local
        // ReSharper disable once InconsistentNaming
#pragma warning disable 649
        private IUIInteractionService interactionService;
#pragma warning restore 649

        /// <summary>
        /// Command-line options. The startup checks read SkipCheckingInCompability, and the reboot
        /// dialog writes Autoreboot.
        /// </summary>
        private readonly ICommandLine _cmdline;

        /// <summary>
        /// Its Command.Display decides whether dialogs are shown at all (only Full) and whether the
        /// reboot check runs (it is skipped in Embedded).
        /// </summary>
        private readonly Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication _bootstrapper;

        private readonly ISetupEventHandler _setupEventHandler;

        private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation _currentOperation;

        /// <summary>
        /// When true, CheckPlannedReboot also looks for the related bundle's RebootRequired key,
        /// not just this bundle's.
        /// </summary>
        private bool _isRelatedBundlePresent;

        private string _savedInstallLocation;

        /// <summary>
        /// Component tree. CheckUsedComponents fills the used-package and used-component
        /// collections, and Nodes is walked for the in-use check and for dependencies.
        /// </summary>
        private IMsiGraph _graph;

        private InstallerUI.InstallPrepare.ExternalPackagesInformation _externalPackageInformation;

        private InstallerUI.InstallPrepare.ExternalPackagesInformation _externalMsiPackagesForActionsInformation;

        /// <summary>
        /// Replaced with a new collection on every OpenCompatWindow call and bound to
        /// treeViewCompat when it is not empty. CreateCriticalErrorCompatNode and
        /// CreatePackagesThatInUseLine append to it.
        /// </summary>
        private ObservableCollection<CompatNode> _compatNodes;

        private readonly IEngineWrapper _engine;

        /// <summary>
        /// When true and checks are not skipped on the command line, InitDowngradeWindow exits with
        /// ERROR_PRODUCT_VERSION.
        /// </summary>
        private bool _downgradeValue;

        private bool _errorDuringInstall;

        private bool _errorDuringRedistInstall;

        private bool _cancelDuringRedistInstall;

        private bool _needRebootAfterExternalPackage;

        private int _errorAfterExternalPackage;

        /// <summary>
        /// Set by each startup check before CloseUIAndExit and exposed through ExitCode.
        /// </summary>
        private int _exitCode;

        /// <summary>
        /// The exit code the window settled on (the start ends with it when no quit went through
        /// the interaction service).
        /// </summary>
        internal int ExitCode => _exitCode;

        private string _currentPackageId;

        private InstallationState _stateValue;

        /// <summary>
        /// Install or Edit picks the checkboxes tab's button text. Edit also turns on the in-use
        /// package check in OpenCompatWindow.
        /// </summary>
        private ChosenPath _chosenPath;

        /// <summary>
        /// Chooses the route taken by Next_MainMenu_Click (Install, Upgrade or Modify). Upgrade
        /// also hides Back on the compatibility tab.
        /// </summary>
        private InitialPath _initialPath;

        /// <summary>
        /// Holds the shown tab and the previous one. PreviousTab decides where
        /// GoToNextActionFromCompabilityTab goes when no incompatibility is found.
        /// </summary>
        private readonly CurrentTab _currentTab;

        /// <summary>
        /// Static. Next_AdjustComp_Click moves on to the compatibility tab only while this is
        /// false.
        /// </summary>
        private static bool _noSpaceToInstall;

        private static bool _installSuccess;

        //Если существует дополнительная конфигурация для менеджера обновлений
        private static bool _extendedConfigurationExist;

        private InstallerUI.InstallProcess.Progress _customProgress;

        private readonly IBootstrapperApplicationData _bootstrapperApplicationData;

        /// <summary>
        /// Filled only on the Edit path of OpenCompatWindow, before the in-use walk, and passed to
        /// ExternalUsagesInfo for each removed package.
        /// </summary>
        private Dictionary<string, string[]> _externalLinks;

        /// <summary>
        /// Loaded together with _externalLinks on the Edit path and handed to the same
        /// ExternalUsagesInfo predicate.
        /// </summary>
        private Dictionary<string, string[]> _externalUnifiedBootstrappersInfo;

        private IMbaLackProcesses _lackProcesses;

        /// <summary>
        /// Passed to the XML incompatibility analysis and to the in-use predicate; its TitleToId
        /// feeds GetExternalLinks.
        /// </summary>
        private IUsefulData _usefulData;

        private IExternalMsiActions _externalMsiActions;

        private IHiddenPackages _hiddenPackages;

        private IRenamePackages _renamePackages;

        private IWindowsRestrictions _windowsRestrictions;

        private ILocDefaultSet _locDefaultSet;

        private IPackagesGroups _packagesGroups;

        private IDependencies _dependencies;

        //Действие пользователя (установка, удаление или обновление)
        private LaunchAction _chosenPlanAction;

        //Все состояния пакетов, включая скрытые
        private PackagesStates _packagesStates;

        #endregion fields

        #region InitialCompatibilityChecking

        /// <summary>
        /// Later checks run only while _currentTab.Tab is still 0. Each failing check assigns a
        /// Tabs value before exiting, and the later checks test for 0, so a check that changed the
        /// tab stops the rest. The main menu is reached only through InitRebootWindow.
        /// </summary>
        private void AllCompatibilityCheckings()
        {
            InitialCompatibilityErrorWindow();
            if (_currentTab.Tab == 0)
                InitDowngradeWindow();
            if (_currentTab.Tab == 0)
                InitRebootWindow();
        }

        /// <summary>
        /// Only the first problem whose Level is "critical" acts; non-critical problems are ignored
        /// here, and break ends the loop after the exit request.
        /// </summary>
        private void InitialCompatibilityErrorWindow()
        {
            _engine.LogVerbose("Initial compatibility error analyze...");
            if (_cmdline.SkipCheckingInCompability)
                return;
            foreach (var initProblem in _xmlData.Xmldata.ProblemsOnStart)
            {
                // The comparison ignores case and uses the invariant culture, so "Critical" and
                // "CRITICAL" also match.
                if (string.Compare(initProblem.Level, "critical", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Opening compatibility error window");
                    _currentTab.Tab = Tabs.IncompatibleDetected;
                    if (_bootstrapper.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                    {
                        var win = new IncompatibleWindow(_engine, _currentTab.Tab, initProblem.Description, initProblem.Recommendation);
                        win.ShowDialog();
                    }
                    // The exit code is derived from the first entry of ProblemsOnStart, which need
                    // not be the critical problem that matched.
                    AnalyzeExitCode();
                    interactionService.CloseUIAndExit(_exitCode);
                    break;
                }
            }
        }

        /// <summary>
        /// The first start problem's description sets the code. If it contains "sha256" in any
        /// case, for example "Bad SHA256 hash", the code is CUSTOM_ERROR_SHA256. Any other text
        /// gives CUSTOM_ERROR_INCOMPATIBILITY_FOUND, and an empty list gives
        /// ERROR_INSTALL_PACKAGE_VERSION.
        /// </summary>
        private void AnalyzeExitCode()
        {
            if (_xmlData.Xmldata.ProblemsOnStart.Count > 0)
            {
                _exitCode = _xmlData.Xmldata.ProblemsOnStart[0].Description.IndexOf("sha256", StringComparison.OrdinalIgnoreCase) != -1
                    ? MsiReturnCodes.CUSTOM_ERROR_SHA256
                    : MsiReturnCodes.CUSTOM_ERROR_INCOMPATIBILITY_FOUND;
            }
            else
            {
                _exitCode = MsiReturnCodes.ERROR_INSTALL_PACKAGE_VERSION;
            }
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name, for example
        /// "AllCompatibilityCheckings", so the log shows where the check came from.
        /// </summary>
        private void InitDowngradeWindow([CallerMemberName] string caller = null)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Downgrade checking from " + caller);
            if (_downgradeValue && !_cmdline.SkipCheckingInCompability)
            {
                _currentTab.Tab = Tabs.Downgrade;
                _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Downgrade impossible");
                //Проверка не по _passive, так как это может быть Embedded-режим, где пользователь может
                //захотеть увидеть причину выхода.
                if (_bootstrapper.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                {
                    // The downgrade case has no description or recommendation text; the window
                    // gets only the Downgrade tab value.
                    var win = new IncompatibleWindow(_engine, _currentTab.Tab, "", "");
                    win.ShowDialog();
                }
                _exitCode = MsiReturnCodes.ERROR_PRODUCT_VERSION;
                interactionService.CloseUIAndExit(_exitCode);
            }
        }

        /// <summary>
        /// A detected reboot need ends the run. Otherwise this is the step that opens the main
        /// menu.
        /// </summary>
        private void InitRebootWindow()
        {
            if (CheckPlannedReboot())
            {
                OpenRebootWindow();
            }
            else
            {
                _engine.LogVerbose("Reason for reboot not found.");
                OpenMainMenu();
            }
        }

        /// <summary>
        /// Embedded display always answers false. Otherwise the check looks for a key named
        /// Uninstall\&lt;id&gt;.RebootRequired, for this bundle and, when a related bundle is
        /// present, for that product code too. If no key exists, LookForRebootFiles decides.
        /// </summary>
        private bool CheckPlannedReboot()
        {
            if (_bootstrapper.Command.Display == Display.Embedded)
            {
                _engine.LogVerbose("Reboot required checking will skip in Embedded mode.");
                return false;
            }

            _engine.LogVerbose("Reboot required checking");

            var pathsToCheck = new List<string>();

            if (_isRelatedBundlePresent)
            {
                // The related product's key is checked first; Any stops at the first path that
                // exists.
                pathsToCheck.Add(string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}.RebootRequired", _relatedBundlePresentProductCode));
                pathsToCheck.Add(string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}.RebootRequired", _bootstrapperApplicationData.Data.Id));
            }
            else
            {
                pathsToCheck.Add(string.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}.RebootRequired", _bootstrapperApplicationData.Data.Id));
            }
            // ReSharper disable once InconsistentNaming
            // ReSharper disable once SimplifyLinqExpression
            var planLufRebootNeeded = pathsToCheck.Any(CheckOnePathForReboot);
            return (planLufRebootNeeded || LookForRebootFiles(_engine, _bootstrapperApplicationData.Data));
        }

        /// <summary>
        /// Only whether the key exists matters. The 32-bit registry view is tried first, then the
        /// default view. The using block disposes whichever key was opened, and a null result
        /// simply yields false.
        /// </summary>
        private bool CheckOnePathForReboot(string path)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Checking path - " + path);
            using (var checkRegKey = RegistryHelpers.GetRegistryKey32(path, false) ?? RegistryHelpers.GetRegistryKey(path, false))
            {
                return (checkRegKey != null);
            }
        }

        /// <summary>
        /// CreateRunOnceTask is called for the related product (when its code is not empty) and for
        /// this bundle before any dialog. The method then exits with
        /// CUSTOM_ERROR_NEED_REBOOT_AFRER_PREVIOUS_INSTALL in every display mode.
        /// </summary>
        private void OpenRebootWindow()
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Reason for reboot found. Restart Windows have not been performed after last installation!");
            if (!string.IsNullOrEmpty(_relatedBundlePresentProductCode))
            {
                var relatedEntry = new RebootRequiredEntry(_relatedBundlePresentProductCode, _engine);
                relatedEntry.CreateRunOnceTask();
            }

            var entry = new RebootRequiredEntry(_bootstrapperApplicationData.Data.Id, _engine);
            entry.CreateRunOnceTask();

            if (_bootstrapper.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
            {
                _currentTab.Tab = Tabs.NeedReboot;
                var win = new NeedRebootWindow(_engine);
                var result = win.ShowDialog();
                _engine.LogVerbose(result == true ? ("Restart Windows approved.") : ("Restart Windows delayed."));
                if (_cmdline != null)
                {
                    // ShowDialog returns bool?; true sets Autoreboot, while false or null (a
                    // closed dialog) clears it.
                    _cmdline.Autoreboot = result != null && (bool)result;
                }
            }

            _exitCode = MsiReturnCodes.CUSTOM_ERROR_NEED_REBOOT_AFRER_PREVIOUS_INSTALL;
            interactionService.CloseUIAndExit(_exitCode);
        }

        #endregion InitialCompatibilityChecking

        #region Compatibility tab

        /// <summary>
        /// Resets the list and the tab's controls, then collects incompatibilities from three
        /// sources. With at least one node it shows the compatibility tab; with none it skips ahead
        /// through GoToNextActionFromCompabilityTab.
        /// </summary>
        private void OpenCompatWindow()
        {
            _compatNodes = new ObservableCollection<CompatNode>();
            var converter = new System.Windows.Media.BrushConverter();
            treeViewCompat.IsEnabled = true;
            treeViewCompat.Background = (Brush)converter.ConvertFrom("white");
            Repeat_Compat.Style = (Style)FindResource("ButtonStyleEnabled");

            tb_CompatTitle.Text = Defines.GetLocalizedString("CompatAnalyze_compatTitle");
            tb_CompatTitle_desc.Text = Defines.GetLocalizedString("CompatAnalyze_compatDesc");

            // Coming from the main menu, Back is labelled as the parameters button; from anywhere
            // else it reads as a plain Back.
            Back_Compat.Content = _currentTab.PreviousTab == Tabs.MainMenu ? Defines.GetLocalizedString("MainMenu_Params") : Defines.GetLocalizedString("MainMenu_butBack");
            Repeat_Compat.Content = Defines.GetLocalizedString("CompatAnalyze_repeatChecking");
            Cancel_Compat.Content = Defines.GetLocalizedString("FinalTab_finalButtonCloseMaster");
            Continue_Compat.Content = Defines.GetLocalizedString("CompatAnalyze_compatContinue");
            Continue_Compat.Visibility = Visibility.Visible;

            // The Back button is hidden when either setup variable is "Yes" or when the start path
            // is Upgrade, because in those cases there is no component editor to return to.
            var doNotShowEditButton = _engine.ContainsAndEqual("DO_NOT_ALLOW_MODIFY_SETUP", $"{Microsoft.Tools.WindowsInstallerXml.YesNoType.Yes:G}")
                                   || _engine.ContainsAndEqual("DO_NOT_ALLOW_CONFIGURE_SETUP", $"{Microsoft.Tools.WindowsInstallerXml.YesNoType.Yes:G}")
                                   || _initialPath == InitialPath.Upgrade;
            Back_Compat.Visibility = doNotShowEditButton ? Visibility.Hidden : Visibility.Visible;

            CompatLoader.Visibility = Visibility.Hidden;

            // Must come before GetIncompatibilities, which reads the used-package and
            // used-component collections this call fills from the current tree.
            _graph.CheckUsedComponents(_usedComponents, _somethingInstallInPackage, _usedPackages);
            _xmlData.GetIncompatibilities(_engine, _usedPackages, _usedComponents, _usefulData, ref _compatNodes);
            CompatibilityCheckFreeSpace();

            if (ChosenPath.Edit == _chosenPath)
            {
                _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Checking packages that in use in Edit mode");
                _externalLinks = GetExternalLinks(_engine, _usefulData.TitleToId);
                _externalUnifiedBootstrappersInfo = GetExternalUnifiedBootstrappersInfo(_engine);
                GetPackagesThatInUseIncompatibilities(_graph.Nodes);
            }

            if (_compatNodes.Count > 0)
            {
                treeViewCompat.ItemsSource = _compatNodes;
                // The flag is set by the XML analysis or by CreateCriticalErrorCompatNode.
                // Warning-only nodes leave Continue in the enabled style.
                Continue_Compat.Style = _xmlData.CriticalCompatibilityDetectedOnInstall
                    ? (Style)FindResource("ButtonStyleDisabled")
                    : (Style)FindResource("ButtonStyleEnabled");

                // In information-only mode, the description, Repeat and Back are hidden and
                // Continue is left as the way forward.
                if (_xmlData.Xmldata.InformationOnly)
                {
                    tb_CompatTitle_desc.Visibility = Visibility.Hidden;
                    Repeat_Compat.Visibility = Back_Compat.Visibility = Visibility.Hidden;
                }
                else
                {
                    tb_CompatTitle_desc.Visibility = Visibility.Visible;
                    Repeat_Compat.Visibility = Visibility.Visible;
                }

                Content = CompatibilityTab.Content;
                _currentTab.Tab = Tabs.CompatibilityTab;
            }
            //Если несовместимостей найдено не было, перескакиваем на следующую вкладку.
            else
            {
                // OpenCheckboxesTab is the fallback for any previous tab other than MainMenu and
                // AdjustComp.
                GoToNextActionFromCompabilityTab(OpenCheckboxesTab);
            }
        }

        //Данный метод вызывается, когда пользователь не видит вкладку совместимости, так как в результате анализа
        //было обнаружено, что проблем с несоответствием их нету
        private void GoToNextActionFromCompabilityTab(Action defaultAction)
        {
            // From MainMenu this goes straight to the install process, and from AdjustComp to the
            // checkboxes tab. Any other previous tab invokes defaultAction, and a null action does
            // nothing.
            switch (_currentTab.PreviousTab)
            {
                case Tabs.MainMenu:
                    OpenInstallProcess(null, null);
                    break;
                case Tabs.AdjustComp:
                    OpenCheckboxesTab();
                    break;
                default:
                    defaultAction?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// The button text and the shortcut checkbox depend on _chosenPath. A path other than
        /// Install or Edit is only logged, and the tab is still shown.
        /// </summary>
        private void OpenCheckboxesTab()
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Opened checkboxes tab");
            tb_CheckBoxesParams.Text = string.Format(Defines.GetLocalizedString("CheckboxesTitle"), _engine["DisplayProductName"]);

            Back_CheckBoxes.Content = Defines.GetLocalizedString("MainMenu_butBack");
            switch (_chosenPath)
            {
                case ChosenPath.Install:
                    // When extra update-manager configuration exists, the button reads Forward
                    // instead of Install.
                    Install_CheckBoxes.Content = _extendedConfigurationExist ? Defines.GetLocalizedString("MainMenu_butForward") : Defines.GetLocalizedString("MainMenu_butInstall");
                    CreateShortcuts.Visibility = _engine.ContainsAndEqual("BlockShortcutCheckBox", "true") ? Visibility.Hidden : Visibility.Visible;
                    break;
                case ChosenPath.Edit:
                    Install_CheckBoxes.Content = Defines.GetLocalizedString("MainMenu_butApply");
                    // In Edit mode the shortcut option also hides when the tree has no new product
                    // to install.
                    CreateShortcuts.Visibility = _engine.ContainsAndEqual("BlockShortcutCheckBox", "true") || !_graph.HasNewProductsToInstall(_graph.Nodes)
                        ? Visibility.Hidden
                        : Visibility.Visible;
                    break;
                default:
                    _engine.LogError($"[{nameof(OpenCheckboxesTab)}]: unsupported scenario {_chosenPath:G}.");
                    break;
            }

            Cancel_CheckBoxes.Content = Defines.GetLocalizedString("MainMenu_butCancel");

            CreateShortcutsText.Text = Defines.GetLocalizedString("CreateDesktopShortcuts");
            AutorebootText.Text = Defines.GetLocalizedString("ConfirmRemove_removeApproveAutoReboot");

            _currentTab.Tab = Tabs.Checkboxes;
            Content = CheckBoxesTab.Content;
        }

        /// <summary>
        /// PreviousTab is set to Checkboxes before the editor opens. The free-space check then runs
        /// with true, as after opening the editor from the main menu.
        /// </summary>
        private void Back_Checkboxes_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed back button, route to edit components");
            _currentTab.PreviousTab = Tabs.Checkboxes;
            OpenEditComponents();
            var enoughFreeSpace = HasEnoughFreeSpace(out var freeSpaceValidation, true);
        }

        /// <summary>
        /// Recomputes the used collections from the current tree before the install starts.
        /// </summary>
        private void Install_Checkboxes_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed install button");
            _graph.CheckUsedComponents(_usedComponents, _somethingInstallInPackage, _usedPackages);
            OpenInstallProcess(null, null);
        }

        #endregion

        #region Compatibility processing

        /// <summary>
        /// An invalid folder adds one critical node whose description is the path, and the
        /// free-space check is then skipped. Otherwise the shortfall is shown as an absolute value:
        /// a FreeSpaceDifference of -1048576 becomes 1048576 for SizeSuffix. For a path like
        /// D:\Apps, diskRoot is D:\.
        /// </summary>
        private void CompatibilityCheckFreeSpace()
        {
            _engine.LogVerbose($"Compatibility checking for free space in {tb_DefaultPathText.Text}");

            var correctFolder = CheckInstallFolderForm(false);
            if (!correctFolder)
            {
                var message = $"{string.Format(Defines.GetLocalizedString("InvalidInstallLocation"), _engine["DisplayProductName"])}";
                CreateCriticalErrorCompatNode(message, tb_DefaultPathText.Text);
                return;
            }


            var enoughFreeSpace = HasEnoughFreeSpace(out var freeSpaceValidation, false);
            // correctFolder is already true here, so after this line it equals the free-space
            // result.
            correctFolder &= enoughFreeSpace;
            if (correctFolder && freeSpaceValidation.IsEnoughFreeSpace)
                return;
            _engine.LogVerbose("no free space!");
            var difference = Math.Abs(freeSpaceValidation.FreeSpaceDifference);
            var diskRoot = Path.GetPathRoot(tb_DefaultPathText.Text);
            var message1 = $"{string.Format(Defines.GetLocalizedString("CompatAnalyze_NoMemoryFull"), _engine["DisplayProductName"], Tools.SizeSuffix(difference), diskRoot)}";
            var message2 = string.Format(Defines.GetLocalizedString("CompatAnalyze_NoMemoryFullDesc"), diskRoot);
            CreateCriticalErrorCompatNode(message1, message2);
        }

        /// <summary>
        /// Adds an error-icon node and raises the critical flag, which gives Continue its disabled
        /// style.
        /// </summary>
        private void CreateCriticalErrorCompatNode(string text, string description)
        {
            var createdNode = new CompatNode
            {
                Text = text,
                Description = description,
                ImagePath = ImageMap.Absolute[ImageAliases.CompatibilityErrorIcon]
            };
            _compatNodes.Add(createdNode);
            _xmlData.CriticalCompatibilityDetectedOnInstall = true;
        }

        /// <summary>
        /// Recurses through the tree. A package group only passes its children on. A main feature
        /// gets a check when IsChanged reports a change of IsChecked and the value is now false (a
        /// null value does not count). Children are walked whether or not the parent qualified.
        /// </summary>
        private void GetPackagesThatInUseIncompatibilities(IEnumerable<Node> items)
        {
            foreach (var item in items)
            {
                if (item.FeatureData.PackageGroup)
                {
                    GetPackagesThatInUseIncompatibilities(item.Children);
                }
                else
                {
                    //Проверяем только те компоненты, которые пользователь удаляет
                    if (item.FeatureData.MainFeature)
                    {
                        if (item.IsChanged(i => i.IsChecked) && item.IsChecked == false)
                        {
                            CreatePackagesThatInUseLine(item);
                        }
                    }

                    if (item.HasChildren)
                    {
                        GetPackagesThatInUseIncompatibilities(item.Children);
                    }
                }
            }
        }

        /// <summary>
        /// Asks which products still use this package. It adds nothing if there are none, and drops
        /// empty names before joining: ["A", "", "B"] becomes "A; B". The node carries only a
        /// warning icon, so it does not raise the critical flag.
        /// </summary>
        private void CreatePackagesThatInUseLine(Node item)
        {
            var predicate = new ExternalUsagesInfo(_engine, item.FeatureData.PackageId, _externalLinks, _usefulData, _externalUnifiedBootstrappersInfo, _allPreinstalledPackages);
            var usedPackages = GetProductsThatUseThisPackageEx(predicate).ToList();
            if (!usedPackages.Any())
                return;

            var createdNode = new CompatNode
            {
                ImagePath = ImageMap.Absolute[ImageAliases.CompatibilityWarningIcon],
                Text = string.Format(Defines.GetLocalizedString("CompatAnalyze_PackageInUse"), item.Text, string.Join("; ", usedPackages.Where(prod => prod.Length > 0)))
            };
            _compatNodes.Add(createdNode);
        }

        #endregion

        #region MainMenuLogic

        /// <summary>
        /// Checking the license gives both main-menu buttons the enabled style and moves focus to
        /// Next.
        /// </summary>
        private void License_Checked(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "License checked by user");
            Params_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
            Next_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
            Next_MainMenu.Focus();
        }

        /// <summary>
        /// Unchecking returns both buttons to the disabled style. Only their styles change here.
        /// </summary>
        private void License_Unchecked(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "License unchecked by user");
            Params_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");
            Next_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");
        }

        /// <summary>
        /// The free-space check runs after the editor opens.
        /// </summary>
        private void Params_MainMenu_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed Advanced parameters button");
            OpenEditComponents();
            var enoughFreeSpace = HasEnoughFreeSpace(out var freeSpaceValidation, true);
        }

        /// <summary>
        /// Install applies the standard set first. Upgrade first checks components already
        /// installed and refreshes the dependency checkboxes (skipped when _dependencies is null).
        /// In Modify, r1 opens the editor after a dependency check, r2 opens repair, and otherwise
        /// the remove tab opens. PreviousTab is set only for Install and Upgrade.
        /// </summary>
        private void Next_MainMenu_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed Next in main menu");
            if (_initialPath == InitialPath.Install)
            {
                _currentTab.PreviousTab = Tabs.MainMenu;
                UseStandartSet();
                OpenCompatWindow();
            }
            else if (_initialPath == InitialPath.Upgrade)
            {
                _currentTab.PreviousTab = Tabs.MainMenu;
                //Проверяем компоненты, которые могут быть ранее установлены
                _windowsRestrictions.Check(_graph.Nodes, _previousInstalledComponents, _relatedPackageOperation);
                //Обновляем все чекбоксы установки/удаления в зависимости от уже произведенного дейсвтия
                _dependencies?.Check(_graph.Nodes);
                OpenCompatWindow();
            }
            else if (_initialPath == InitialPath.Modify)
            {
                if (r1.IsChecked == true)
                {
                    _dependencies?.Check(_graph.Nodes);
                    OpenEditComponents();
                }
                else if (r2.IsChecked == true)
                {
                    OpenRepairComponents();
                }
                else
                {
                    OpenRemoveTab();
                }
            }
        }

        #endregion MainMenuLogic

        #region EditCompLogic

        /// <summary>
        /// HasEnoughFreeSpace runs only when the folder form is valid, because &amp;&amp;
        /// short-circuits. Either failure shows the invalid-location message and keeps the user on
        /// this tab.
        /// </summary>
        private void Next_AdjustComp_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed install/remove/upgrade button");
            var correctFolder = CheckInstallFolderForm(false);
            var enoughFreeSpace = correctFolder && HasEnoughFreeSpace(out var freeSpaceValidation, true);
            if (!(correctFolder && enoughFreeSpace))
            {
                ShowInvalidInstallLocationMessage();
                return;
            }

            if (!_noSpaceToInstall)
            {
                _engine.SetInstallFolder(tb_DefaultPathText.Text);
                // When SkipCheckboxesView is Yes on the Install path, PreviousTab keeps its
                // earlier value, so a clean check does not lead to the checkboxes through the
                // AdjustComp case. With MainMenu as the previous tab, the install starts directly.
                if (!_engine.ContainsAndEqual("SkipCheckboxesView", $"{Microsoft.Tools.WindowsInstallerXml.YesNoType.Yes:G}")
                    || _chosenPath != ChosenPath.Install)
                {
                    _currentTab.PreviousTab = Tabs.AdjustComp;
                }
                OpenCompatWindow();
            }
        }

        /// <summary>
        /// The service is looked up through Mef at call time. If none is found, no message is
        /// shown.
        /// </summary>
        private void ShowInvalidInstallLocationMessage()
        {
            var service = Mef.GetService<IUIInteractionService>();
            service?.ShowDialog(
                                $"{string.Format(Defines.GetLocalizedString("InvalidInstallLocation"), _engine["DisplayProductName"])}",
                                Defines.GetLocalizedString("Error"), MessageBoxImage.Hand);
        }

        /// <summary>
        /// Returns straight to the main menu; PreviousTab is not changed.
        /// </summary>
        private void Back_AdjustComp_Click(object sender, RoutedEventArgs e)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Pushed Back button");
            OpenMainMenu();
        }

        #endregion EditCompLogic
    }
}
