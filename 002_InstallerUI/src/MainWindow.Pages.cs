/*
 * Drives the page flow of the installer's main window: the start screen, the main menu, the edit,
 * upgrade, repair and remove paths, and finally planning the bootstrapper action. Menu choices are
 * stored in _chosenPath and _initialPath. These later decide which LaunchAction is planned and
 * which extra steps run when the engine begins applying. OpenInstallProcess first looks for an
 * imported content extension whose metadata matches the calculated path. When one is found, its
 * content is shown, and InternalOpenInstallProcess runs only after the extension reports it
 * finished without cancelling or going back. Engine callbacks (Progress, ApplyBegin, ExecuteBegin)
 * read the same path and error state that the pages set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;
using InstallerUI.GuiExtensions;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Bootstrapper = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI
{
    public partial class MainWindow
    {
        #region Licence process

        /// <summary>
        /// The text argument goes to LicenseText.LoadLicense as given, null by default. If loading
        /// fails, the EULA display language falls back in order: the storage's current language,
        /// then its default language, then the tool's default culture.
        /// </summary>
        private void LoadLicenseText(string text = null)
        {
            if (!LicenseText.LoadLicense(_engine, EulaController, text))
            {
                // The storage service is resolved twice through the null-conditional operator. If
                // the service is missing, both lookups yield null and the static default culture
                // is used.
                EulaController.TrySetDisplayLanguage(
                    InstallerAPI.MefImpl.Mef.GetService<InstallerAPI.Common.ILocalizedResourcesStorage>()?.CurrentLanguageInfo
                    ?? InstallerAPI.MefImpl.Mef.GetService<InstallerAPI.Common.ILocalizedResourcesStorage>()?.DefaultLanguageInfo
                    ?? InstallerTools.LocalizedResourcesStorage.DefaultCultureInfo);
            }
            // Runs after every load, including a language switch. A user who had accepted the
            // licence must therefore check the box again.
            License.IsChecked = IsLicenseOverview = false;
            LicenseText.ScrollToHome();
        }

        /// <summary>
        /// Reacts to a language change of the agreement by reloading with the new text. This also
        /// clears the licence checkbox and scrolls back to the top.
        /// </summary>
        private void UserAgreementTextLanguageChanged(object sender, string newText)
        {
            LoadLicenseText(newText);
        }
        #endregion

        #region ConfigEditMode
        /// <summary>
        /// Sets up the main menu for an existing installation: the initial path becomes Modify, the
        /// licence and parameters controls are hidden, and Next is enabled and focused.
        /// </summary>
        private void InstallationConfigEdit()
        {
            _initialPath = InstallerAPI.Enumeration.InitialPath.Modify;
            License.Visibility = Visibility.Collapsed;
            Next_MainMenu.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butForward");
            Next_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
            Next_MainMenu.Focusable = true;
            Next_MainMenu.Focus();
            Params_MainMenu.Visibility = Visibility.Collapsed;
            MainMenuTitle.Text = string.Format(InstallerTools.Defines.GetLocalizedString("MainMenuEditTitle"), _engine["DisplayProductName"]);

            SetNoMemoryHintVisibility(Visibility.Collapsed);
            
            // YesNoType.Yes.ToString("G") is the enum name "Yes". Modification is forbidden only
            // when the engine holds DO_NOT_ALLOW_MODIFY_SETUP with that value.
            var isEditAllowed = !_engine.ContainsAndEqual("DO_NOT_ALLOW_MODIFY_SETUP", YesNoType.Yes.ToString("G"));
            // r1 is enabled only when modification is allowed and the graph either has several
            // packages or has nothing checked. When r1 ends up disabled, r2 is checked instead, so
            // the menu never opens with an unusable option selected.
            r1.IsEnabled = isEditAllowed && (_graph.HasMultiplePackages() || !_graph.AnyChecked());
            r2.IsChecked = !r1.IsEnabled;
        }

        /// <summary>
        /// Collapsed is mapped to Hidden, so the hint keeps its layout space; the tree view height
        /// is adjusted by hand instead.
        /// </summary>
        private void SetNoMemoryHintVisibility(Visibility visibility)
        {
            var internalVisibility = visibility == Visibility.Collapsed ? Visibility.Hidden : visibility;

            tb_NoMemory.Visibility = internalVisibility;
            NoMemoryBorder.Visibility = internalVisibility;

            // With base height MsiGraphViewHeight = 200 and hint height 20, hiding grows the tree
            // to 220. Hiding again changes nothing, because 220 no longer matches 200. The 0.001
            // tolerance avoids exact double comparison.
            if (Math.Abs(MsiGraphViewHeight - treeView.Height) < .001 && internalVisibility == Visibility.Hidden) treeView.Height += tb_NoMemory.Height;
            // Showing shrinks the tree only when it currently equals base plus hint: 220 − 20 =
            // 200 matches, so the height returns to 200. This keeps repeated calls from shrinking
            // it twice.
            if (Math.Abs(MsiGraphViewHeight - (treeView.Height - tb_NoMemory.Height)) < .001 && internalVisibility == Visibility.Visible) treeView.Height -= tb_NoMemory.Height;
        }
        #endregion

        #region ConfigUpgradeMode
        /// <summary>
        /// Upgrade has no menu choice, so the radio options, their descriptions and the licence
        /// controls are hidden, and _chosenPath is set to Upgrade at the end.
        /// </summary>
        private void InstallationConfigUpgrade()
        {
            _initialPath = InstallerAPI.Enumeration.InitialPath.Upgrade;
            r1.Visibility = Visibility.Collapsed;
            r2.Visibility = Visibility.Collapsed;
            r3.Visibility = Visibility.Collapsed;
            rt1.Visibility = Visibility.Collapsed;
            rt2.Visibility = Visibility.Collapsed;
            rt3.Visibility = Visibility.Collapsed;
            License.Visibility = Visibility.Collapsed;
            LicenseImage.Visibility = Visibility.Collapsed;
            MainMenuTitle.Text = string.Format(InstallerTools.Defines.GetLocalizedString("MainMenu_rUpgrade"), _engine["DisplayProductName"]);
            Params_MainMenu.Visibility = Visibility.Collapsed;
            // With an extended configuration another page follows, so Next reads "forward";
            // without one it starts the upgrade directly.
            Next_MainMenu.Content = InstallerTools.Defines.GetLocalizedString(_extendedConfigurationExist ? "MainMenu_butForward" : "MainMenu_butUpgrade");
            Next_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
            Next_MainMenu.Focusable = true;
            Next_MainMenu.Focus();
            // The ready text is formatted with three arguments in order: product name, previously
            // installed version and the bundle's Version variable.
            UpdateDesc.Text = string.Format(InstallerTools.Defines.GetLocalizedString("Upgrade_upgradeReady"),
                _engine["DisplayProductName"], _oldVersion, _engine["Version"]);
            UpdateDesc.Visibility = Visibility.Visible;

            NetworkWarnText.Text = InstallerTools.Defines.GetLocalizedString("NetworkInterruptWarning");
            // The warning panel appears only when the localized warning is non-blank, so a locale
            // can suppress it by leaving the string empty.
            WarnPanel.Visibility = string.IsNullOrWhiteSpace(NetworkWarnText.Text) ? Visibility.Hidden : Visibility.Visible;

            AutorebootUpgrade.Content = InstallerTools.Defines.GetLocalizedString("Upgrade_autoRebootAfterUpgrade");
            AutorebootUpgrade.Visibility = Visibility.Visible;

            _chosenPath = InstallerAPI.Enumeration.ChosenPath.Upgrade;
        }
        #endregion

        /// <summary>
        /// Runs the preinstalled-redistributable check against the engine, then fills the window
        /// title and the three menu options' texts. Edit and remove descriptions include the
        /// product name. Finally it marks StartWindow as the current tab.
        /// </summary>
        private void InitializeStartWindow()
        {
            InstallerTools.Redists.CheckAllPreinstalledRedists(_engine);
            ModalWindows.WindowTools.SetDefaultIcon(this);
            MainMenuTitle.Text = InstallerTools.Defines.GetLocalizedString("MainMenu_greetingText");
            Title = string.Format(InstallerTools.Defines.GetLocalizedString("WindowTitle"), _engine["DisplayProductName"]);
            r1.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_rEdit");
            rt1.Text = string.Format(InstallerTools.Defines.GetLocalizedString("MainMenu_rtEdit"), _engine["DisplayProductName"]);
            r2.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_rRepair");
            rt2.Text = InstallerTools.Defines.GetLocalizedString("MainMenu_rtRepair");
            r3.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_rRemove");
            rt3.Text = string.Format(InstallerTools.Defines.GetLocalizedString("MainMenu_rtRemove"), _engine["DisplayProductName"]);
            _currentTab.Tab = InstallerUI.InstallProcess.Tabs.StartWindow;
        }

        private void OpenMainMenu()
        {
            // The menu is shown only with a full UI. In any other display mode this method does
            // nothing, and the current tab is not changed.
            if (_bootstrapper.Command.Display == Bootstrapper.Display.Full)
            {
                _engine.Log(LogLevel.Verbose, "Opening main menu");
                ResizeMode = ResizeMode.CanMinimize;

                // On a fresh install the licence starts unchecked and both Params and Next get the
                // disabled style.
                if (_currentOperation == RelatedOperation.Install)
                {
                    License.IsChecked = false;
                    Params_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");
                    Next_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");

                    // DO_NOT_ALLOW_CONFIGURE_SETUP set to "Yes" hides the parameters button
                    // entirely, for install only.
                    var doNotAllowConfigure = _engine.ContainsAndEqual("DO_NOT_ALLOW_CONFIGURE_SETUP",
                        YesNoType.Yes.ToString("G"));
                    if (doNotAllowConfigure)
                        Params_MainMenu.Visibility = Visibility.Collapsed;
                }

                // The window's content is replaced by the MainMenu element's content, and the tab
                // tracker follows.
                Content = MainMenu.Content;
                _currentTab.Tab = InstallerUI.InstallProcess.Tabs.MainMenu;
            }
        }

        /// <summary>
        /// The handler defaults to OnContentProcessingFinished and the flow action to
        /// InternalOpenInstallProcess, so callers can replace either step.
        /// </summary>
        private void OpenInstallProcess(InstallerAPI.Events.ContentProcessingFinishedEventHandler handler = null, Action flowAction = null)
        {
            handler = handler ?? OnContentProcessingFinished;
            flowAction = flowAction ?? InternalOpenInstallProcess;
            // If interactionService is null, the comparison with false fails and no extension is
            // looked up; the flow action runs directly. The same happens when IsHelp returns true.
            if (interactionService?.IsHelp() == false && TryGetExternalSettings(out var contentExtension))
            {
                _engine.Log(LogLevel.Verbose, "Subscribes to additional options window");
                // The handler is subscribed before any content is shown, so the extension's
                // completion cannot be missed.
                contentExtension.ContentProcessingFinished += handler;
                if (contentExtension.Content == null)
                {
                    _engine.Log(LogLevel.Verbose, "Content is not prepared... WaitAsync");
                    // When the extension has not yet built its content, loading is deferred to
                    // OnContentCreated, which unsubscribes itself after one use.
                    contentExtension.ContentCreated += OnContentCreated;
                }
                else
                {
                    LoadExtensionContent(contentExtension);
                }
            }
            else
            {
                flowAction();
            }
        }

        /// <summary>
        /// Passes the initial, chosen and calculated paths to the extension, then switches the
        /// window to the extension's content and view model.
        /// </summary>
        private void LoadExtensionContent(InstallerAPI.ContentContract.IContentExtension contentExtension)
        {
            var contentData = new InstallerAPI.ContentContract.ContentImportData
            {
                InitialPath = _initialPath,
                ChosenPath = _chosenPath,
                CalculatedChosenPath = CalculatedChosenPath
            };
            interactionService.SwitchContentTo(contentExtension.Content, contentExtension.ContentViewModel, contentData);
        }

        /// <summary>
        /// Returns true with the first imported extension whose metadata ChosenPath contains the
        /// calculated path's enum name. The first match in import order wins.
        /// </summary>
        private bool TryGetExternalSettings(out InstallerAPI.ContentContract.IContentExtension contentExtension)
        {
            contentExtension = null;

            _engine.LogVerbose("Look for external options in related binaries...");
            var importResult = InstallerAPI.MefImpl.Mef.TryImportValues<InstallerAPI.ContentContract.IContentExtension,
                InstallerAPI.ContentContract.IContentExtensionData>(out var imports, _engine);
            var systemExternalLinks = imports?.ToList();
            // Returns false when the import fails or yields no sequence. In those cases
            // contentExtension stays null.
            if (importResult && systemExternalLinks != null)
            {
                foreach (var external in systemExternalLinks)
                {
                    _engine.LogVerbose("There is content for path: " + external.Metadata.ChosenPath);
                    _engine.LogVerbose(
                        $"Value is created [{external.IsValueCreated}] of type [{external.Value}]");
                }
            }
            else
            {
                _engine.LogVerbose("External options not founded");
                return false;
            }

            // CalculatedChosenPath is formatted with "G", which gives the enum member name used to
            // match extension metadata.
            var relatedPath = $"{CalculatedChosenPath:G}";
            _engine.LogVerbose($"Current operation {_currentOperation:F}[{_currentOperation:G}] state {_stateValue:F}[{_stateValue:G}] Related path {relatedPath} Current path {_chosenPath:G} Initial {_initialPath:G}");

            if (string.IsNullOrWhiteSpace(relatedPath))
            {
                _engine.Log(LogLevel.Verbose, "Way of installation is not chosen");
                return false;
            }
            _engine.LogVerbose($"Choosing options for {relatedPath} in [{systemExternalLinks.Count}] alternatives");
            foreach (var external in systemExternalLinks)
            {
                if (external.Metadata.ChosenPath.Contains(relatedPath))
                {
                    contentExtension = external.Value;
                    _engine.LogVerbose(
                        $"Founded value {contentExtension} and value is created [{external.IsValueCreated}]");
                    return true;
                }
            }
            _engine.LogVerbose("External options for " + relatedPath + " not founded");
            return false;
        }

        /// <summary>
        /// Ignores senders that are not content extensions. Unsubscribing before loading makes the
        /// content load once per subscription.
        /// </summary>
        private void OnContentCreated(object sender, InstallerAPI.Events.ContentCreatedEventArgs args)
        {
            if (!(sender is InstallerAPI.ContentContract.IContentExtension contentExtension)) return;

            contentExtension.ContentCreated -= OnContentCreated;
            LoadExtensionContent(contentExtension);
        }

        /// <summary>
        /// Returns true when the install flow must stop and false when it should go on. On cancel,
        /// the UI closes with the user-exit return code and no switch back happens. Otherwise the
        /// window gets its own content back, and ReturnBack stops the flow, leaving the user on the
        /// page they came from.
        /// </summary>
        private bool OnContentProcessingFinishedBase(InstallerAPI.Events.ContentProcessingFinishedEventArgs e)
        {
            _engine.Log(LogLevel.Verbose, "External options is set");

            if (e.Cancel)
            {
                _engine.Log(LogLevel.Verbose, "Canceling by user with external options");
                interactionService.CloseUIAndExit(InstallerTools.MsiReturnCodes.ERROR_INSTALL_USEREXIT);
                return true;
            }

            interactionService.SwitchContentBack();

            if (e.ReturnBack)
            {
                _engine.Log(LogLevel.Verbose, "ReturnBack by user with external options");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes first, so a later OpenInstallProcess call can subscribe again without the
        /// handler running twice for one completion.
        /// </summary>
        private void OnContentProcessingFinished(object sender, InstallerAPI.Events.ContentProcessingFinishedEventArgs e)
        {
            ((InstallerAPI.ContentContract.IContentExtension)sender).ContentProcessingFinished -=
                OnContentProcessingFinished;

            if (OnContentProcessingFinishedBase(e))
            {
                // After a cancel in an interactive run that was not cancelled by the user through
                // CancelFromUser, the handler subscribes again. A later completion from the same
                // extension is still handled.
                if (e.Cancel && !interactionService.IsRunningSilent() && !CancelFromUser) ((InstallerAPI.ContentContract.IContentExtension)sender).ContentProcessingFinished += OnContentProcessingFinished;
                return;
            }

            // The extension finished without cancel or back, so planning starts.
            InternalOpenInstallProcess();
        }

        /// <summary>
        /// Maps _chosenPath to a planned LaunchAction and sets the matching progress message.
        /// Upgrade is planned as Install.
        /// </summary>
        private void InternalOpenInstallProcess()
        {
            _engine.Log(LogLevel.Verbose, "Opening install process window");
            _engine.Log(LogLevel.Verbose, $"Finally chosen path - {_chosenPath}");
            
            switch (_chosenPath)
            {
                case InstallerAPI.Enumeration.ChosenPath.Install:
                    tb_installMessage.Text = String.Format(InstallerTools.Defines.GetLocalizedString("InitializingTo"), InstallerTools.Defines.GetLocalizedString("Installation"));
                    _engine.Plan(LaunchAction.Install);
                    break;
                case InstallerAPI.Enumeration.ChosenPath.Remove:
                    // Remove restores the components first detected before planning, so the engine
                    // works on the initially detected state.
                    RestoreFirstlyDetectedComponents();
                    tb_installMessage.Text = String.Format(InstallerTools.Defines.GetLocalizedString("InitializingTo"), InstallerTools.Defines.GetLocalizedString("Uninstallation"));
                    _engine.Plan(LaunchAction.Uninstall);
                    break;
                case InstallerAPI.Enumeration.ChosenPath.Edit:
                    tb_installMessage.Text = String.Format(InstallerTools.Defines.GetLocalizedString("InitializingTo"), InstallerTools.Defines.GetLocalizedString("Edition"));
                    _engine.Plan(LaunchAction.Modify);
                    break;
                case InstallerAPI.Enumeration.ChosenPath.Upgrade:
                    tb_installMessage.Text = String.Format(InstallerTools.Defines.GetLocalizedString("InitializingTo"), InstallerTools.Defines.GetLocalizedString("Upgrade"));
                    _engine.Plan(LaunchAction.Install);
                    break;
                case InstallerAPI.Enumeration.ChosenPath.Repair:
                    // Repair restores the first-detected components in the same way as Remove.
                    RestoreFirstlyDetectedComponents();
                    tb_installMessage.Text = String.Format(InstallerTools.Defines.GetLocalizedString("InitializingTo"), InstallerTools.Defines.GetLocalizedString("Repairment"));
                    _engine.Plan(LaunchAction.Repair);
                    break;
                default:
                    // An unknown path is only logged. Nothing is planned, yet the page below still
                    // switches to the install process.
                    _engine.LogError($"[{nameof(InternalOpenInstallProcess)}]: unsupported scenario {_chosenPath}.");
                    break;
            }

            Content = InstallProcess.Content;
            _currentTab.Tab = InstallerUI.InstallProcess.Tabs.InstallProcess;
        }

        /// <summary>
        /// Reads the engine variable "&lt;packageId&gt;_flag", for example "Core_flag" for package
        /// "Core", as a JSON list of InstallFlag entries and applies each one in list order. It
        /// uses the chosen path and the command line.
        /// </summary>
        private void OverrideInstallFlag(string packageId)
        {
            var variableName = packageId + "_flag";
            // A missing variable means no override; nothing is read or applied.
            if (!_engine.Contains(variableName)) return;
            List<ConfigActions.InstallFlag> installFlags;
            try
            {
                installFlags = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConfigActions.InstallFlag>>(_engine[variableName]);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                _engine.Log(LogLevel.Verbose, "Deserializing error on " + variableName);
                _engine.LogSeverity("[OverrideInstallFlag]: " + ex.ToText(), severity: InstallerAPI.Enumeration.SeverityLevel.Warning);
                return;
            }

            // Input such as the JSON literal null deserializes to null and is treated as no flags.
            if (installFlags == null) return;
            foreach (ConfigActions.InstallFlag installFlag in installFlags)
            {
                installFlag.Apply(_engine, _chosenPath, _cmdline);
            }
        }

        /// <summary>
        /// CheckInstallationPath runs before the content switch, so labels and _chosenPath are
        /// already set when the adjust-components page appears.
        /// </summary>
        private void OpenEditComponents()
        {
            _engine.Log(LogLevel.Verbose, "Opening adjust components window");
            CheckInstallationPath();
            _currentTab.Tab = InstallerUI.InstallProcess.Tabs.AdjustComp;
            Content = AdjustComp.Content;
        }

        /// <summary>
        /// Sets the path to Repair without showing the components page and continues straight into
        /// OpenInstallProcess, extension lookup included.
        /// </summary>
        private void OpenRepairComponents()
        {
            _engine.Log(LogLevel.Verbose, "Repair path is chosen");
            _chosenPath = InstallerAPI.Enumeration.ChosenPath.Repair;
            OpenInstallProcess();
        }

        /// <summary>
        /// The removal confirmation is modal. The tab tracker shows RemoveTab while the dialog is
        /// open.
        /// </summary>
        private void OpenRemoveTab()
        {
            _engine.Log(LogLevel.Verbose, "Opening approve remove window");
            var removeApproveWindow = new RemoveApproveWindow(_engine);
            _currentTab.Tab = InstallerUI.InstallProcess.Tabs.RemoveTab;
            var dialogResult = removeApproveWindow.ShowDialog();

            // ShowDialog returns a nullable bool. Only true approves; false or null resets the tab
            // to MainMenu without changing the window content.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                _engine.Log(LogLevel.Verbose, "Remove approved");
                _chosenPath = InstallerAPI.Enumeration.ChosenPath.Remove;
                // Both dialog choices are copied into _cmdline before OpenInstallProcess, so the
                // extension and later stages see them.
                _cmdline.Autoreboot = removeApproveWindow.AutoRebootValue;
                _cmdline.SaveUserData = removeApproveWindow.SaveUserData;
                _engine.Log(LogLevel.Verbose, $"Autoreboot flag - {_cmdline.Autoreboot}");
                _engine.Log(LogLevel.Verbose, $"Save User data flag - {_cmdline.SaveUserData}");
                OpenInstallProcess();
            }
            else
            {
                _engine.Log(LogLevel.Verbose, "Remove declined");
                _currentTab.Tab = InstallerUI.InstallProcess.Tabs.MainMenu;
            }
        }

        public FinalWindowVm FinalWindow { get; private set; }

        /// <summary>
        /// Creates the final-window view model bound to the engine and this window; FinalWindow is
        /// null before this call.
        /// </summary>
        private void InitializeChildWindows()
        {
            FinalWindow = new FinalWindowVm(_engine, this);
        }

        /// <summary>
        /// Only the four final tabs are supported; they all show FinalTab's content and become the
        /// current tab. Every other known tab throws NotImplementedException wrapping an
        /// ArgumentOutOfRangeException, and unknown values throw that exception itself.
        /// </summary>
        internal void SwitchContent(InstallerUI.InstallProcess.Tabs tab)
        {
            var argumentException = new ArgumentOutOfRangeException(nameof(tab), tab, null);
            switch (tab)
            {
                case InstallerUI.InstallProcess.Tabs.FinalTabSuccess:
                case InstallerUI.InstallProcess.Tabs.FinalTabReboot:
                case InstallerUI.InstallProcess.Tabs.FinalTabCancel:
                case InstallerUI.InstallProcess.Tabs.FinalTabError:
                    Content = FinalTab.Content;
                    break;
                case InstallerUI.InstallProcess.Tabs.StartWindow:
                case InstallerUI.InstallProcess.Tabs.NeedReboot:
                case InstallerUI.InstallProcess.Tabs.Downgrade:
                case InstallerUI.InstallProcess.Tabs.IncompatibleSystem:
                case InstallerUI.InstallProcess.Tabs.IncompatibleDetected:
                case InstallerUI.InstallProcess.Tabs.CompatibilityTab:
                case InstallerUI.InstallProcess.Tabs.MainMenu:
                case InstallerUI.InstallProcess.Tabs.AdjustComp:
                case InstallerUI.InstallProcess.Tabs.Checkboxes:
                case InstallerUI.InstallProcess.Tabs.InstallProcess:
                case InstallerUI.InstallProcess.Tabs.InstallProcessPaused:
                case InstallerUI.InstallProcess.Tabs.CancelInstallProcess:
                case InstallerUI.InstallProcess.Tabs.RollbackInstallProcess:
                case InstallerUI.InstallProcess.Tabs.InstallFinalActions:
                case InstallerUI.InstallProcess.Tabs.UpgradeFinalActions:
                case InstallerUI.InstallProcess.Tabs.RemoveFinalActions:
                case InstallerUI.InstallProcess.Tabs.RemoveTab:
                case InstallerUI.InstallProcess.Tabs.SilentInstall:
                    throw new NotImplementedException(nameof(SwitchContent), argumentException);
                default:
                    throw argumentException;
            }
            _currentTab.Tab = tab;
        }

        /// <summary>
        /// Localizes the adjust-components page and applies the install-path lock and folder check,
        /// then sets the chosen path from the current operation.
        /// </summary>
        private void CheckInstallationPath()
        {
            _engine.Log(LogLevel.Verbose, "Adjusting menu with chosen components");
            _engine.Log(LogLevel.Verbose, $"Chosen operation - {_currentOperation}");
            CreateShortcutsText.Text = InstallerTools.Defines.GetLocalizedString("CreateDesktopShortcuts");
            Cancel_AdjustComp.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butCancel");
            Back_AdjustComp.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butBack");
            tb_InstallPathTitle.Text = InstallerTools.Defines.GetLocalizedString("AdjustComp_installPathTitle");
            InstallPathButton.Content = InstallerTools.Defines.GetLocalizedString("Browse");

            // LockInstallPath set to "Yes" blocks changes to the install folder before the folder
            // form is checked.
            if (_engine.ContainsAndEqual("LockInstallPath",
                YesNoType.Yes.ToString("G")))
            {
                LockOpportunityOfChangeInstallPath();
            }

            CheckInstallFolderForm(true);

            tb_StandartSet.Text = InstallerTools.Defines.GetLocalizedString("AdjustComp_standartSetText");

            // Install always takes the install path. A remove operation or a Modify state reads
            // the menu: r1 means Edit, r2 means Repair, and neither means Upgrade. In any other
            // case _chosenPath keeps its previous value.
            if (_currentOperation == RelatedOperation.Install)
            {
                InstallInstallationPath();
            }
            else if (_currentOperation == RelatedOperation.Remove || _stateValue == InstallerAPI.Enumeration.InstallationState.Modify)
            {
                if (r1.IsChecked == true)
                {
                    EditInstallationPath();
                }
                else if (r2.IsChecked == true)
                {
                    RepairInstallationPath();
                }
                else
                {
                    _chosenPath = InstallerAPI.Enumeration.ChosenPath.Upgrade;
                }
            }
        }

        /// <summary>
        /// Sets the path to Install and hides Back, since there is no earlier page for this path
        /// here.
        /// </summary>
        private void InstallInstallationPath()
        {
            _engine.Log(LogLevel.Verbose, $"Chosen: {InstallerTools.Defines.GetLocalizedString("MainMenu_butInstall")}");
            _chosenPath = InstallerAPI.Enumeration.ChosenPath.Install;

            // Next reads "install" only without extended configuration and with SkipCheckboxesView
            // set to "Yes"; otherwise it reads "forward".
            var skipCheckboxes = !_extendedConfigurationExist && _engine.ContainsAndEqual("SkipCheckboxesView",
                             YesNoType.Yes.ToString("G"));
            Next_AdjustComp.Content = InstallerTools.Defines.GetLocalizedString(
                skipCheckboxes
                    ? "MainMenu_butInstall"
                    : "MainMenu_butForward");
            Back_AdjustComp.Visibility = Visibility.Collapsed;
            tb_AdjustComp.Text = InstallerTools.Defines.GetLocalizedString("AdjustComp_chooseComponentsInstall");
            // The standard component set is applied except when the user returns from the
            // Checkboxes or Compatibility tab. This keeps selections made before visiting those
            // pages.
            if(_currentTab.PreviousTab != InstallerUI.InstallProcess.Tabs.Checkboxes && _currentTab.PreviousTab != InstallerUI.InstallProcess.Tabs.CompatibilityTab)
                UseStandartSet();
        }

        /// <summary>
        /// Besides setting Edit, shows the low-memory hint (which shrinks the tree view), validates
        /// the component graph and restyles Next for the edit path.
        /// </summary>
        private void EditInstallationPath()
        {
            _chosenPath = InstallerAPI.Enumeration.ChosenPath.Edit;
            _engine.Log(LogLevel.Verbose, $"Chosen: {InstallerTools.Defines.GetLocalizedString("MainMenu_butEdit")}");
            Next_AdjustComp.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butForward");
            tb_AdjustComp.Text = InstallerTools.Defines.GetLocalizedString("AdjustComp_chooseComponentsEdit");
            SetNoMemoryHintVisibility(Visibility.Visible);
            ValidateGraph();
            OnNextButtonOnEditPathChangeStyle();
        }

        /// <summary>
        /// Sets the path to Repair and labels Next as the repair action. The page title includes
        /// the product name.
        /// </summary>
        private void RepairInstallationPath()
        {
            _engine.Log(LogLevel.Verbose, $"Chosen: {InstallerTools.Defines.GetLocalizedString("MainMenu_butRepair")}");
            _chosenPath = InstallerAPI.Enumeration.ChosenPath.Repair;
            Next_AdjustComp.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butRepair");
            tb_AdjustComp.Text = string.Format(InstallerTools.Defines.GetLocalizedString("AdjustComp_chooseComponentsRepair"), _engine["DisplayProductName"]);
            tb_AdjustComp_desc.Text = InstallerTools.Defines.GetLocalizedString("AdjustComp_chooseComponentsRepairDesc");
        }

        /// <summary>
        /// Acts only when overall progress reaches 100. It first calls FailInstallAfterPackage for
        /// the current package and for "all", which may set the error state checked next.
        /// </summary>
        private void Progress(Bootstrapper.ProgressEventArgs ea)
        {
            if (ea.OverallPercentage == 100)
            {
                FailInstallAfterPackage(_currentPackageId);
                FailInstallAfterPackage("all");

                // An earlier error or an active cancel tab turns the final progress callback into
                // a Cancel result for the engine.
                if (_errorDuringInstall || _currentTab.Tab == InstallerUI.InstallProcess.Tabs.CancelInstallProcess)
                {
                    _engine.Log(LogLevel.Verbose, "Installation failed");
                    ea.Result = Bootstrapper.Result.Cancel;
                }

                // The Cancel button restyle goes through RunOnUIThread because it touches a WPF
                // control from an engine callback.
                interactionService.RunOnUIThread(() =>
                {
                    _engine.Log(LogLevel.Verbose, "Disable Cancel button");
                    CancelInstallButton.Style = (Style)FindResource("ButtonStyleDisabled");
                }, nameof(Progress));
            }
        }

        /// <summary>
        /// External service actions run for every display mode except Embedded. After that,
        /// _chosenPath holds a single value, so at most one of the mode-specific handlers below
        /// runs.
        /// </summary>
        private void ApplyBegin(Bootstrapper.ApplyBeginEventArgs ea)
        {
            if (Bootstrapper.Display.Embedded != _bootstrapper.Command.Display)
            {
                new ConfigActions.ExternalServiceActions(_engine)
                    .Do(_chosenPath);
            }


            // Edit and Remove need at least one external package. Repair always runs its handler,
            // while Upgrade and Install need at least one external MSI package marked for actions.
            if (InstallerAPI.Enumeration.ChosenPath.Edit == _chosenPath && _externalPackages.Count != 0)
            {
                OnApplyBeginEditMode(ea);
            }

            if (InstallerAPI.Enumeration.ChosenPath.Repair == _chosenPath)
            {
                OnApplyBeginRepairMode(ea);
            }

            if (InstallerAPI.Enumeration.ChosenPath.Remove == _chosenPath && _externalPackages.Count != 0)
            {
                OnApplyBeginRemoveMode(ea);
            }

            if (InstallerAPI.Enumeration.ChosenPath.Upgrade == _chosenPath ||
                _chosenPath == InstallerAPI.Enumeration.ChosenPath.Install)
            {
                if (_externalMsiPackagesForActions.Count != 0)
                {
                    OnApplyBeginUpgradeInstallMode(ea);
                }
            }
        }

        private void ExecuteBegin(Bootstrapper.ExecuteBeginEventArgs ea)
        {
            ExecuteBeginStartCustomProgress(ea);
            // The install folder is saved at execute start, after the progress display is created,
            // so later steps can use the location in effect when execution began.
            _savedInstallLocation = _engine.GetInstallFolder();
        }

        /// <summary>
        /// InstallForward is true only when the engine's result is still None and no error has been
        /// recorded. Create is called after all properties are set.
        /// </summary>
        private void ExecuteBeginStartCustomProgress(Bootstrapper.ExecuteBeginEventArgs ea)
        {
            _customProgress = new InstallerUI.InstallProcess.Progress(interactionService, AllPackage, tb_installMessage)
            {
                PackageCount = ea.PackageCount,
                InstallForward = (ea.Result == Bootstrapper.Result.None) 
                                && !_errorDuringInstall,
                ChosenPath = _chosenPath,
                CurrentTab = _currentTab.Tab
            };
            _customProgress.Create();
        }
    }
}
