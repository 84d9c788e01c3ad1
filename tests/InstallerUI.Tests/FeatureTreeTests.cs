/*
 * Builds a small feature tree from bundle data and drives it through the steps the main window
 * takes: Build parses four packages, fills the graph and IUsefulData, then renames, hides and
 * groups nodes as JSON in engine variables directs. Tests put those variables into _burn before
 * Build, since each step reads them while it runs. The graph, dependency, free-space and
 * Windows-restriction parts come from a fresh MEF container per test, so what they keep, such as
 * CheckValid results, belongs to that test alone. Nodes are reached by package and feature id
 * through the graph indexer, which still finds them after grouping has moved them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using BurnEngine;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.MefImpl;
using InstallerUI.ConfigActions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess.RestrictionsRules;
using InstallerUI.SetupEventHandlers;
using InstallerUI.SetupEventHandlers.Interfaces;
using InstallerUI.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace InstallerUI.Tests
{
    /// <summary>
    /// The feature tree built, configured and checked as the main window does it
    /// (InitializeComponentGraphModel), with the parts composed from MEF over the stand-in engine.
    /// </summary>
    public class FeatureTreeTests
    {
        /// <summary>
        /// The group variable name carries the host's bitness, _x64 or _x32; the second group's
        /// name swaps _1 for _2, as GroupsLeaveOutWhatIsNotThere does.
        /// </summary>
        private static readonly string Group = "PackagesGroup_1" + (Environment.Is64BitOperatingSystem ? "_x64" : "_x32");
        private readonly IEngineWrapper _engine;
        private readonly StandInEngine _burn;

        public FeatureTreeTests()
        {
            // Only these parts are composed from types; the engine and the texts are added as
            // values below, so the parts share the test's wrapper.
            var container = new CompositionContainer(new TypeCatalog(typeof(ComponentsGraph), typeof(UsefulData),
                typeof(PackagesDependencies), typeof(FreeSpaceValidator), typeof(WindowsRestrictions), typeof(WindowsRestrictionsValidator)));
            _engine = TestEngine.Create(out _burn);
            container.ComposeExportedValue<IEngineWrapper>(_engine);
            // KeyTexts serves as the localized storage both for the container and for Defines.
            container.ComposeExportedValue<ILocalizedResourcesStorage>(new KeyTexts());
            Mef.Container = container;
            new Defines(new KeyTexts());
            // Language-keyed variables such as ENU_Core_DefaultSet are only picked up for this
            // language, unless a test changes Lang.
            _burn.StringVariables["Lang"] = "ENU";
        }

        /// <summary>
        /// Four MSI packages: Core (Main with child Docs), Client (Client with child Cli), Addon
        /// and Secret with one feature each; every feature has size 10, and corePayload sets the
        /// only payload, which is Core's. Each call parses anew, so a test may change the returned
        /// packages freely.
        /// </summary>
        private static List<Package> Packages(long corePayload = 100)
        {
            string Pkg(string id) => $"<WixPackageProperties Package=\"{id}\" DisplayName=\"{id} package\" PackageType=\"Msi\" Permanent=\"no\" Vital=\"yes\" DisplayInternalUI=\"no\" />";
            // Level matters for the default mark: Main at level 1 comes out DefaultChecked and
            // Docs at level 3 does not, as the first test asserts.
            string Feature(string pkg, string id, string parent, int level) =>
                $"<WixPackageFeatureInfo Package=\"{pkg}\" Feature=\"{id}\" Parent=\"{parent}\" Level=\"{level}\" Display=\"1\" Title=\"{id}\" Description=\"{id} files\" Size=\"10\" />";
            var xml = "<BootstrapperApplicationData xmlns=\"http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData\"><WixBundleProperties Id=\"b\" />"
                + Pkg("Core") + Pkg("Client") + Pkg("Addon") + Pkg("Secret")
                + Feature("Core", "Main", "", 1) + Feature("Core", "Docs", "Main", 3)
                + Feature("Client", "Client", "", 1) + Feature("Client", "Cli", "Client", 1)
                + Feature("Addon", "Addon", "", 1) + Feature("Secret", "Secret", "", 1)
                + $"<WixPayloadProperties Payload=\"p\" Package=\"Core\" Size=\"{corePayload}\" /><LicenseInformation /></BootstrapperApplicationData>";
            return new BootstrapperApplicationData(new MemoryStream(Encoding.UTF8.GetBytes(xml))).Data.Packages.ToList();
        }

        /// <summary>
        /// The steps of MainWindow.InitializeComponentGraphModel, in its order.
        /// </summary>
        private IMsiGraph Build(long corePayload = 100)
        {
            var packages = Packages(corePayload);
            var graph = Mef.GetService<IMsiGraph>();
            // The graph is built before IUsefulData is filled, since FillPackagesDictionary takes
            // the graph's nodes.
            graph.InitializeFromXml(new List<Package>(), packages);
            var usefulData = Mef.GetService<IUsefulData>();
            usefulData.SetData(packages, new List<Package>());
            usefulData.FillPackagesDictionary(graph.Nodes);
            // Rename, hide, then group, each reading its JSON variable from the engine while it
            // runs; grouping runs last over the nodes the first two steps left.
            new RenamePackages(_engine).RenameNodes(graph.Nodes);
            new HiddenPackages(_engine).HideNodes(graph.Nodes);
            new PackagesGroups(_engine).RecreateNodesInGroups(graph.Nodes);
            return graph;
        }

        [Fact]
        public void BuildsTheTreeWithHiddenRenamedAndGroupedPackages()
        {
            // Packages and Features are parallel lists: Secret with an empty list is hidden whole,
            // while Client's list hides only Cli and leaves the Client feature visible.
            _burn.StringVariables["Hidden_Packages"] = "{\"Packages\":[\"Secret\",\"Client\"],\"Features\":[[],[\"Cli\"]]}";
            // Matched by package id; Title and Description replace the node's text and
            // description.
            _burn.StringVariables["Rename_Packages"] = "[{\"Id\":\"Core\",\"Title\":\"Core product\",\"Description\":\"The core\"}]";
            // A group whose Id is its own variable name becomes a new top-level node titled
            // Extras, placed after the remaining packages, with Client then Addon beneath it in
            // the listed order.
            _burn.StringVariables[Group] = "{\"Id\":\"" + Group + "\",\"Title\":\"Extras\",\"Include\":[\"Client\",\"Addon\"]}";

            var graph = Build();

            Assert.Equal(new[] { "Core product", "Secret", "Extras" }, graph.Nodes.Select(n => n.Text));
            Assert.Equal(("The core", true, false), (graph.Nodes[0].Description, graph.Nodes[0].IsVisible, graph.Nodes[1].IsVisible));
            Assert.Equal(new[] { "Client", "Addon" }, graph.Nodes[2].Children.Select(n => n.FeatureData.PackageId));
            Assert.False(graph["Client", "Cli"].IsVisible);
            Assert.True(graph["Client", "Client"].IsVisible);
            // Docs stays under Main, following its Parent attribute.
            Assert.Equal(new[] { "Docs" }, graph["Core", "Main"].Children.Select(n => n.FeatureData.FeatureId));
            Assert.Equal((true, false), (graph["Core", "Main"].DefaultChecked, graph["Core", "Docs"].DefaultChecked));
        }

        [Fact]
        public void AppliesTheDefaultSetOfTheLanguage()
        {
            // Keyed by language and package: "set" checks the listed features and "exclude"
            // unchecks them; the RUS entry is ignored under ENU, so Addon stays checked.
            _burn.StringVariables["ENU_Core_DefaultSet"] = "{\"Type\":\"set\",\"F\":[\"Main\",\"Docs\"]}";
            _burn.StringVariables["ENU_Client_DefaultSet"] = "{\"Type\":\"exclude\",\"F\":[\"Cli\"]}";
            _burn.StringVariables["RUS_Addon_DefaultSet"] = "{\"Type\":\"exclude\",\"F\":[\"Addon\"]}";
            var graph = Build();

            new LocDefaultSet(_engine, graph.Nodes).SetComponents(graph.Nodes, new string[0], ChosenPath.Install);

            // Client is null, partly checked, because the exclude rule unchecked its child Cli.
            Assert.Equal(new bool?[] { true, true, null, false, true, true },
                new[] { graph["Core", "Main"], graph["Core", "Docs"], graph["Client", "Client"], graph["Client", "Cli"], graph["Addon", "Addon"], graph["Secret", "Secret"] }
                    .Select(n => n.IsChecked));
        }

        [Fact]
        public void TheRuleOfAPackageHoldsForThePackageMovedUnderIt()
        {
            // An existing package id as the group Id puts Addon under Core's node instead of
            // making a new group, and Core's exclude rule then reaches Addon's feature while Docs
            // stays checked.
            _burn.StringVariables[Group] = "{\"Id\":\"Core\",\"Include\":[\"Addon\"]}";
            _burn.StringVariables["ENU_Core_DefaultSet"] = "{\"Type\":\"exclude\",\"F\":[\"Addon\"]}";
            var graph = Build();

            new LocDefaultSet(_engine, graph.Nodes).SetComponents(graph.Nodes, new string[0], ChosenPath.Install);

            Assert.Equal((true, false), (graph["Core", "Docs"].IsChecked, graph["Addon", "Addon"].IsChecked));
        }

        // G1 and G2 stand for the first two group variables; parent is the title of the node Addon ends under.
        [Theory]
        [InlineData("{'Id':'G1','Title':'Empty'}", "{'Id':'G2','Title':'Extras','Include':['Addon']}", "Extras")]
        [InlineData("{'Id':'G1','Title':'Extras','Include':['Nowhere','Addon']}", null, "Extras")]
        [InlineData("{'Id':'Core','Include':['Nowhere','Addon']}", null, "Main")]
        public void GroupsLeaveOutWhatIsNotThere(string first, string second, string parent)
        {
            // The placeholders become the real variable names before Build reads them.
            _burn.StringVariables[Group] = first.Replace("G1", Group);
            if (second != null)
            {
                _burn.StringVariables[Group.Replace("_1", "_2")] = second.Replace("G2", Group.Replace("_1", "_2"));
            }

            var graph = Build();

            // Row one: the group without Include is dropped and Addon lands in the second; row
            // two: the unknown Nowhere is skipped; row three: under Core, Addon's parent is Core's
            // root node, titled Main.
            Assert.Equal(parent, graph["Addon", "Addon"].Parent.Single().Text);
            // A package moved under another node no longer appears at the top level.
            Assert.DoesNotContain(graph.Nodes, n => n.FeatureData.PackageId == "Addon");
        }

        [Fact]
        public void ChoosingAFeatureChecksTheFeatureItNeeds()
        {
            // Dp and Df are parallel: choosing Docs needs package Client and, from it, feature
            // Cli.
            _burn.StringVariables["Core_Dependencies"] = "[{\"F\":\"Docs\",\"Dp\":[\"Client\"],\"Df\":[[\"Cli\"]],\"Type\":\"single\"}]";
            var graph = Build();
            var cli = graph["Client", "Cli"];
            cli.IsChecked = false;
            var docs = graph["Core", "Docs"];

            docs.IsChecked = true;
            // Check runs after the mark is set and is given the changed node.
            Mef.GetService<IDependencies>().Check(graph.Nodes, docs);

            Assert.True(cli.IsChecked);
            // The needed feature records which feature caused it, as a package and feature pair.
            Assert.Equal(new[] { new KeyValuePair<string, string>("Core", "Docs") }, cli.FeatureData.StateModel.RequiredList);
            Assert.True(Mef.GetService<IDependencies>().CheckValid());
        }

        [Theory]
        [InlineData(100L, true)]
        [InlineData(4000000000000000000L, false)]
        public void FreeSpaceIsCheckedAgainstTheChosenFeatures(long corePayload, bool enough)
        {
            var graph = Build(corePayload);
            IFreeSpaceValidationData freeSpace = null;

            // The callback gets the results of the standard validations; the ?? keeps the last
            // free-space result and passes over results of other types.
            graph.ValidateStandard(new GraphExtensions.StandardValidationData
                {
                    InstallPath = Path.GetTempPath(),
                    Scenario = ChosenPath.Install,
                    RelatedOperations = new Dictionary<string, RelatedOperation>(),
                    InstalledComponents = new Dictionary<string, Dictionary<string, FeatureState>>()
                },
                result => freeSpace = result.ValidationType as IFreeSpaceValidationData ?? freeSpace);

            Assert.Equal(enough, freeSpace.IsEnoughFreeSpace);
            // For the first row, 100 * 3 / 2 = 150, so the total setup size must be at least 150.
            Assert.True(freeSpace.TotalSetupSize >= corePayload * 3 / 2);
        }

        [Theory]
        [InlineData("ENU", false, false, false)]
        [InlineData("RUS", true, false, true)]
        [InlineData("RUS", false, false, false)]
        [InlineData("ENU", false, true, true)]
        public void AWindowsRestrictionUnchecksTheFeature(string lang, bool installed, bool downgrade, bool stays)
        {
            _burn.StringVariables["Lang"] = lang;
            // One restriction, Version "0", excludes Core's Docs.
            _burn.StringVariables["Windows_Restrictions"] = "[{\"Version\":\"0\",\"Restrictions\":[{\"Type\":\"exclude\",\"P\":\"Core\",\"F\":[\"Docs\"]}]}]";
            var graph = Build();
            graph["Core", "Docs"].IsChecked = true;
            var installedFeatures = new Dictionary<string, Dictionary<string, FeatureState>>
            {
                ["Core"] = new Dictionary<string, FeatureState> { ["Docs"] = installed ? FeatureState.Local : FeatureState.Absent }
            };
            var related = new Dictionary<string, RelatedOperation> { ["Core"] = downgrade ? RelatedOperation.Downgrade : RelatedOperation.None };

            var restrictions = Mef.GetService<IWindowsRestrictions>();
            graph.ValidateStandard(new GraphExtensions.StandardValidationData
                { InstallPath = Path.GetTempPath(), Scenario = ChosenPath.Install, RelatedOperations = related, InstalledComponents = installedFeatures });

            // Across the rows, Docs keeps its mark when it is already Local or when Core is being
            // downgraded, and is unchecked otherwise.
            Assert.Equal(stays, graph["Core", "Docs"].IsChecked);
            // Main ends checked or partly checked, never unchecked.
            Assert.True(graph["Core", "Main"].IsChecked != false);
            Assert.True(restrictions.CheckValid());
        }

        [Fact]
        public void InvalidJsonInAVariableIsLoggedAndLeavesTheTreeAsItIs()
        {
            // Truncated JSON: the error is logged with the start of the text and no package is
            // hidden.
            _burn.StringVariables["Hidden_Packages"] = "{\"Packages\":[\"Secret\"";
            // A restriction without Type or F makes the restrictions report invalid.
            _burn.StringVariables["Windows_Restrictions"] = "[{\"Version\":\"0\",\"Restrictions\":[{\"P\":\"Core\"}]}]";

            var graph = Build();

            Assert.All(graph.Nodes, n => Assert.True(n.IsVisible));
            Assert.Contains(_burn.LogLines, l => l.Value.StartsWith("Error occured while deserialize - {\"Packages\""));
            Assert.False(Mef.GetService<IWindowsRestrictions>().CheckValid());
        }

        [Fact]
        public void ADependencyOnAnUnknownPackageIsInvalidAndChangesNothing()
        {
            // An unknown package in Dp makes the dependencies invalid and leaves Cli unchecked.
            _burn.StringVariables["Core_Dependencies"] = "[{\"F\":\"Docs\",\"Dp\":[\"Nowhere\"],\"Df\":[[\"Cli\"]],\"Type\":\"single\"}]";
            var graph = Build();
            graph["Client", "Cli"].IsChecked = false;
            var docs = graph["Core", "Docs"];
            docs.IsChecked = true;

            var dependencies = Mef.GetService<IDependencies>();
            dependencies.Check(graph.Nodes, docs);

            Assert.False(dependencies.CheckValid());
            Assert.False(graph["Client", "Cli"].IsChecked);
        }

        /// <summary>
        /// A root feature that may not be absent (attribute 16), under the node over its package's
        /// two roots, is checked and locked when the graph is prepared.
        /// </summary>
        [Fact]
        public void ARootFeatureThatMayNotBeAbsentIsCheckedAndLocked()
        {
            var packages = Packages();
            var cli = packages.Single(p => p.Id == "Client").PackageFeatures.Single(f => f.Feature == "Cli");
            (cli.Parent, cli.Attributes) = ("", "16");
            var graph = Mef.GetService<IMsiGraph>();
            graph.InitializeFromXml(new List<Package>(), packages);
            graph["Client", "Cli"].IsChecked = false;

            // A fresh install: no installed features and no related packages are given.
            graph.CheckComponentsStateAndPrepareGraph(InitialPath.Install, null, null);

            Assert.Equal((true, false, true), (graph["Client", "Cli"].IsChecked, graph["Client", "Cli"].IsEnabled, graph["Client", "Client"].IsEnabled));
        }

        [Fact]
        public void MarksPassDownToEnabledChildrenAndUpAsPartlyChecked()
        {
            var graph = Build();
            var main = graph["Core", "Main"];
            var docs = graph["Core", "Docs"];

            // Unchecking first gives a known start; checking Main then passes the mark down to
            // Docs.
            main.IsChecked = false;
            main.IsChecked = true;
            Assert.Equal((true, true), (main.IsChecked, docs.IsChecked));
            docs.IsChecked = false;
            // One unchecked child turns the parent null, partly checked.
            Assert.Null(main.IsChecked);
            // A disabled child keeps its own mark when the parent changes, so Main goes false
            // while Docs stays true.
            docs.IsEnabled = false;
            docs.IsChecked = true;
            main.IsChecked = false;
            Assert.Equal((false, true), (main.IsChecked, docs.IsChecked));
        }

        [Fact]
        public void PreparedGraphGivesTheUsedComponentsAndTracksChangesFromThere()
        {
            _burn.StringVariables[Group] = "{\"Id\":\"" + Group + "\",\"Title\":\"Extras\",\"Include\":[\"Addon\"]}";
            var graph = Build();
            var installed = new Dictionary<string, Dictionary<string, FeatureState>>
            {
                ["Core"] = new Dictionary<string, FeatureState> { ["Main"] = FeatureState.Local, ["Docs"] = FeatureState.Absent },
                ["Client"] = new Dictionary<string, FeatureState> { ["Client"] = FeatureState.Absent, ["Cli"] = FeatureState.Absent }
            };

            // Modify with Core's Main installed and Client absent; Addon, passed as an upgrade
            // package, ends disabled.
            graph.CheckComponentsStateAndPrepareGraph(InitialPath.Modify, installed, new List<Package> { new Package { Id = "Addon", Upgrade = true } });
            Assert.False(graph["Addon", "Addon"].IsEnabled);
            // Right after preparing, the marks equal the initial state and nothing new is to be
            // installed.
            Assert.False(graph.IsNotEqualInitialState(graph.Nodes));
            Assert.False(graph.HasNewProductsToInstall(graph.Nodes));
            // Checking Cli also brings Client's own feature into use and makes Client a new
            // product to install.
            graph["Client", "Cli"].IsChecked = true;
            var used = new Dictionary<string, Dictionary<string, bool>>();
            var something = new Dictionary<string, bool>();
            var packages = new Dictionary<string, bool>();
            graph.CheckUsedComponents(used, something, packages);

            Assert.True(graph.IsNotEqualInitialState(graph.Nodes));
            Assert.True(graph.HasNewProductsToInstall(graph.Nodes));
            Assert.Equal((true, false, true, true), (used["Core"]["Main"], used["Core"]["Docs"], used["Client"]["Client"], used["Client"]["Cli"]));
            // The package flags fill the second dictionary and, identically, the third; Addon is
            // false.
            Assert.Equal((true, true, false), (something["Core"], something["Client"], something["Addon"]));
            Assert.Equal(something, packages);
        }

        /// <summary>
        /// Silent install: -p/-f as MainWindow.Initialize reads them, the tree's marks saved at
        /// DetectComplete, then the window's PlanBegin (PlanBeginActions): only the packages named install, with the feature and package that a
        /// chosen feature needs (single dependency); a needed feature that no package has is passed over.
        /// </summary>
        [Theory]
        [InlineData("[\"Cli\"]")]
        [InlineData("[\"Cli\",\"Nowhere\"]")]
        public void TheSilentSelectionFollowsPAndFAndTheDependencies(string neededFeatures)
        {
            // neededFeatures names only Cli, or adds Nowhere, a feature no package has.
            _burn.StringVariables["Core_Dependencies"] = "[{\"F\":\"Docs\",\"Dp\":[\"Client\"],\"Df\":[" + neededFeatures + "],\"Type\":\"single\"}]";
            var graph = Build();
            var cmdline = new CommandLine().Initialize(_engine, new[] { "-p=Core", "-f=Docs" }, Display.None, LaunchAction.Install, null);
            var features = new Dictionary<string, Dictionary<string, FeatureState>>();
            // Every feature starts Absent, so nothing counts as installed before.
            foreach (var pair in new[] { ("Core", "Main"), ("Core", "Docs"), ("Client", "Client"), ("Client", "Cli"), ("Addon", "Addon"), ("Secret", "Secret") })
            {
                (features.TryGetValue(pair.Item1, out var f) ? f : features[pair.Item1] = new Dictionary<string, FeatureState>())[pair.Item2] = FeatureState.Absent;
            }
            var used = new Dictionary<string, Dictionary<string, bool>>();
            var something = new Dictionary<string, bool>();
            var usefulData = Mef.GetService<IUsefulData>();

            // The command line's -p and -f fill used and something first; the graph then adds its
            // own marks.
            cmdline.CheckCmdLineForPackageAndFeatures(used, something);
            graph.CheckUsedComponents(used, something, new Dictionary<string, bool>());
            IPlanBeginActions plan = new PlanBeginActions(_engine, cmdline, ChosenPath.Install, Display.None, LaunchAction.Install);
            // Every package is passed as true in the fourth argument.
            plan.PlanBeginDisplayNone(graph, used, features, features.Keys.ToDictionary(k => k, k => true), something,
                new LocDefaultSet(_engine, graph.Nodes), Mef.GetService<IWindowsRestrictions>());
            var future = plan.PlanBeginAnalyzeFeaturesFuture(used, new Dictionary<string, Dictionary<string, FeatureState>>(),
                new Dictionary<string, RelatedOperation>(), usefulData, Mef.GetService<IDependencies>());
            plan.AfterCheckFeaturesFutureState(something, future, usefulData);

            // Docs is chosen and to be installed; Cli is not chosen yet still installed through
            // the dependency; Addon never enters something.
            Assert.Equal((true, true), (future["Core_Docs"].FeatureChosenToInstall, future["Core_Docs"].FeatureWillBeInstalled == true));
            Assert.Equal((false, true), (future["Client_Cli"].FeatureChosenToInstall, future["Client_Cli"].FeatureWillBeInstalled == true));
            Assert.Equal((true, true, false), (something["Core"], something["Client"], something.ContainsKey("Addon")));
        }

        /// <summary>
        /// Help mode (job 10): the help window's model lists the options and turns the changes made
        /// to the tree into the quiet command line that repeats them.
        /// </summary>
        [Fact]
        public void TheHelpModelTurnsTheChangedTreeIntoAQuietCommandLine()
        {
            var graph = Build();
            var help = new HelpModel(_engine, graph, new SilentComponentsFlags(graph));
            graph["Addon", "Addon"].IsChecked = false;
            graph["Core", "Docs"].IsChecked = true;

            help.GenerateCommandParametersText.Execute(null);

            // Only the changed packages, Core and Addon, follow -pc, and the -f text is compared
            // exactly, separators included.
            Assert.Equal("-q -pc=Core,Addon -f=+Docs;;", help.CommandParametersText);
            Assert.Equal("-q", help.Elements.First().Key);
        }
    }
}
