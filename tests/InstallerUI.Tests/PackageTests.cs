/*
 * Runs the per-package classes over a StandInEngine with an otherwise empty MEF container:
 * PackagesStates turns a chosen path and choice into forward and rollback request names,
 * ExternalPackagesInformation writes msiexec lines for a package already on the machine,
 * ExternalPackageMsiRestore copies cached installers back, Tools reads a compatibility policy and
 * writes registry records, and ExecOnInstall runs configured programs. Most tests share the
 * Installed helper's package Ext and set engine variables first, because the classes read them
 * while running. Tests that touch files, the registry store or ExecOnInstall's static Storage
 * clean up in finally blocks so later tests start empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using BurnEngine;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.MefImpl;
using InstallerUI.ConfigActions;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Cache;
using InstallerUI.InstallProcess.PackageActions;
using InstallerUI.InstallProcess.PackageCommands;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace InstallerUI.Tests
{
    /// <summary>
    /// What happens to each package: the request states the window plans with, the msiexec lines
    /// for already installed packages, the cache restore, the compatibility policy and the
    /// programs run on install, through the real classes over the stand-in engine.
    /// </summary>
    public class PackageTests
    {
        private readonly IEngineWrapper _engine;
        private readonly StandInEngine _burn;

        public PackageTests()
        {
            _engine = TestEngine.Create(out _burn);
            // Nothing is composed from types; only the engine is exported.
            var container = new CompositionContainer();
            container.ComposeExportedValue<IEngineWrapper>(_engine);
            Mef.Container = container;
            _burn.StringVariables["FullProductName"] = "Product";
        }

        // "Old" was installed before; "New" was not. Value: chosen in the window.
        [Theory]
        [InlineData(ChosenPath.Install, "Old", true, "Upgrade", "RemoveInUpgradeRollback")]
        [InlineData(ChosenPath.Install, "New", true, "Install", "RemoveInInstallRollback")]
        [InlineData(ChosenPath.Install, "New", false, "None", "None")]
        [InlineData(ChosenPath.Edit, "Old", true, "Modify", "ModifyRollback")]
        [InlineData(ChosenPath.Edit, "New", true, "Install", "RemoveInInstallRollback")]
        [InlineData(ChosenPath.Remove, "Old", false, "Remove", "InstallInRemoveRollback")]
        [InlineData(ChosenPath.Remove, "Old", true, "None", "None")]
        [InlineData(ChosenPath.Repair, "Old", true, "Repair", "None")]
        [InlineData(ChosenPath.Repair, "New", true, "None", "None")]
        public void PackageRequestsFollowTheChosenPath(ChosenPath path, string package, bool chosen, string forward, string rollback)
        {
            // The factory gets the path and the ids installed before, here only "Old"; the
            // dictionary holds the choice for the one package in the row.
            var states = new PackagesStates(_engine, new PackageCommandsFactory(path, new List<string> { "Old" }),
                new Dictionary<string, bool> { [package] = chosen });

            // From the rows: on Remove an unchosen installed package is removed, Repair only
            // touches installed packages and has no rollback, and a new package left unchosen gets
            // None both ways.
            Assert.Equal(forward, states[package].ForwardCommand);
            Assert.Equal(rollback, states[package].RollbackCommand);
        }

        /// <summary>
        /// Every test's package is Ext with this product code, source folder src and file ext.msi;
        /// only the feature states differ.
        /// </summary>
        private static Package Installed(params (string feature, FeatureState state)[] features) => new Package
        {
            Id = "Ext",
            ProductCode = "{11111111-2222-3333-4444-555555555555}",
            LastUsedSource = "src",
            PackageName = "ext.msi",
            PackageFeatures = features.Select(f => new PackageFeature { Feature = f.feature, State = f.state }).ToArray()
        };

        [Fact]
        public void InstallAndRemoveLinesOfAnInstalledPackageCarryTheirRollback()
        {
            var info = new MsiPropertyInformation { InstallLocation = @"C:\Ext", DeleteUdata = "yes" };
            var package = Installed(("A", FeatureState.Local), ("B", FeatureState.Absent));

            // Install line: Local features go to ADDLOCAL, REMOVE stays empty, and the Absent B
            // appears nowhere.
            var install = new ExternalPackagesInformation(_engine, new List<Package> { package }, ChosenPath.Install, info).Information["Ext"];
            var line = install.GetCommandLine(BootstrapperMode.Install);
            // Lines begin with a space; the msi path joins LastUsedSource and PackageName.
            Assert.StartsWith($" msiexec /i \"{Path.Combine("src", "ext.msi")}\" /qn MSIFASTINSTALL=\"7\" INSTALLLOCATION=\"C:\\Ext\" ADDLOCAL=\"A\" REMOVE=\"\" REINSTALLMODE=\"cmuso\"", line);
            Assert.Contains("_Ext.engine.log\" /norestart CREATESHORTCUT_DESKTOP=\"No\" MSICLIENTUSESEXTERNALUI=\"1\" BootstrapperMode=Install ", line);
            Assert.DoesNotContain("ARPSYSTEMCOMPONENT", line);
            // The install rollback removes what the install added.
            Assert.Contains("ADDLOCAL=\"\" REMOVE=\"A\"", install.GetCommandLineRollback(BootstrapperMode.RemoveInInstallRollback));

            var remove = new ExternalPackagesInformation(_engine, new List<Package> { package }, ChosenPath.Remove, info).Information["Ext"];
            line = remove.GetCommandLine(BootstrapperMode.Remove);
            Assert.StartsWith(" msiexec /x ", line);
            // Only the remove line carries ARPSYSTEMCOMPONENT and DELETEUDATA; its install-style
            // rollback drops DELETEUDATA and uses the _rollback log name.
            Assert.Contains("ARPSYSTEMCOMPONENT=\"1\" MSIFASTINSTALL=\"7\" INSTALLLOCATION=\"C:\\Ext\" DELETEUDATA=\"yes\" REINSTALLMODE", line);
            Assert.DoesNotContain("ADDLOCAL", line);
            Assert.EndsWith("BootstrapperMode=Remove ", line);
            var rollback = remove.GetCommandLineRollback(BootstrapperMode.InstallInRemoveRollback);
            Assert.StartsWith(" msiexec /i ", rollback);
            Assert.Contains("ADDLOCAL=\"A\" REMOVE=\"\"", rollback);
            Assert.DoesNotContain("DELETEUDATA", rollback);
            // CREATESHORTCUT_DESKTOP is "No" in the install line and "no" here, and the asserts
            // compare case.
            Assert.EndsWith("_rollback.engine.log\" /norestart CREATESHORTCUT_DESKTOP=\"no\" MSICLIENTUSESEXTERNALUI=\"1\" BootstrapperMode=InstallInRemoveRollback ", rollback);
        }

        [Fact]
        public void ModifyLineAddsAndRemovesTheChangedFeaturesAndUninstallsWhenNoneStays()
        {
            var package = Installed(("A", FeatureState.Local), ("B", FeatureState.Absent), ("C", FeatureState.Local));
            // Against the installed states: A goes Local to false and is removed, B goes Absent to
            // true and is added, C stays, giving ADDLOCAL B and REMOVE A; the rollback swaps them.
            var used = new Dictionary<string, Dictionary<string, bool>> { ["Ext"] = new Dictionary<string, bool> { ["A"] = false, ["B"] = true, ["C"] = true } };

            var modify = new ExternalPackagesInformation(_engine, new List<Package> { package }, used).Information["Ext"];
            var line = modify.GetCommandLine(BootstrapperMode.Modify);
            Assert.StartsWith(" msiexec /i ", line);
            Assert.Contains("MAINLINEINSTALLATIONMODE=\"Modify\" ADDLOCAL=\"B\" REMOVE=\"A\"", line);
            Assert.EndsWith("BootstrapperMode=Modify ", line);
            Assert.Contains("ADDLOCAL=\"A\" REMOVE=\"B\"", modify.GetCommandLineRollback(BootstrapperMode.ModifyRollback));
            Assert.EndsWith("BootstrapperMode=ModifyRollback ", modify.GetCommandLineRollback(BootstrapperMode.ModifyRollback));

            used["Ext"] = new Dictionary<string, bool> { ["A"] = true, ["B"] = false, ["C"] = true };
            var unchanged = new ExternalPackagesInformation(_engine, new List<Package> { package }, used);
            // Choices equal to the installed states leave no entry in Information, yet the package
            // still counts as external.
            Assert.Empty(unchanged.Information);
            Assert.True(unchanged.IsExternal("Ext"));

            used["Ext"] = new Dictionary<string, bool> { ["A"] = false, ["B"] = false, ["C"] = false };
            var none = new ExternalPackagesInformation(_engine, new List<Package> { package }, used).Information["Ext"];
            // With every feature unchosen the modify line uninstalls, and its rollback installs
            // again.
            Assert.StartsWith(" msiexec /x ", none.GetCommandLine(BootstrapperMode.Modify));
            Assert.StartsWith(" msiexec /i ", none.GetCommandLineRollback(BootstrapperMode.ModifyRollback));
        }

        [Fact]
        public void ExternalPropertiesTakeEngineVariablesAndDropUnknownOnes()
        {
            _burn.StringVariables["InstallFolder"] = @"C:\My App";
            var package = Installed(("A", FeatureState.Local));
            package.ExternalMsiPropertyValue = new Dictionary<string, string>
            {
                ["BINDIR"] = @"[InstallFolder]\bin", ["PLAIN"] = "1", ["LOST"] = "[Missing]", ["REBOOT"] = "Force"
            };

            var line = new ExternalPackagesInformation(_engine, new List<Package> { package }, ChosenPath.Install, new MsiPropertyInformation())
                .Information["Ext"].GetCommandLine(BootstrapperMode.Install);

            Assert.EndsWith(@"BootstrapperMode=Install BINDIR=""C:\My App\bin"" PLAIN=""1"" ", line);
            Assert.DoesNotContain("LOST", line);
            Assert.DoesNotContain("Force", line);
            // The package's own property dictionary keeps the unresolved text.
            Assert.Equal(@"[InstallFolder]\bin", package.ExternalMsiPropertyValue["BINDIR"]);
        }

        [Fact]
        public void CacheRestoreCopiesTheCachedInstallerBackToItsSourceFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var cache = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
            // The cache holds the installer and a cab; the source folder does not exist yet.
            File.WriteAllText(Path.Combine(cache, "ext.msi"), "msi");
            File.WriteAllText(Path.Combine(cache, "ext.cab"), "cab");
            var source = Path.Combine(root, "source");
            var package = Installed();
            package.CachedPath = cache;
            package.LastUsedSource = source;
            package.Version = "1.0";
            try
            {
                // Key lists the source folder, Value the files copied into it.
                var restored = ExternalPackageMsiRestore.RestoreCache(_engine, new RestoreInformation(package));

                Assert.Equal(new[] { source }, restored.Key);
                Assert.Equal(new[] { Path.Combine(source, "ext.cab"), Path.Combine(source, "ext.msi") }, restored.Value.OrderBy(f => f));
                Assert.Equal("msi", File.ReadAllText(Path.Combine(source, "ext.msi")));
                // The source holds its installer now: nothing more to restore.
                var again = ExternalPackageMsiRestore.RestoreCache(_engine, new RestoreInformation(package));
                Assert.Empty(again.Key);
                Assert.Empty(again.Value);
                // No installer in the source or the cache: the earlier bundle is left to repair the package.
                Directory.Delete(source, true);
                File.Delete(Path.Combine(cache, "ext.msi"));
                // With BundlePath set and no installer anywhere, the earlier bundle is logged as
                // the repair route and nothing is copied.
                var bundle = new RestoreInformation(package) { BundlePath = Path.Combine(root, "old.exe") };
                Assert.Empty(ExternalPackageMsiRestore.RestoreCache(_engine, bundle).Value);
                Assert.Contains(_burn.LogLines, l => l.Value == $"Create task for Launch previous bootstrapper {bundle.BundlePath} for repair.");
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void CacheCheckRolledBackBeforeItWasAppliedFailsNothing()
        {
            var package = Installed();
            package.Id = "NotApplied";
            // Actions are assigned for the package and then rolled back without ever being
            // applied.
            new List<Package> { package }.AssignDefaultActions(package.Id);

            package.RollBackAssignedActions();

            Assert.Contains(_burn.LogLines, l => l.Value == "CheckPackageCache: RollBack for NotApplied.");
            Assert.DoesNotContain(_burn.LogLines, l => l.Value.Contains("RollBack failed"));
        }

        [Fact]
        public void CompatibilityPolicyIsReadFromTheXmlNamedOnTheCommandLine()
        {
            // Builds one problem element; its element name becomes the problem type in lower case,
            // as asserted below.
            string Problem(string node, string level, string text, string order, string time) =>
                $"<{node}><Level>{level}</Level><Description>{text}</Description><Recommendation>fix {text}</Recommendation><Order>{order}</Order><Checktime>{time}</Checktime></{node}>";
            // The policy's root element is the one the reader's XPath ("<root>/Product") selects.
            var parse = typeof(CompatibilityData).GetMethod("ParseResult", BindingFlags.NonPublic | BindingFlags.Static);
            var il = parse.GetMethodBody().GetILAsByteArray();
            // The root name is the first string in ParseResult ending in "/Product", cut before
            // its first slash, so the test follows the reader's own XPath.
            var root = Enumerable.Range(0, il.Length - 4).Where(i => il[i] == 0x72 && il[i + 4] == 0x70) // ldstr of a string token
                .Select(i => parse.Module.ResolveString(BitConverter.ToInt32(il, i + 1))).First(s => s.EndsWith("/Product")).Split('/')[0];
            var xml = Path.GetTempFileName();
            File.WriteAllText(xml, $"<{root}><Product><Id>Core</Id>"
                + Problem("Issue", "warning", "old driver", "2", "OnInstall")
                + Problem("Requirement", "critical", "no service pack", "1", "OnInstall")
                + $"</Product></{root}>");
            // CompatibilityAnalyze finds the policy file through the XmlPath engine variable.
            _burn.StringVariables["XmlPath"] = xml;
            var cmdline = new CommandLine();
            CompatibilityData data = null;
            try
            {
                Tools.CompatibilityAnalyze(_engine, ref data, cmdline);

                // One critical requirement and one warning issue, both OnInstall, set all three
                // detection flags.
                Assert.True(data.CriticalCompatibilityDetected && data.CriticalCompatibilityDetectedOnInstall && data.WarningCompatibilityDetected);
                // Problems come out by Order: "no service pack" (1) before "old driver" (2);
                // nothing is checked on start.
                Assert.Equal(new[] { "no service pack", "old driver" }, data.Xmldata.ProblemsOnInstall.Select(p => p.Description));
                Assert.Equal("requirement", data.Xmldata.ProblemsOnInstall[0].Type);
                Assert.Empty(data.Xmldata.ProblemsOnStart);

                // The same data, passed by ref again, comes back with no detection once the
                // command line skips the check.
                cmdline.SkipCheckingInCompability = true;
                Tools.CompatibilityAnalyze(_engine, ref data, cmdline);
                Assert.False(data.CompatibilityDetected || data.CriticalCompatibilityDetected);
            }
            finally
            {
                File.Delete(xml);
            }
        }

        [Theory]
        [InlineData(ChosenPath.Install, StartMode.End, true)]
        [InlineData(ChosenPath.Remove, StartMode.End, false)]
        [InlineData(ChosenPath.Install, StartMode.Gui, false)]
        public void ProgramRunsOnInstallForItsPathAndMode(ChosenPath path, StartMode mode, bool runs)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var marker = Path.Combine(folder, "ran");
            var script = Path.Combine(folder, "tool.sh");
            // The script writes its first argument into the marker file, so the marker shows it
            // ran; chmod makes it executable, which needs a Unix-like host.
            File.WriteAllText(script, "#!/bin/sh\necho $1 > \"" + marker + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            _burn.StringVariables["ToolFolder"] = folder;
            // Path names the engine variable ToolFolder, resolved to the folder; the program is
            // tied to feature Main, the install action and the modes End and Silent.
            _burn.StringVariables["Core_exec"] = "[{\"f\":\"Main\",\"On\":[\"install\"],\"mode\":[\"End\",\"Silent\"],\"Path\":\"ToolFolder\","
                + "\"name\":\"tool.sh\",\"Args\":\"done\",\"permissions\":\"Admin\"}]";
            // Storage is static and shared between tests, so it is emptied before and after.
            ExecOnInstall.Storage.Clear();
            try
            {
                // Other has no exec variable and gets no entry.
                ExecOnInstall.LoadDictionary(new[] { "Core", "Other" }, _engine);

                // Start returns whether it ran: Remove does not match install, and Gui is not
                // among the modes.
                Assert.Equal(runs, ExecOnInstall.Storage["Core"].Single().Start(_engine, path, mode));
                Assert.Equal(runs, File.Exists(marker));
                Assert.False(ExecOnInstall.Storage.ContainsKey("Other"));
            }
            finally
            {
                ExecOnInstall.Storage.Clear();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AProgramThatWritesMuchOutputRunsToItsEnd()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var marker = Path.Combine(folder, "ran");
            // seq prints 100000 lines before the marker is written, so the marker only appears
            // once the whole output has been produced.
            File.WriteAllText(Path.Combine(folder, "tool.sh"), "#!/bin/sh\nseq 100000\necho $1 > \"" + marker + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(folder, "tool.sh") + "\"").WaitForExit();
            // Here Path is the folder itself rather than a variable name, and no feature is given.
            _burn.StringVariables["Core_exec"] = "[{\"On\":[\"install\"],\"mode\":[\"End\"],\"Path\":\"" + folder + "\",\"name\":\"tool.sh\",\"Args\":\"done\",\"permissions\":\"Admin\"}]";
            ExecOnInstall.Storage.Clear();
            try
            {
                ExecOnInstall.LoadDictionary(new[] { "Core" }, _engine);
                // Start runs on a task so that a run that never ends fails the assert after 60
                // seconds instead of stopping the suite.
                var start = System.Threading.Tasks.Task.Run(() => ExecOnInstall.Storage["Core"].Single().Start(_engine, ChosenPath.Install, StartMode.End));

                Assert.True(start.Wait(TimeSpan.FromSeconds(60)) && start.Result);
                Assert.True(File.Exists(marker));
            }
            finally
            {
                ExecOnInstall.Storage.Clear();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// After install (job 18): the bundle's record under HKLM, Mono's registry store here, and the
        /// installed package hidden from Programs and Features; after remove the record goes and the
        /// package that no other bundle controls is shown again.
        /// </summary>
        [Fact]
        public void TheDistributiveIsRecordedInTheRegistryAndItsPackagesFlaggedAsSystemComponents()
        {
            var store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The registry store lives in this temp folder for the rest of the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
            // The "B" format gives the GUID in braces; it is the key the record is stored under.
            var key = Guid.NewGuid().ToString("B");
            _burn.StringVariables["GlobalUpgradeKey"] = key;
            _burn.StringVariables["WixBundleVersion"] = "1.2.3";
            _burn.StringVariables["InstallFolder"] = "/opt/Product";
            var package = Installed();
            var uninstallEntry = string.Format(RegeditPaths.WindowsUninstallPathFormat, package.ProductCode);
            // Created first so the flag has an entry to go into.
            RegistryHelpers.CreateRegistryKey(uninstallEntry).Dispose();
            var record = RegeditPaths.LantevanProductsUbPath + key;
            var data = new BootstrapperFinalData { engine = _engine, chosenPath = ChosenPath.Install, requestedPackages = "Ext", requestedPackagesGuids = package.ProductCode };
            try
            {
                Tools.SetSystemComponentFlagForProduct(_engine, package, 1);
                Tools.SetInfoAboutDistributiveInRegedit(data);

                Assert.Equal(1, RegistryHelpers.GetRegistryValue(uninstallEntry, InstallerConstants.arpSystemComponent));
                // The record holds version, package ids, their product codes and the install
                // folder, read through the 32-bit view.
                Assert.Equal(new object[] { "1.2.3", "Ext", package.ProductCode, "/opt/Product" }, new[] { RegeditPaths.LantevanProductsUbPathProductVersion,
                    RegeditPaths.LantevanProductsUbPathSetOfPackagesKey, RegeditPaths.LantevanProductsUbPathSetOfPackagesGuidsKey,
                    RegeditPaths.LantevanProductsUbPathInstallLocation }.Select(name => RegistryHelpers.GetRegistryValue32(record, name)));

                data.chosenPath = ChosenPath.Remove;
                Tools.SetInfoAboutDistributiveInRegedit(data);
                // The map gives each bundle key its packages; only this bundle's key names Ext, so
                // Ext counts as uncontrolled and its flag goes back to 0.
                Tools.SetSystemComponentsFlagToUncontrolledPackage(_engine, new List<Package> { package }, new Dictionary<string, string[]> { [key] = new[] { "Ext" } }, key);

                Assert.Null(RegistryHelpers.GetRegistryKey32(record));
                Assert.Equal(0, RegistryHelpers.GetRegistryValue(uninstallEntry, InstallerConstants.arpSystemComponent));
            }
            finally
            {
                // The second argument false lets cleanup pass when the key is already gone.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(uninstallEntry, false);
                Directory.Delete(store, true);
            }
        }
    }
}
