/*
 * Tests how AlertWizard shows the alerts configured for each package before detection and before
 * apply. Each test puts JSON lists into the engine's string variables named <package>_Alerts and
 * calls Initialize. It then passes event args, built as the main window builds them, to
 * BeforeActionEventHandler and checks which alerts were shown, whether Cancel was set and what was
 * logged. Alerts of type TestAlert are served by the exported TestAlert class, which records each
 * showing in a static list and either answers with a set result or throws. TestUI runs UI work
 * inline and records the dialogs that are shown with a button set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Windows;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.ContentContract;
using InstallerAPI.Events;
using InstallerAPI.MefImpl;
using InstallerAPI.Messaging;
using InstallerAPI.Messaging.Events;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess.PackageCommands;
using InstallerUI.ModalWindows.Messaging;
using InstallerUI.ModalWindows.Messaging.Events;
using BurnEngine;
using Xunit;

namespace InstallerUI.Tests
{
    public class AlertTests
    {
        private readonly StandInEngine _burn;
        private readonly AlertWizard _wizard;
        private readonly TestUI _ui = new TestUI();

        public AlertTests()
        {
            // Composed as the start composes it: the engine wrapper, the UI service and the exported parts.
            var container = new CompositionContainer(new TypeCatalog(typeof(AlertWizard), typeof(BootstrapperApplicationData), typeof(TestAlert),
                typeof(CheckingBuildVersionEqualityMessageGenerator), typeof(PreventUpdateOnWrongVersionMessageGenerator), typeof(LocalizedResourcesStorage)));
            // TestEngine.Create hands back the engine, so that tests can set its string variables
            // and read its log lines.
            container.ComposeExportedValue<IEngineWrapper>(TestEngine.Create(out _burn));
            container.ComposeExportedValue<IUIInteractionService>(_ui);
            // Mef.Container is shared static state, so each test sets its own before any service
            // is resolved.
            Mef.Container = container;
            new Defines(Mef.GetService<ILocalizedResourcesStorage>());
            // TestAlert keeps its record, answer and failure in static fields that outlive each
            // test instance, so they are reset here.
            TestAlert.Shown.Clear();
            TestAlert.Answer = MessageBoxResult.Yes;
            TestAlert.Failure = null;
            // The wizard is fetched through its interface, which is found by name on the class, so
            // no reference to that interface type is needed.
            _wizard = (AlertWizard)container.GetExports(typeof(AlertWizard).GetInterface("IAlertWizard"), null, null).Single().Value;
        }

        // The program's own event args (internal constructors), as the main window raises them.
        private static T Args<T>(params object[] args) => (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);

        [Fact]
        public void ShowsThePackageAlertsBeforeDetectAndBeforeApply()
        {
            // The type "testalert" still finds the TestAlert export, so type names match without
            // regard to case. Core_x64 has one alert for each action, while Tools has one only
            // before apply.
            _burn.StringVariables["Core_x64_Alerts"] = "[{\"Type\":\"testalert\",\"Before\":\"Detect\",\"Severity\":\"Warning\"},{\"Type\":\"TestAlert\",\"Before\":\"Apply\"}]";
            _burn.StringVariables["Tools_Alerts"] = "[{\"Type\":\"TestAlert\",\"Before\":\"Apply\"}]";
            _wizard.Initialize();

            var detect = Args<BeforeDetectionEventArgs>();
            _wizard.BeforeActionEventHandler(this, detect);
            // Only alerts whose Before equals the action of the args are shown, and Cancel stays
            // false after a Yes answer.
            Assert.Equal(new[] { "Core_x64 before Detect" }, TestAlert.Shown);
            Assert.False(detect.Cancel);

            TestAlert.Shown.Clear();
            // The null is wrapped in an array, so that the constructor gets one null argument
            // rather than a null params array.
            var apply = Args<PlanCompletedBeforeApplyingEventArgs>(new object[] { null });
            _wizard.BeforeActionEventHandler(this, apply);
            // Sorted, because the two packages' alerts are not expected in a fixed order.
            Assert.Equal(new[] { "Core_x64 before Apply", "Tools before Apply" }, TestAlert.Shown.OrderBy(s => s));
        }

        [Theory]
        [InlineData(MessageBoxResult.Yes, false, 2)]
        [InlineData(MessageBoxResult.No, true, 1)]
        [InlineData(MessageBoxResult.Cancel, true, 1)]
        public void NoOrCancelStopsTheActionAndTheFollowingAlerts(MessageBoxResult answer, bool cancelled, int shown)
        {
            _burn.StringVariables["Core_x64_Alerts"] = "[{\"Type\":\"TestAlert\",\"Before\":\"Apply\"}]";
            _burn.StringVariables["Tools_Alerts"] = "[{\"Type\":\"TestAlert\",\"Before\":\"Apply\"}]";
            TestAlert.Answer = answer;
            _wizard.Initialize();

            var apply = Args<PlanCompletedBeforeApplyingEventArgs>(new object[] { null });
            _wizard.BeforeActionEventHandler(this, apply);

            // With Yes, both apply alerts are shown. No or Cancel on the first alert sets Cancel
            // and leaves the second one unshown.
            Assert.Equal((cancelled, shown), (apply.Cancel, TestAlert.Shown.Count));
        }

        [Theory]
        [InlineData("Warning", false)]
        [InlineData("Error", true)]
        [InlineData("Fatal", true)]
        public void AFailingAlertCancelsOnlyWhenItsSeverityIsCritical(string severity, bool cancelled)
        {
            _burn.StringVariables["Core_x64_Alerts"] = "[{\"Type\":\"TestAlert\",\"Before\":\"Detect\",\"Severity\":\"" + severity + "\"}]";
            // ShowMessage throws before it records anything, so Shown stays empty in every row.
            TestAlert.Failure = new InvalidOperationException("alert failed");
            _wizard.Initialize();

            var detect = Args<BeforeDetectionEventArgs>();
            _wizard.BeforeActionEventHandler(this, detect);

            // A Warning alert that throws lets detection go on, while an Error or Fatal one
            // cancels it; the exception text reaches the engine log either way.
            Assert.Equal(cancelled, detect.Cancel);
            Assert.Contains(_burn.LogLines, l => l.Value.Contains("alert failed"));
        }

        [Theory]
        [InlineData("not json", null)]
        [InlineData("[{\"Type\":\"TestAlert\"}]", null)]
        [InlineData("[{\"Type\":\"OtherAlert\",\"Before\":\"Detect\"}]", "could not found compatible message generator with type OtherAlert for package [Core_x64]")]
        public void AlertsWithoutAUsableConfigurationShowNothing(string alerts, string logged)
        {
            _burn.StringVariables["Core_x64_Alerts"] = alerts;
            _wizard.Initialize();

            var detect = Args<BeforeDetectionEventArgs>();
            _wizard.BeforeActionEventHandler(this, detect);

            // Text that is not JSON, an alert with no Before, and a type that no generator is
            // exported for all show nothing and cancel nothing; only the last row checks for a log
            // line.
            Assert.Empty(TestAlert.Shown);
            Assert.False(detect.Cancel);
            if (logged != null)
            {
                Assert.Contains(_burn.LogLines, l => l.Value.EndsWith(logged));
            }
        }

        [Fact]
        public void TheBuildVersionCheckLooksUpTheVersionsInstalledUnderThePackagesUpgradeCode()
        {
            // Installed versions come from msi.dll, which Mono lacks: Core_x64's look-up fails into the
            // wizard's error path (a warning goes on); Tools has no upgrade code, so nothing is installed.
            _burn.StringVariables["Core_x64_Alerts"] = "[{\"Type\":\"CheckingBuildVersionEquality\",\"Before\":\"Detect\",\"Severity\":\"Warning\"}]";
            _burn.StringVariables["Tools_Alerts"] = "[{\"Type\":\"CheckingBuildVersionEquality\",\"Before\":\"Detect\"}]";
            _wizard.Initialize();

            var detect = Args<BeforeDetectionEventArgs>();
            _wizard.BeforeActionEventHandler(this, detect);

            Assert.False(detect.Cancel);
            Assert.Empty(_ui.Dialogs);
            Assert.Contains(_burn.LogLines, l => l.Value.Contains("Looking for product with upgrade code - {AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}!"));
            Assert.Contains(_burn.LogLines, l => l.Value.Contains("msi.dll"));
        }

        [Theory]
        [InlineData("2.0.0.0", true)]
        [InlineData("1.0.0.0", false)]
        public void APlannedUpgradeOverANewerInstalledVersionIsStoppedWithAnError(string installedVersion, bool stopped)
        {
            _burn.StringVariables["Core_x64_Alerts"] = "[{\"Type\":\"PreventUpdateOnWrongVersion\",\"Before\":\"Apply\"}]";
            _wizard.Initialize();

            // The installed package as detection records it, planned for upgrade as it was present.
            var installed = new Package { Id = "Core_x64", DisplayName = "Core", Version = installedVersion };
            var upgrade = new InstallCommands(new List<string> { "Core_x64" }, new KeyValuePair<string, bool>("Core_x64", true));
            // PlannedPackageInfo is built through its non-public constructor from the package and
            // its commands, then handed to the plan-completed args in a list.
            var apply = Args<PlanCompletedBeforeApplyingEventArgs>(new List<PlannedPackageInfo> { Args<PlannedPackageInfo>(installed, upgrade) });
            _wizard.BeforeActionEventHandler(this, apply);

            Assert.Equal(stopped, apply.Cancel);
            var error = (MessageBoxImage.Error, "Core 2.0.0.0 is installed on this computer. This setup contains the older version 1.2.3.4 and cannot update it.", "Cancel setup of");
            // TestUI records the icon, the message and the joined button texts; the error box
            // carries one button, whose text is "Cancel setup of".
            Assert.Equal(stopped ? new[] { error } : new (MessageBoxImage, string, string)[0], _ui.Dialogs);
        }

        [Theory]
        [InlineData(MessageBoxButton.OK, "Yes")]
        [InlineData(MessageBoxButton.OKCancel, "Yes Cancel")]
        [InlineData(MessageBoxButton.YesNo, "Yes No")]
        [InlineData(MessageBoxButton.YesNoCancel, "Yes No Cancel")]
        public void TheCustomDialogButtonSetHoldsTheButtonsOfItsPattern(MessageBoxButton pattern, string names)
        {
            // Each word becomes an enum name, so Yes becomes DialogYesButton.
            var expected = names.Split(' ').Select(n => (MessageBoxButtonType)Enum.Parse(typeof(MessageBoxButtonType), "Dialog" + n + "Button")).ToList();
            var type = typeof(AlertWizard).Assembly.GetType("InstallerUI.ModalWindows.Messaging.MessagingBoxButtons");
            // MessagingBoxButtons is internal, so it is created by reflection through its public
            // constructor that takes the pattern.
            var buttons = (IMessageBoxButtons)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public, null, new object[] { pattern }, null);

            // The OK pattern yields the Yes button alone, and OKCancel yields Yes and Cancel;
            // order is ignored on both sides.
            Assert.Equal(expected.OrderBy(t => t), buttons.Buttons.Select(b => b.Pattern).OrderBy(t => t));
            Assert.All(expected, t => Assert.Equal(t, buttons[t].Pattern));
            var missing = Enum.GetValues(typeof(MessageBoxButtonType)).Cast<MessageBoxButtonType>().Except(expected);
            // Every button type outside the pattern makes the indexer throw
            // IndexOutOfRangeException.
            Assert.All(missing, t => Assert.Throws<IndexOutOfRangeException>(() => buttons[t]));
        }
    }

    /// <summary>
    /// Exported with the Type metadata TestAlert, which the wizard matches against an alert's Type.
    /// NonShared gives each import its own instance, while Shown, Answer and Failure stay common to
    /// all of them.
    /// </summary>
    [Export(typeof(IBeforeActionMessageGenerator))]
    [ExportMetadata("Type", "TestAlert")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public sealed class TestAlert : IBeforeActionMessageGenerator, ICloneable
    {
        public static readonly List<string> Shown = new List<string>();
        public static MessageBoxResult Answer;
        public static Exception Failure;
        private string _packageId;
        private IMessageMetaData _metaData;
        private string _action;

        /// <summary>
        /// True once SetMessageConfiguration has supplied metadata.
        /// </summary>
        public bool IsSet => _metaData != null;

        public bool GenerateMessage(EventArgs args)
        {
            // SetMessageConfiguration must have run first, because _metaData is read here without
            // a check. Args that are not action args leave the action null.
            _action = (args as IActionEventArgs)?.Action;
            return _action == _metaData.Before;
        }

        public MessageBoxResult ShowMessage(IUIInteractionService service)
        {
            if (Failure != null)
            {
                throw Failure;
            }
            // Records the package and the action, for example "Core_x64 before Detect", which the
            // tests compare.
            Shown.Add($"{_packageId} before {_action}");
            return Answer;
        }

        public void SetMessageConfiguration(string packageId, IMessageMetaData metaData)
        {
            _packageId = packageId;
            _metaData = metaData;
        }

        public IMessageMetaData GetMessageConfiguration() => _metaData;

        /// <summary>
        /// A shallow copy, so the clone shares the same metadata object.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    /// <summary>
    /// Runs every UI body at once on the calling thread and returns null from every dialog.
    /// </summary>
    internal sealed class TestUI : IUIInteractionService
    {
        public void CloseUIAndExit(int exitCode) { }
        public void Quit(int exitCode) { }
        public void RunOnUIThread(Action body, string callerMember = null) => body();
        public void RunOnUIThreadSynchronously(Action body, string callerMember = null) => body();
        public T RunOnUIThreadSynchronously<T>(Func<T> body, string callerMember = null) => body();
        public IntPtr GetMainWindowHandle() => IntPtr.Zero;
        public bool SwitchContentTo(object content, object viewModel, ContentImportData data = null) => false;
        public void SwitchContentBack() { }
        public event MainWindowContentRenderedEventHandler MainWindowContentRendered { add { } remove { } }
        public event EventHandler<ContentLoadingEventArgs> ContentExtensionLoading { add { } remove { } }
        public readonly List<(MessageBoxImage, string, string)> Dialogs = new List<(MessageBoxImage, string, string)>();
        public bool? ShowDialog(string message, string caption, MessageBoxImage icon, IMessageBoxButtons buttons, Exception exception)
        {
            // Only this overload records a dialog; the one taking a MessageBoxButton leaves
            // Dialogs unchanged.
            Dialogs.Add((icon, message, string.Join(", ", buttons.Buttons.Select(b => b.Text))));
            return null;
        }
        public bool? ShowDialog(string message, string caption, MessageBoxImage icon, MessageBoxButton buttons = MessageBoxButton.OK, Exception exception = null) => null;
        public bool IsRunningSilent() => false;
        public bool IsHelp() => false;
    }
}
