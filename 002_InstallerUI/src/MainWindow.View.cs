/*
 * Builds the installer's whole window in code instead of XAML. It creates one TabControl with
 * seven tabs, for start, compatibility check, license and main menu, component selection, options,
 * progress and the final screen. Each step's controls are kept in the internal fields so the rest
 * of the partial class can fill, show and hide them. Buttons, check boxes and the hyperlink are
 * wired here to the class's handlers, and two Button styles are registered as window resources for
 * lookup by key. The two tree views draw their rows from templates bound by name to CompatNode and
 * Node properties, so those property names must stay as they are.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Data;
using InstallerUI.Graph;
using WPFControls;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using InstallerAPI.Extensions;
using InstallerAPI.Messaging;
using InstallerUI.ConfigActions;
using InstallerUI.Extensions;
using InstallerUI.GuiExtensions;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.Cache;
using InstallerUI.InstallProcess.PackageCommands;
using InstallerUI.ModalWindows;
using InstallerUI.Properties;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System.IO.Compression;
using System.Windows.Ink;
using System.Runtime.CompilerServices;
using InstallerUI.SetupEventHandlers.Interfaces;
using System.ServiceProcess;
using System.Management;


namespace InstallerUI
{
    ///<summary> Логика взаимодействия для MainWindow.xaml </summary>
    public partial class MainWindow : Window
    {
        // The elements InitializeComponent builds, internal as XAML would declare them.
        internal TabItem StartWindow, CompatibilityTab, MainMenu, AdjustComp, CheckBoxesTab, InstallProcess, FinalTab;
        internal Grid StartWindowGrid, Grid_MainMenu;
        internal Image StartImage, LicenseImage, NetworkWarnIcon, InstallProgressImage, InstallDoneImage;
        internal TextBlock StartName, StartDesc, tb_CompatTitle, tb_CompatTitle_desc, MainMenuTitle, MainMenuTitleDesc, UpdateDesc,
            NetworkWarnText, rt_license, rt1, rt2, rt3, tb_AdjustComp, tb_AdjustComp_desc, tb_StandartSet, tb_NoMemory,
            tb_InstallPathTitle, tb_CheckBoxesParams, tb_installMessage, tb_finalMessage, tb_finalMessage_desc, tb_finalMessage_err;
        internal GifImage Preloader, CompatLoader;
        internal TreeView treeViewCompat, treeView;
        internal Button Back_Compat, Repeat_Compat, Continue_Compat, Cancel_Compat, Params_MainMenu, Next_MainMenu, Cancel_MainMenu,
            InstallPathButton, Back_AdjustComp, Next_AdjustComp, Cancel_AdjustComp, Back_CheckBoxes, Install_CheckBoxes,
            Cancel_CheckBoxes, CancelInstallButton, FinalButton2, FinalButton3;
        internal StackPanel WarnPanel;
        internal CheckBox AutorebootUpgrade, License, CreateShortcuts, Autoreboot;
        internal RichTextBox LicenseText;
        internal RadioButton r1, r2, r3;
        internal LanguagePickerUserControl UserAgreementTextLanguagePicker;
        internal Hyperlink StandartSet;
        internal Border NoMemoryBorder;
        internal TextBox tb_DefaultPathText;
        internal AccessText CreateShortcutsText, AutorebootText;
        internal ProgressBar AllPackage;

        private static bool _cancelButtonWasDisabled = false;

        /// <summary>
        /// Fixed height, in device-independent units, of the component tree view on the selection
        /// tab; public so other code can size against the same value.
        /// </summary>
        public static readonly double MsiGraphViewHeight = 290;

        /// <summary>
        /// Forwards any exception that reaches the UI dispatcher to the shared handler; a null
        /// exception is ignored.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            // The null-conditional lets a call with null args reach the null check below instead
            // of throwing.
            var ex = args?.Exception;
            if (ex == null)
            {
                return;
            }
            // The fixed label names the context the exception is reported under; only the
            // exception is handed on, so args.Handled is left as this method found it.
            ex.HandleException(_engine, "MainWindow.TryRegisterUnhandledEvents");
        }

        /// <summary>
        /// Builds every screen in code as one tab per step: start, compatibility, license,
        /// components, options, progress, final. Tab order follows the order of the Items.Add
        /// calls.
        /// </summary>
        private void InitializeComponent()
        {
            Closing += MainWindow_Closing;
            // The button states the code switches between (FindResource).
            var enabledStyle = new Style(typeof(Button));
            enabledStyle.Setters.Add(new Setter(IsEnabledProperty, true));
            Resources.Add("ButtonStyleEnabled", enabledStyle);
            var disabledStyle = new Style(typeof(Button));
            disabledStyle.Setters.Add(new Setter(IsEnabledProperty, false));
            Resources.Add("ButtonStyleDisabled", disabledStyle);

            var tabs = new TabControl();

            // Start screen
            StartWindow = new TabItem();
            StartWindowGrid = new Grid();
            StartImage = new Image();
            StartName = new TextBlock();
            StartDesc = new TextBlock();
            Preloader = new GifImage();
            AddChildren(StartWindowGrid, StartImage, StartName, StartDesc, Preloader);
            StartWindow.Content = StartWindowGrid;
            tabs.Items.Add(StartWindow);

            // Compatibility check
            CompatibilityTab = new TabItem();
            tb_CompatTitle = new TextBlock();
            tb_CompatTitle_desc = new TextBlock();
            treeViewCompat = new TreeView();
            var compatPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            var compatTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            compatTextFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(CompatNode.Text)));
            var compatDescriptionFactory = new FrameworkElementFactory(typeof(TextBlock));
            compatDescriptionFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(CompatNode.Description)));
            compatPanelFactory.AppendChild(compatTextFactory);
            compatPanelFactory.AppendChild(compatDescriptionFactory);
            treeViewCompat.ItemTemplate = new HierarchicalDataTemplate { VisualTree = compatPanelFactory, ItemsSource = new Binding(nameof(CompatNode.Children)) };
            CompatLoader = new GifImage();
            Back_Compat = new Button();
            Back_Compat.Click += Back_Compat_Click;
            Repeat_Compat = new Button();
            Repeat_Compat.Click += Repeat_Compat_Click;
            Continue_Compat = new Button();
            Continue_Compat.Click += Continue_Compat_Click;
            Cancel_Compat = new Button();
            Cancel_Compat.Click += Cancel_AdjustComp_Click;
            var compatButtons = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                Back_Compat, Repeat_Compat, Continue_Compat, Cancel_Compat);
            CompatibilityTab.Content = AddChildren(new StackPanel(),
                tb_CompatTitle, tb_CompatTitle_desc, treeViewCompat, CompatLoader, compatButtons);
            tabs.Items.Add(CompatibilityTab);

            // Main menu with license
            MainMenu = new TabItem();
            Grid_MainMenu = new Grid();
            MainMenuTitle = new TextBlock();
            MainMenuTitleDesc = new TextBlock();
            LicenseImage = new Image();
            // The parts the code makes visible only where they apply start collapsed.
            UpdateDesc = new TextBlock { Visibility = Visibility.Collapsed };
            WarnPanel = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            NetworkWarnIcon = new Image();
            NetworkWarnText = new TextBlock();
            AddChildren(WarnPanel, NetworkWarnIcon, NetworkWarnText);
            AutorebootUpgrade = new CheckBox { Visibility = Visibility.Collapsed };
            AutorebootUpgrade.Click += AutorebootClicked;
            LicenseText = new RichTextBox { IsReadOnly = true, Height = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
            var hyperlinkStyle = new Style(typeof(Hyperlink));
            hyperlinkStyle.Setters.Add(new EventSetter(ContentElement.MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(HyperLink_MouseLeftButtonDown)));
            LicenseText.Resources.Add(typeof(Hyperlink), hyperlinkStyle);
            rt_license = new TextBlock();
            License = new CheckBox { Content = rt_license, Visibility = Visibility.Collapsed };
            License.Checked += License_Checked;
            License.Unchecked += License_Unchecked;
            rt1 = new TextBlock();
            r1 = new RadioButton { Content = rt1 };
            rt2 = new TextBlock();
            r2 = new RadioButton { Content = rt2 };
            rt3 = new TextBlock();
            r3 = new RadioButton { Content = rt3 };
            UserAgreementTextLanguagePicker = new LanguagePickerUserControl { Visibility = Visibility.Collapsed };
            Params_MainMenu = new Button();
            Params_MainMenu.Click += Params_MainMenu_Click;
            Next_MainMenu = new Button();
            Next_MainMenu.Click += Next_MainMenu_Click;
            Cancel_MainMenu = new Button();
            Cancel_MainMenu.Click += Cancel_MainMenu_Click;
            var mainMenuButtons = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                Params_MainMenu, Next_MainMenu, Cancel_MainMenu);
            AddChildren(Grid_MainMenu, AddChildren(new StackPanel(),
                MainMenuTitle, MainMenuTitleDesc, LicenseImage, UpdateDesc, WarnPanel, AutorebootUpgrade,
                LicenseText, License, r1, r2, r3, UserAgreementTextLanguagePicker, mainMenuButtons));
            MainMenu.Content = Grid_MainMenu;
            tabs.Items.Add(MainMenu);

            // Component selection
            AdjustComp = new TabItem();
            tb_AdjustComp = new TextBlock();
            tb_AdjustComp_desc = new TextBlock();
            tb_StandartSet = new TextBlock();
            StandartSet = new Hyperlink(new InlineUIContainer(tb_StandartSet));
            StandartSet.Click += StandartSet_Click;
            var standartSetHolder = new TextBlock(StandartSet);
            treeView = new TreeView { Height = MsiGraphViewHeight };
            var checkBoxFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkBoxFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCheckBoxClick));
            checkBoxFactory.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Node.Text)));
            checkBoxFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Node.IsChecked)));
            checkBoxFactory.SetBinding(ToggleButton.IsThreeStateProperty, new Binding(nameof(Node.IsThreeState)) { Mode = BindingMode.OneWay });
            checkBoxFactory.SetBinding(IsEnabledProperty, new Binding(nameof(Node.IsEnabled)));
            var treeItemStyle = new Style(typeof(TreeViewItem));
            treeItemStyle.Setters.Add(new Setter(VisibilityProperty, new Binding(nameof(Node.IsVisible)) { Converter = new BooleanToVisibilityConverter() }));
            treeItemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(Node.IsExpanded))));
            treeView.ItemContainerStyle = treeItemStyle;
            treeView.ItemTemplate = new HierarchicalDataTemplate { VisualTree = checkBoxFactory, ItemsSource = new Binding(nameof(Node.Children)) };
            tb_NoMemory = new TextBlock { Height = 40 };
            NoMemoryBorder = new Border { Child = tb_NoMemory };
            tb_InstallPathTitle = new TextBlock();
            tb_DefaultPathText = new TextBox();
            InstallPathButton = new Button();
            InstallPathButton.Click += DefaultPath_Click;
            Back_AdjustComp = new Button();
            Back_AdjustComp.Click += Back_AdjustComp_Click;
            Next_AdjustComp = new Button();
            Next_AdjustComp.Click += Next_AdjustComp_Click;
            Cancel_AdjustComp = new Button();
            Cancel_AdjustComp.Click += Cancel_AdjustComp_Click;
            var installPathPanel = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                tb_DefaultPathText, InstallPathButton);
            var adjustCompButtons = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                Back_AdjustComp, Next_AdjustComp, Cancel_AdjustComp);
            AdjustComp.Content = AddChildren(new StackPanel(),
                tb_AdjustComp, tb_AdjustComp_desc, standartSetHolder, treeView, NoMemoryBorder,
                tb_InstallPathTitle, installPathPanel, adjustCompButtons);
            tabs.Items.Add(AdjustComp);

            // Installation options
            CheckBoxesTab = new TabItem();
            tb_CheckBoxesParams = new TextBlock();
            CreateShortcutsText = new AccessText();
            CreateShortcuts = new CheckBox { Content = CreateShortcutsText };
            CreateShortcuts.Click += CreateShortCutsClicked;
            AutorebootText = new AccessText();
            Autoreboot = new CheckBox { Content = AutorebootText };
            Autoreboot.Click += AutorebootClicked;
            Back_CheckBoxes = new Button();
            Back_CheckBoxes.Click += Back_Checkboxes_Click;
            Install_CheckBoxes = new Button();
            Install_CheckBoxes.Click += Install_Checkboxes_Click;
            Cancel_CheckBoxes = new Button();
            Cancel_CheckBoxes.Click += Cancel_AdjustComp_Click;
            var checkBoxesButtons = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                Back_CheckBoxes, Install_CheckBoxes, Cancel_CheckBoxes);
            CheckBoxesTab.Content = AddChildren(new StackPanel(),
                tb_CheckBoxesParams, CreateShortcuts, Autoreboot, checkBoxesButtons);
            tabs.Items.Add(CheckBoxesTab);

            // Installation progress
            this.InstallProcess = new TabItem();
            tb_installMessage = new TextBlock();
            AllPackage = new ProgressBar();
            CancelInstallButton = new Button();
            CancelInstallButton.Click += CancelInstallButton_Click;
            InstallProgressImage = new Image();
            this.InstallProcess.Content = AddChildren(new StackPanel(),
                tb_installMessage, AllPackage, CancelInstallButton, InstallProgressImage);
            tabs.Items.Add(this.InstallProcess);

            // Final screen
            FinalTab = new TabItem();
            tb_finalMessage = new TextBlock();
            tb_finalMessage_desc = new TextBlock();
            InstallDoneImage = new Image();
            tb_finalMessage_err = new TextBlock();
            FinalButton2 = new Button();
            FinalButton2.Click += FinalButton2_Click;
            FinalButton3 = new Button();
            FinalButton3.Click += FinalButton3_Click;
            var finalButtons = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
                FinalButton2, FinalButton3);
            FinalTab.Content = AddChildren(new StackPanel(),
                tb_finalMessage, tb_finalMessage_desc, InstallDoneImage, tb_finalMessage_err, finalButtons);
            tabs.Items.Add(FinalTab);

            Content = tabs;
        }

        /// <summary>
        /// Adds the children in order and returns the same panel, so layouts can be nested in one
        /// expression.
        /// </summary>
        private static Panel AddChildren(Panel panel, params UIElement[] children)
        {
            // Children are appended in argument order, which is their order in a StackPanel; with
            // no children the panel comes back unchanged. A WPF element can have only one parent,
            // so passing an element that already sits in another panel throws.
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
            return panel;
        }
    }
}
