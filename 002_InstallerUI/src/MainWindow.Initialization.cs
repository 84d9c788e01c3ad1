/*
 * Builds the installer's main window and prepares its first screen. The constructor stores the
 * injected engine, bootstrapper, command line, setup-event handler and license controller, then
 * Initialize hooks unhandled exceptions, fills package and feature selections from the command
 * line when no UI is shown, loads the XAML, subscribes to the bootstrapper's events and binds the
 * license language picker. InstallationConfig later picks the install, edit or upgrade layout from
 * the current operation and installation state, then prepares the component graph and settles the
 * install folder. The license checkbox becomes usable only once the license text has been scrolled
 * to its end or fits without scrolling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI;
using InstallerUI.ConfigActions;
using InstallerUI.Extensions;
using InstallerUI.GuiExtensions;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.SetupEventHandlers.Interfaces;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Ookii.Dialogs.Wpf;
using BA = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using InstallerAPI.MefImpl;
using InstallerUI.InstallProcess;

namespace InstallerUI
{
    using Application = System.Windows.Application;
    using Binding = System.Windows.Data.Binding;
    using Control = System.Windows.Controls.Control;
    using CultureInfo = System.Globalization.CultureInfo;
    using DragEventArgs = System.Windows.DragEventArgs;
    using IDataObject = System.Windows.IDataObject;
    using MenuItem = System.Windows.Controls.MenuItem;
    using MouseEventArgs = System.Windows.Input.MouseEventArgs;
    using OperationCanceledException = System.OperationCanceledException;
    using ThreadState = System.Threading.ThreadState;
    using XmlSerializer = System.Xml.Serialization.XmlSerializer;
    using EngineExtensions = InstallerUI.Extensions.EngineExtensions;

    public partial class MainWindow
    {
        /// <summary>
        /// Created signaled, so a wait on it passes until something resets it.
        /// </summary>
        private readonly ManualResetEvent _pauseEvent = new ManualResetEvent(true);

        private readonly List<Package> _allPreinstalledPackages = new List<Package>();
        private readonly List<Package> _allPreinstalledPackagesTemp = new List<Package>();

        private readonly List<Package> _externalPackages = new List<Package>();
        private readonly List<Package> _externalMsiPackagesForActions = new List<Package>();

        private List<string> _nextPackages = new List<string>();

        private readonly IList<RelatedBundleInfo> _relatedBundles = new List<RelatedBundleInfo>();
        private string _relatedBundlePresentProductCode = "";
        private string _oldVersion = string.Empty;
        private string _requestedPackages = string.Empty;
        private string _requestedPackagesGuids = string.Empty;
        private CompatibilityData _xmlData = new CompatibilityData();
        private readonly List<String> _previousBundleSetOfPackages = new List<string>();

        private readonly Dictionary<string, bool> _actualPackages = new Dictionary<string, bool>();

        private readonly SimpleFileLock _productDistributiveLock = new SimpleFileLock();

        private Dictionary<string, Dictionary<string, bool>> _usedComponents = new Dictionary<string, Dictionary<string, bool>>();
        private readonly Dictionary<string, Dictionary<string,FeatureState>> _previousInstalledComponents = new Dictionary<string, Dictionary<string, FeatureState>>();
        private readonly Dictionary<string, bool> _usedPackages = new Dictionary<string, bool>();

        private readonly Dictionary<string, Dictionary<string, FeatureState>> _currentFeatures = new Dictionary<string, Dictionary<string, FeatureState>>();
        private readonly Dictionary<string, PackageState> _currentPackages = new Dictionary<string, PackageState>();
        private Dictionary<string, bool> _somethingInstallInPackage = new Dictionary<string, bool>();
        private readonly Dictionary<string, RelatedOperation> _relatedPackageOperation = new Dictionary<string, RelatedOperation>();

        private readonly Dictionary<string, List<ExecOnInstall>> _execOnInstall = new Dictionary<string, List<ExecOnInstall>>();

        private Dictionary<string, Dictionary<string, bool>> _firstlyUsedComponents = new Dictionary<string, Dictionary<string, bool>>();
        private Dictionary<string, bool> _firstlySomethingInstallInPackage = new Dictionary<string, bool>();
        /// <summary>
        /// Also created signaled, so a wait on it does not block before any reset.
        /// </summary>
        private readonly ManualResetEvent _detectFinished = new ManualResetEvent(true);
        /// <summary>
        /// Static, so the flag is shared by every window instance; in this code only UserQuit sets
        /// it, and nothing here clears it.
        /// </summary>
        internal static bool CancelFromUser { get; private set; }

        #region For feature tree

        private readonly Dictionary<string, Dictionary<string, bool>> _finalPlanedComponents = new Dictionary<string, Dictionary<string, bool>>();
        private readonly Dictionary<string, bool> _finalPlanedPackages = new Dictionary<string, bool>();
        private Dictionary<string, FeatureInformation> _analyzedFeaturesFutureState = new Dictionary<string, FeatureInformation>();
        #endregion

        /// <summary>
        /// The result comes from the current operation, combined with the user's chosen path, the
        /// initial path and the installation state; it is nullable, so callers must handle no path.
        /// </summary>
        internal ChosenPath? CalculatedChosenPath => _currentOperation.CalculateChosenPath(_chosenPath, _initialPath, _stateValue);

        public IEndUserAgreementLicense EulaController { get; set; }

        /// <summary>
        /// MEF supplies every argument. _engine is assigned first because CurrentTab takes it, and
        /// Initialize runs last because it logs through the engine and reads _bootstrapper,
        /// _cmdline and EulaController.
        /// </summary>
        [ImportingConstructor]
        public MainWindow(BA.BootstrapperApplication bootstrapper, IEngineWrapper engine, ICommandLine cmdline, ISetupEventHandler setupEventHandler, InstallPrepare.Interfaces.IBootstrapperApplicationData bootstrapperApplicationData, IEndUserAgreementLicense eulaController)
        {
            _engine = engine;
            _currentTab = new CurrentTab(_engine);
            _bootstrapper = bootstrapper;
            _cmdline = cmdline;
            _setupEventHandler = setupEventHandler;
            _bootstrapperApplicationData = bootstrapperApplicationData;
            EulaController = eulaController;
            Initialize();
        }

        /// <summary>
        /// Initialization of independent components that are not associated with setup variables and packages
        /// </summary>
        private void Initialize()
        {
            _engine.Log(LogLevel.Verbose, "MainWindow Initialize(-ing)");
            TryRegisterUnhandledEvents();
            if (_bootstrapper.Command.Display == Display.None)
            {
                // The two selection dictionaries are passed to the command-line check only when
                // the bootstrapper shows no UI; with a UI they are left as created here.
                _cmdline.CheckCmdLineForPackageAndFeatures(_usedComponents, _somethingInstallInPackage);
            }
            // Closing the window shuts down its dispatcher and so ends the window's message loop.
            Closed += delegate
            {
                Dispatcher?.InvokeShutdown();
            };
           // Named controls exist only after InitializeComponent, so the later steps that touch
           // them, such as RestoreBindings and its language picker, must come after it.
           InitializeComponent();
            InitializeStartWindow();
            SubscribeSetupEvents();
            InitializeChildWindows();
            RestoreBindings();
            _engine.Log(LogLevel.Verbose, "MainWindow Initialized");
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription if this method runs
        /// more than once. Both bindings are two-way on PropertyChanged, so picking a language in
        /// the control writes DisplayLicenseTextCulture back to the controller at once.
        /// </summary>
        private void RestoreBindings()
        {
            EulaController.DisplayLicenseTextChanged -= UserAgreementTextLanguageChanged;
            EulaController.DisplayLicenseTextChanged += UserAgreementTextLanguageChanged;

            // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
            UserAgreementTextLanguagePicker.SetBinding(GuiExtensions.LanguagePickerUserControl.ExistCultureListProperty, new Binding()
            {
                Source = EulaController,
                Path = new PropertyPath(nameof(EulaController.ExistLicenseTextLanguages)),
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
            UserAgreementTextLanguagePicker.SetBinding(GuiExtensions.LanguagePickerUserControl.SelectedCultureProperty, new Binding()
            {
                Source = EulaController,
                Path = new PropertyPath(nameof(EulaController.DisplayLicenseTextCulture)),
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        }

        /// <summary>
        /// Listeners start first, then the handlers for each group of bootstrapper events are
        /// attached.
        /// </summary>
        private void SubscribeSetupEvents()
        {
            InitializeListeners(this);
            SetupEventHandlersForDetection();
            SetupEventHandlersForPlaning();
            SetupEventHandlersForAction();
            SetupEventHandlersForCache();
            SetupEventHandlersForSystemEvents();
            SetupEventHandlersForErrorHandling();
            SetupEventHandlersForRegisterBundle();
        }

        /// <summary>
        /// Each cache event is registered with the setup-event handler through an add delegate and
        /// a remove delegate, so the handler itself decides when to attach and detach on the
        /// bootstrapper; null is passed as the first argument for every event.
        /// </summary>
        private void SetupEventHandlersForCache()
        {
            _setupEventHandler.SubscribeExceptionHandler<CacheBeginEventArgs>(null, handler => _bootstrapper.CacheBegin += handler, handler => _bootstrapper.CacheBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheCompleteEventArgs>(null, handler => _bootstrapper.CacheComplete += handler, handler => _bootstrapper.CacheComplete -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheVerifyBeginEventArgs>(null, handler => _bootstrapper.CacheVerifyBegin += handler, handler => _bootstrapper.CacheVerifyBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheVerifyCompleteEventArgs>(null, handler => _bootstrapper.CacheVerifyComplete += handler, handler => _bootstrapper.CacheVerifyComplete -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheAcquireBeginEventArgs>(null, handler => _bootstrapper.CacheAcquireBegin += handler, handler => _bootstrapper.CacheAcquireBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheAcquireProgressEventArgs>(null, handler => _bootstrapper.CacheAcquireProgress += handler, handler => _bootstrapper.CacheAcquireProgress -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CacheAcquireCompleteEventArgs>(null, handler => _bootstrapper.CacheAcquireComplete += handler, handler => _bootstrapper.CacheAcquireComplete -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CachePackageBeginEventArgs>(null, handler => _bootstrapper.CachePackageBegin += handler, handler => _bootstrapper.CachePackageBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<CachePackageCompleteEventArgs>(null, handler => _bootstrapper.CachePackageComplete += handler, handler => _bootstrapper.CachePackageComplete -= handler);
        }

        /// <summary>
        /// Same add/remove registration as the cache events, for bundle register and unregister
        /// events.
        /// </summary>
        private void SetupEventHandlersForRegisterBundle()
        {
            _setupEventHandler.SubscribeExceptionHandler<RegisterBeginEventArgs>(null, handler => _bootstrapper.RegisterBegin += handler, handler => _bootstrapper.RegisterBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<RegisterCompleteEventArgs>(null, handler => _bootstrapper.RegisterComplete += handler, handler => _bootstrapper.RegisterComplete -= handler);
            _setupEventHandler.SubscribeExceptionHandler<UnregisterBeginEventArgs>(null, handler => _bootstrapper.UnregisterBegin += handler, handler => _bootstrapper.UnregisterBegin -= handler);
            _setupEventHandler.SubscribeExceptionHandler<UnregisterCompleteEventArgs>(null, handler => _bootstrapper.UnregisterComplete += handler, handler => _bootstrapper.UnregisterComplete -= handler);
        }

        /// <summary>
        /// Both services are looked up through Mef and may be absent; a missing listener is not
        /// started, and a missing folder manager means textbox updates from the engine are never
        /// received.
        /// </summary>
        private static void InitializeListeners(MainWindow window)
        {
            Mef.GetService<InstallationStatusPackageListener>()?.Start();
            
            var folderManager = Mef.GetService<InstallerTools.EngineVariablesExtensions.InstallFolderManager>();
            if (folderManager != null)
            {
                folderManager.InstallFolderChanged += window.OnInstallFolderInEngineChanged;
            }
        }

        /// <summary>
        /// The flag is set before the UI is closed so that code running during shutdown can already
        /// see that the user cancelled.
        /// </summary>
        internal void UserQuit()
        {
            CancelFromUser = true;
            interactionService.CloseUIAndExit(_exitCode);
        }

        /// <summary>
        /// Each preinstalled package's location is written to the engine under that package's id.
        /// The loop does not stop at the main package, so every package's folder is still set after
        /// the path controls are locked.
        /// </summary>
        private void CheckPreviousInstallPath()
        {
            foreach (var package in _allPreinstalledPackages)
            {
                _engine.SetInstallFolder(package.InstallLocation, package.Id);
                if (_engine.IsMainPackage(package.Id))
                {
                    LockOpportunityOfChangeInstallPath();
                }
            }
        }

        /// <summary>
        /// Disables both the path textbox and its browse button, so the user cannot move an
        /// existing main installation.
        /// </summary>
        private void LockOpportunityOfChangeInstallPath()
        {
            tb_DefaultPathText.IsEnabled = false;
            InstallPathButton.IsEnabled = false;
        }

        private void OnInstallFolderInEngineChanged(object sender, InstallerUI.ViewModel.PropertyValuesChangedEventArgs<string> e)
        {
            // The manager raises this event for other properties too. Only InstallFolder updates
            // the textbox, compared case-insensitively. It may be raised on the engine's thread, so
            // the textbox is written on the window's.
            if (StringComparer.InvariantCultureIgnoreCase.Equals(e.PropertyName, "InstallFolder"))
            {
                Dispatcher?.BeginInvoke((Action)(() => tb_DefaultPathText.Text = e.NewValue));
            }
        }

        /// <summary>
        /// The textbox is validated through the folder manager. Valid input is replaced with the
        /// validated form of the path. Invalid input with fallBackDefault set is replaced by the
        /// engine's current install folder. Invalid input without it is only logged and left
        /// unchanged. The return value is the validation result alone, so a fallback still returns
        /// false.
        /// </summary>
        private bool CheckInstallFolderForm(bool fallBackDefault = false)
        {
            var result = InstallerTools.EngineVariablesExtensions.InstallFolderManager.ValidatePath(_engine, tb_DefaultPathText.Text, out var validatedPath);
            if (!result)
            {
                if (!fallBackDefault)
                {
                    _engine.LogError("[CheckInstallFolderForm]: unsupported behavior for isValid (false) and fallBackDefault (false).");
                }
                else
                {
                    tb_DefaultPathText.Text = _engine.GetInstallFolder();
                }
            }
            else
            {
                tb_DefaultPathText.Text = validatedPath;
            }

            return result;
        }

        /// <summary>
        /// When Application.Current is null nothing is registered; otherwise dispatcher exceptions
        /// are routed to OnDispatcherUnhandledException. The registration runs inside SkipErrors,
        /// with the engine passed to it.
        /// </summary>
        private void TryRegisterUnhandledEvents()
        {
            InstallerUI.Extensions.TaskExtensions.SkipErrors<Exception>(() =>
            {
                if (Application.Current == null)
                {
                    return;
                }

                Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            }, _engine);
        }

        private void InstallationConfig()
        {
            // The |= keeps the flag true once any earlier step has set it; the settings themselves
            // are discarded here.
            _extendedConfigurationExist |= TryGetExternalSettings(out _);

            Cancel_MainMenu.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butCancel");
            Cancel_MainMenu.Style = (Style) FindResource("ButtonStyleEnabled");
            CancelInstallButton.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_butCancel");

            // The branches are tested in order. Remove, or the Modify state (installed bundle), takes the edit
            // path before MajorUpgrade is checked, so a MajorUpgrade in Modify state
            // configures as an edit.
            if (_currentOperation == RelatedOperation.Install)
            {
                InstallationConfigInstall();
            }
            else if (_currentOperation == RelatedOperation.Remove || _stateValue == InstallationState.Modify)
            {
                InstallationConfigEdit();
            }
            else if (_currentOperation == RelatedOperation.MajorUpgrade)
            {
                InstallationConfigUpgrade();
            }

            // Runs after whichever branch matched. If none matched, _initialPath keeps whatever
            // value it already had.
            CheckModelConfig(_initialPath);
        }

        /// <summary>
        /// The order matters. The graph is prepared first from the current features and
        /// preinstalled packages, then the previous install locations are pushed to the engine, and
        /// last the textbox is validated with fallback, so it ends up showing either a validated
        /// path or the engine's folder.
        /// </summary>
        private void CheckModelConfig(InitialPath initialPath)
        {
            _graph.CheckComponentsStateAndPrepareGraph(initialPath, _currentFeatures, _allPreinstalledPackages);
            CheckPreviousInstallPath();
            CheckInstallFolderForm(fallBackDefault: true);
        }

        /// <summary>
        /// Sets up the fresh-install screen and shows the license text and its checkbox.
        /// </summary>
        private void InstallationConfigInstall()
        {
            _initialPath = InitialPath.Install;

            LicenseImage.Visibility = Visibility.Hidden;
            r1.Visibility = Visibility.Hidden;
            r2.Visibility = Visibility.Hidden;
            r3.Visibility = Visibility.Hidden;
            rt1.Visibility = Visibility.Hidden;
            rt2.Visibility = Visibility.Hidden;
            rt3.Visibility = Visibility.Hidden;
            rt_license.Text = InstallerTools.Defines.GetLocalizedString("MainMenu_LicenseApply");
            // With extended configuration available, the main button reads forward rather than
            // install, because more settings pages follow.
            Next_MainMenu.Content = InstallerTools.Defines.GetLocalizedString(_extendedConfigurationExist ? "MainMenu_butForward" : "MainMenu_butInstall");
            Params_MainMenu.Content = InstallerTools.Defines.GetLocalizedString("MainMenu_Params");
            // Subscribed before the text is loaded so the checkbox and button states are computed
            // once the box is laid out.
            LicenseText.Loaded += LicenseTextOnLoaded;
            var cultureViewBox = UserAgreementTextLanguagePicker;
            // The picker is shown only when the engine variable EnableEulaLanguageSelection equals
            // the enum name Yes and more than one license language exists. With a null controller
            // or language list, the lifted comparison null > 1 is false, so the picker stays
            // hidden.
            cultureViewBox.Visibility = _engine.ContainsAndEqual("EnableEulaLanguageSelection", Microsoft.Tools.WindowsInstallerXml.YesNoType.Yes.ToString("G")) && EulaController?.ExistLicenseTextLanguages?.Count() > 1 ? Visibility.Visible : Visibility.Hidden;
            LoadLicenseText(EulaController?.GetText(EulaController.DisplayLicenseTextCulture?.LanguageCode, null));
            LicenseText.Visibility = Visibility.Visible;
            License.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Static latch. Once the user has scrolled to the end of non-empty text, it becomes true
        /// and later scroll events stop changing the checkbox's enabled state.
        /// </summary>
        private static bool IsLicenseOverview { get; set; }

        /// <summary>
        /// The checkbox is enabled when it is already checked, when no scroll viewer is found, or
        /// when the content fits without scrolling. The buttons get the enabled style only when the
        /// checkbox is enabled, checked and the text is non-empty. For example, an unchecked
        /// license longer than the viewport leaves the checkbox and both buttons disabled until the
        /// user scrolls to the end.
        /// </summary>
        private void LicenseTextOnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is RichTextBox textBox))
            {
                return;
            }
            var scrollBar = GetLicenseScrollBar(textBox);
            License.IsEnabled = License.IsChecked == true || scrollBar == null || IsLicenseContentLoaded(textBox);
            if (License.IsEnabled && License.IsChecked == true && !textBox.IsEmptyContent())
            {
                Next_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
                Params_MainMenu.Style = (Style)FindResource("ButtonStyleEnabled");
            }
            else
            {
                Next_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");
                Params_MainMenu.Style = (Style)FindResource("ButtonStyleDisabled");
            }
        }

        /// <summary>
        /// Content counts as fully visible when it is non-empty and its desired height is below the
        /// rendered height or within 0.001 of it; for example, desired 300 and rendered 300.0004
        /// count as fitting.
        /// </summary>
        private static bool IsLicenseContentLoaded(System.Windows.Controls.RichTextBox textBox)
        {
            var desiredSize = textBox.DesiredSize;
            var renderSize = textBox.RenderSize;
            return !textBox.IsEmptyContent() && (desiredSize.Height < renderSize.Height || Math.Abs(desiredSize.Height - renderSize.Height) < 1e-3);
        }

        /// <summary>
        /// Takes the first child of the box's first visual child as its ScrollViewer.
        /// Re-subscribing with a remove before the add keeps one scroll handler even if Loaded
        /// fires again.
        /// </summary>
        private ScrollViewer GetLicenseScrollBar(DependencyObject textBox)
        {
            if (textBox == null)
            {
                return null;
            }
            var result = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(textBox, 0), 0) as ScrollViewer;
            if (result != null)
            {
                result.ScrollChanged -= ScrollViewerOnScrollChanged;
                result.ScrollChanged += ScrollViewerOnScrollChanged;
            }

            return result;
        }

        /// <summary>
        /// Ignored once the license is checked or the latch is set.
        /// </summary>
        private void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (License.IsChecked == true || IsLicenseOverview)
            {
                return;
            }

            // The end is reached when offset plus viewport matches the extent within 0.001; for
            // example, extent 1000, viewport 400 and offset 600 give 1000, so the checkbox is
            // enabled and the latch set, provided the text is non-empty.
            if (Math.Abs(e.VerticalOffset + e.ViewportHeight - e.ExtentHeight) < 1e-3)
            {
                License.IsEnabled = IsLicenseOverview = !LicenseText.IsEmptyContent();
            }
            else
            {
                // Away from the end, enablement falls back to whether the whole text fits, which
                // matters after a resize.
                License.IsEnabled = IsLicenseContentLoaded(LicenseText);
            }
        }
    }
}
