/*
 * Tests run InstallerApplication.Start with an engine from TestEngine.Create and a TypeCatalog of
 * the listed parts, then query Mef to check what that start composed and read. xUnit builds a new
 * class instance for each test, so every test gets its own engine and application. Start must run
 * before a test asks Mef for services, because the checks expect the exports that the start
 * composed. The tests cover composition, a rejected command line, event handler lifetime,
 * chosen-path calculation and licence language choice.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using BurnEngine;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.ConfigActions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.InstallerTools;
using InstallerUI.InstallerTools.EngineVariablesExtensions;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.SetupEventHandlers;
using InstallerUI.SetupEventHandlers.Interfaces;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace InstallerUI.Tests
{
    /// <summary>
    /// 002's start (InstallerApplication.Start) over the stand-in engine: the container behind Mef,
    /// the texts and the command line, with the parts the window imports (all but the window and
    /// its interaction service, which need WPF).
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// The first test expects exactly one export for each import, so leaving out or doubling a
        /// part here makes its Single() throw.
        /// </summary>
        private static readonly Type[] Parts =
        {
            typeof(CommandLine), typeof(SetupEventHandler), typeof(BootstrapperApplicationData), typeof(EndUserAgreementLicense),
            typeof(LocalizedResourcesStorage), typeof(ComponentsGraph), typeof(UsefulData), typeof(WindowsRestrictions),
            typeof(PackagesDependencies), typeof(FreeSpaceValidator), typeof(InstallFolderManager)
        };

        /// <summary>
        /// Filled by TestEngine.Create alongside _engine; tests write its string variables before
        /// starting and read its log lines afterwards.
        /// </summary>
        private readonly StandInEngine _burn;
        private readonly EngineWrapper _engine;
        private readonly InstallerApplication _application = new InstallerApplication();

        public StartTests()
        {
            _engine = TestEngine.Create(out _burn);
        }

        /// <summary>
        /// Burn's host hands the application its command (internal setter); no command line text,
        /// as WiX splits it with a Windows call.
        /// </summary>
        private bool Start(out int exitCode, LaunchAction action = LaunchAction.Install, Display display = Display.Full)
        {
            // Command is a struct, so it is boxed first. The reflected field writes then change
            // this one boxed copy, which is what gets passed to the setter. Calling SetValue on an
            // unboxed struct would change only a temporary box.
            object command = new Command();
            typeof(Command).GetField("action", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, action);
            typeof(Command).GetField("display", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, display);
            // GetSetMethod(true) returns the non-public setter, which sets Command on the
            // application before Start reads the action and display.
            typeof(BootstrapperApplication).GetProperty(nameof(BootstrapperApplication.Command)).GetSetMethod(true).Invoke(_application, new[] { command });
            // Returns Start's result and passes its exit code out.
            return _application.Start(_engine, new TypeCatalog(Parts), out exitCode);
        }

        [Fact]
        public void TheStartComposesEachPartTheWindowImportsAndReadsTheCommandLine()
        {
            // An embedded uninstall is expected to start successfully with exit code 0.
            Assert.True(Start(out var exitCode, LaunchAction.Uninstall, Display.Embedded));
            Assert.Equal(0, exitCode);

            Assert.Same(_application, Mef.GetService<BootstrapperApplication>());
            Assert.Same(_engine, Mef.GetService<IEngineWrapper>());
            // Interfaces are looked up by their contract type, but InstallFolderManager is looked
            // up by its own class type.
            foreach (var import in new[] { typeof(ICommandLine), typeof(ISetupEventHandler), typeof(IBootstrapperApplicationData),
                typeof(IEndUserAgreementLicense), typeof(ILocalizedResourcesStorage), typeof(IMsiGraph), typeof(IUsefulData),
                typeof(IWindowsRestrictions), typeof(IDependencies), typeof(InstallFolderManager) })
            {
                // Passing a null definition and origin asks for every export of the contract type;
                // Single() then requires that exactly one exists.
                Assert.NotNull(Mef.Container.GetExports(import, null, null).Single().Value);
            }
            // Read with the engine's display and action: an embedded uninstall without -productPath is
            // silent, and it runs from the installed copy, whose distributive a repair cannot restore.
            Assert.True(Mef.GetService<ICommandLine>().ContainsKey("-burnsilentuninstall"));
            Assert.Equal(InstallerStates.Installed, Mef.GetService<ICommandLine>().InstallerState);
        }

        [Fact]
        public void AWrongCommandLineEndsTheStartWithItsExitCode()
        {
            // The JSON here adds a "-pc" flag with the value "client" to the command line, which
            // Start must reject.
            _burn.StringVariables["Cmdline_add"] = "{\"flags\":{\"-pc\":\"client\"}}";

            Assert.False(Start(out var exitCode, LaunchAction.Install, Display.None));
            // The start fails and reports this exact exit code.
            Assert.Equal(0x20000003, exitCode);
        }

        [Fact]
        public void HandlersStayOnTheApplicationsEventsUntilDisposalAndTheirExceptionsAreLogged()
        {
            Start(out _);
            var handler = Mef.GetService<ISetupEventHandler>();
            var calls = 0;
            // Passes add and remove delegates so the handler can detach itself from DetectBegin
            // when it is disposed.
            handler.SubscribeExceptionHandler<DetectBeginEventArgs>(e =>
                {
                    calls++;
                    throw new InvalidOperationException("handler failed");
                },
                h => _application.DetectBegin += h, h => _application.DetectBegin -= h);

            // Burn raises the event through the application's engine interface.
            ((IBootstrapperApplication)_application).OnDetectBegin(false, 1);
            // After disposal, the second raise must not reach the delegate, so calls stays at 1.
            // The thrown exception does not escape OnDetectBegin; it shows up only as an Error log
            // line.
            handler.Dispose();
            ((IBootstrapperApplication)_application).OnDetectBegin(false, 1);

            Assert.Equal(1, calls);
            Assert.Contains(_burn.LogLines, l => l.Key == LogLevel.Error && l.Value.Contains("handler failed"));
        }

        [Theory]
        [InlineData(RelatedOperation.Install, null, InitialPath.Install, InstallationState.Install, ChosenPath.Install)]
        [InlineData(RelatedOperation.None, ChosenPath.Edit, InitialPath.Modify, InstallationState.Modify, ChosenPath.Edit)]
        [InlineData(RelatedOperation.MajorUpgrade, ChosenPath.Install, InitialPath.Upgrade, InstallationState.Detected, ChosenPath.Upgrade)]
        [InlineData(RelatedOperation.None, ChosenPath.Install, InitialPath.Upgrade, InstallationState.Detected, ChosenPath.Upgrade)]
        [InlineData(RelatedOperation.Remove, ChosenPath.Remove, InitialPath.Modify, InstallationState.Detected, ChosenPath.Remove)]
        public void ThePathGivenToOptionPagesFollowsTheDetectedOperation(RelatedOperation operation, ChosenPath? chosen, InitialPath initial,
            InstallationState state, ChosenPath expected)
        {
            // For example, the fourth row passes None with Install chosen, Upgrade initial and
            // Detected state, and it expects Upgrade. The second row keeps Edit.
            Assert.Equal(expected, operation.CalculateChosenPath(chosen, initial, state));
        }

        [Theory]
        [InlineData("rus", "Licence in Russian.")]
        [InlineData("deu", "Licence in English.")]
        [InlineData(null, "Licence in English.")]
        public void TheLicenceIsShownInTheLanguageOrElseInTheDefaultOne(string language, string text)
        {
            Start(out _);
            var licence = Mef.GetService<IEndUserAgreementLicense>();

            // Only eng and rus texts exist, in that order, so Last() in the next test is rus.
            Assert.Equal(new[] { "eng", "rus" }, licence.ExistLicenseTextLanguages.Select(l => l.LanguageCode));
            // deu has no text and null names no language, so both fall back to the English
            // licence.
            Assert.Contains(text, licence.GetText(language, null));
        }

        [Fact]
        public void ChoosingALicenceLanguageShowsItsText()
        {
            Start(out _);
            var licence = Mef.GetService<IEndUserAgreementLicense>();
            string shown = null;
            licence.DisplayLicenseTextChanged += (sender, text) => shown = text;

            // A language without a licence text is refused and raises no
            // DisplayLicenseTextChanged.
            Assert.False(licence.TrySetDisplayLanguage(new InstallerTools.Definitions.CultureItem("deu", "Deutsch", null)));
            Assert.Null(shown);
            // Choosing rus raises the event with the Russian text and makes rus the language
            // GetText uses when it is given null.
            Assert.True(licence.TrySetDisplayLanguage(licence.ExistLicenseTextLanguages.Last()));
            Assert.Contains("Licence in Russian.", shown);
            Assert.Contains("Licence in Russian.", licence.GetText(null, null));
        }
    }
}
