/*
 * Composes CommandLine, BootstrapperApplicationData, InstallFolderManager and
 * LocalizedResourcesStorage through MEF over a StandInEngine, then parses arguments with Start and
 * checks the flags, engine variables, texts and install folder that follow. Inputs that the parts
 * read while parsing, such as Cmdline_add, Lang or InstallFolderByDefault, are put into the
 * StandInEngine's string variables before Start or Initialize runs. Results are read back from the
 * returned CommandLine, from engine variables through the wrapper, and from the log lines.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using BurnEngine;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using InstallerUI.InstallerTools.EngineVariablesExtensions;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace InstallerUI.Tests
{
    /// <summary>
    /// The command line, the texts and the install folder, composed as the start composes them.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// The wrapper the composed parts read and write; asserts read engine variables back
        /// through its indexer and Contains, while _burn beneath it takes seeded inputs and
        /// collects log lines.
        /// </summary>
        private readonly EngineWrapper _engine;
        private readonly StandInEngine _burn;

        public CommandLineTests()
        {
            _engine = TestEngine.Create(out _burn);
            // Only these four types are composed; the engine is added as a ready value on the next
            // line, so every part shares the test's own wrapper.
            var container = new CompositionContainer(new TypeCatalog(typeof(CommandLine), typeof(BootstrapperApplicationData),
                typeof(InstallFolderManager), typeof(LocalizedResourcesStorage)));
            container.ComposeExportedValue<IEngineWrapper>(_engine);
            // Mef.Container is static and xUnit builds a new instance of this class for each test,
            // so every test gets fresh parts instead of ones left by an earlier test.
            Mef.Container = container;
            new Defines(Mef.GetService<ILocalizedResourcesStorage>());
        }

        private CommandLine Start(params string[] args)
        {
            var commandLine = (CommandLine)Mef.GetService<ICommandLine>();
            // Every parse runs as a full-display install, and the CommandLine returned by
            // Initialize is the object the tests inspect.
            return commandLine.Initialize(_engine, args, Display.Full, LaunchAction.Install, Mef.GetService<IBootstrapperApplicationData>());
        }

        private static string NewFolder()
        {
            // Returns the full path of an existing, randomly named folder under the temp path, for
            // options that must name a real folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void UserOptionsBecomeFlagsEngineVariablesInstallFolderAndChoices()
        {
            var folder = NewFolder();
            // Cmdline_add adds flags as if typed: -autorestart makes Autoreboot true, while its
            // -deleteuserdata "no" loses to -DELETEUSERDATA=yes on the command line, which leaves
            // SaveUserData false.
            _burn.StringVariables["Cmdline_add"] = "{\"flags\":{\"-autorestart\":\"\",\"-deleteuserdata\":\"no\"}}";

            var commandLine = Start("-q", "INSTALLDIR=C:\\My App", "-DELETEUSERDATA=yes", "-InstallFolder=" + folder, "-pc=core", "-f=+Main,Docs",
                "-FailAfter_Core", "-DstUnpackingProgram=RolloutClient", "-productPath=/media/setup.exe");

            Assert.False(commandLine.ValidateError);
            Assert.Equal((true, false, true, false, DstUnpacker.RolloutClient), (commandLine.InstallerSilentFlag, commandLine.TechnicallySilentFlag,
                commandLine.Autoreboot, commandLine.SaveUserData, commandLine.DstUnpacker));
            // INSTALLDIR passes through with its space kept, -InstallFolder stores the existing
            // folder, and -FailAfter_Core becomes FailAfter_Core_x64 set to "1", the same x64 id
            // that -pc=core maps to below.
            Assert.Equal(("C:\\My App", folder, "1"), (_engine["INSTALLDIR"], _engine["InstallFolder"], _engine["FailAfter_Core_x64"]));
            Assert.False(_engine.Contains("-q") || _engine.Contains("-pc"));

            var used = new Dictionary<string, Dictionary<string, bool>> { ["Core_x64"] = new Dictionary<string, bool> { ["Main"] = false, ["Docs"] = true } };
            var something = new Dictionary<string, bool>();
            // With -f=+Main,Docs, Main goes from false to true and Docs from true to false inside
            // Core_x64, and the package is recorded as true in the second dictionary.
            commandLine.CheckCmdLineForPackageChangesAndFeatures(used, something, new Dictionary<string, bool> { ["Core_x64"] = true }, ChosenPath.Install);
            Assert.Equal((true, false, true), (used["Core_x64"]["Main"], used["Core_x64"]["Docs"], something["Core_x64"]));
        }

        [Fact]
        public void TextsComeInTheChosenLanguageOrTheDefaultOne()
        {
            var storage = Mef.GetService<ILocalizedResourcesStorage>();
            _burn.StringVariables["Lang"] = "RUS";

            // Initialize reads Lang from the engine, which is why the variable is set first; RUS
            // gives culture ru-RU and code rus.
            new Defines(storage).Initialize(_engine);

            Assert.Equal(("ru-RU", "rus"), (storage.CurrentLanguageInfo.CultureReference.Name, storage.CurrentLanguageInfo.LanguageCode));
            Assert.Equal("Install", Defines.GetLocalizedString("MainMenu_butInstall"));
            Assert.Equal("MB", Defines.SizeSuffixes[2]);
            Assert.Equal(string.Empty, Defines.GetLocalizedString("NoSuchKey"));

            // An unknown code falls back to en-US, whose texts then serve the indexer, here a
            // format string with one placeholder.
            storage.LoadCultureResources("XYZ");
            Assert.Equal(("en-US", "eng"), (storage.CurrentLanguageInfo.CultureReference.Name, storage.DefaultLanguageInfo.LanguageCode));
            Assert.Equal("Setup of {0}", storage["WindowTitle"]);
        }

        [Fact]
        public void InstallFolderFallsBackToTheDefaultAndPackagesGetTheirFolderName()
        {
            var manager = Mef.GetService<InstallFolderManager>();
            var changes = new List<PropertyValuesChangedEventArgs<string>>();
            manager.InstallFolderChanged += (sender, e) => changes.Add(e);
            // With ProgramFiles64Folder at /pf64, the default named here comes out as /pf64 joined
            // with LanteVan.
            _burn.StringVariables["InstallFolderByDefault"] = "LantevanProgramFilesFolder";
            _burn.StringVariables["ProgramFiles64Folder"] = "/pf64";
            _burn.StringVariables["Core_x64_InstallPath"] = "{\"FolderName\":\"Core\",\"ObsoleteNames\":[\"OldCore\"]}";

            // /proc/installer fails validation, as the last asserts show, so InstallFolder falls
            // back to the default and exactly one change event is raised.
            Start("-InstallFolder=/proc/installer", "-productPath=/media/setup.exe");
            Assert.Equal(Path.Combine("/pf64", "LanteVan"), _engine["InstallFolder"]);
            Assert.Equal("InstallFolder", changes.Single().PropertyName);

            manager.Set("/opt/OldCore", _engine, "Core_x64");
            // A path ending in an obsolete name has that last part replaced: /opt/OldCore becomes
            // /opt/Core.
            Assert.Equal(Path.Combine("/opt", "Core"), manager.GetActualValue(_engine, "Core_x64"));
            manager.Set("/opt", _engine, "Core_x64");
            // A path without the folder name gets it appended; the default argument is only used
            // for a package with no folder, as Tools shows.
            Assert.Equal(Path.Combine("/opt", "Core"), manager.GetActualValue(_engine, "Core_x64", "/default"));
            Assert.Equal("/default", manager.GetActualValue(_engine, "Tools", "/default"));
            Assert.Equal(2, changes.Count);

            var newFolder = Path.Combine(NewFolder(), "new", "..", "sub");
            Assert.True(InstallFolderManager.ValidatePath(_engine, newFolder, out var validated));
            // A path through folders that do not exist yet, with a ".." step, is accepted and
            // returned in full normalized form.
            Assert.Equal(Path.GetFullPath(newFolder), validated);
            Assert.False(InstallFolderManager.ValidatePath(_engine, "/proc/installer", out _));
            Assert.False(InstallFolderManager.ValidatePath(_engine, "relative/folder", out _));
        }

        /// <summary>
        /// Each row gives the start of the logged message, then the arguments; "Main," leaves an
        /// empty feature id after its comma, which the empty id in its message reflects.
        /// </summary>
        [Theory]
        [InlineData("command line must contain -f flag with -pc", "-pc=core")]
        [InlineData("-pc can't be empty", "-pc=", "-f=Main")]
        [InlineData("-f can't be empty", "-pc=core", "-f=")]
        [InlineData("-f length can't be less then -pc length", "-pc=core,tools", "-f=Main")]
        [InlineData("-f length can't be less then -p length", "-p=Core_x64,Tools", "-f=Main")]
        [InlineData("Unknown package id - nothing", "-pc=nothing", "-f=Main")]
        [InlineData("Unknown feture id - Nope in package - Core_x64", "-pc=core", "-f=+Nope")]
        [InlineData("Unknown feture id -  in package - Core_x64", "-pc=core", "-f=Main,")]
        [InlineData("Something wrong with path", "-x:/tmp/extracted", "-q")]
        public void WrongOptionsAreRefused(string logged, params string[] args)
        {
            // The file is no Burn bundle, so extraction from it fails.
            _burn.StringVariables["WixBundleOriginalSource"] = typeof(CommandLineTests).Assembly.Location;

            // Every row gets a product path added; it passes when validation fails and some log
            // line starts with the expected message.
            var commandLine = Start(args.Concat(new[] { "-productPath=/media/setup.exe" }).ToArray());

            Assert.True(commandLine.ValidateError);
            Assert.Contains(_burn.LogLines, l => l.Value.StartsWith(logged));
        }
    }
}
