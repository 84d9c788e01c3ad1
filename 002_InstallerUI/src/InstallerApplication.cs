using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using InstallerAPI.Common;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.Interfaces;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(InstallerUI.InstallerApplication))]

namespace InstallerUI
{
    /// <summary>
    /// 002's start. Burn's host reads BootstrapperCore.config beside this assembly, creates this
    /// class (named by the assembly attribute above) and calls Run on its UI thread (STA).
    /// </summary>
    public sealed partial class InstallerApplication : BootstrapperApplication
    {
        protected override void Run()
        {
            var engine = new EngineWrapper(Engine);
            // The parts of InstallerUI, InstallerAPI and the plug-ins beside them (option pages).
            var catalog = new DirectoryCatalog(Path.GetDirectoryName(typeof(InstallerApplication).Assembly.Location));
            if (Start(engine, catalog, out var exitCode))
            {
                RunMainWindow(ref exitCode);
            }
            engine.LogVerbose($"[{nameof(InstallerApplication)}]: quit with {exitCode}.");
            engine.Quit(exitCode);
        }

        /// <summary>
        /// The container behind Mef (the parts of the catalog, this application as
        /// BootstrapperApplication and the engine wrapper), the texts and the command line. False
        /// when the command line ends the run (a wrong command line, -x: extraction), with the exit code.
        /// </summary>
        internal bool Start(IEngineWrapper engine, ComposablePartCatalog catalog, out int exitCode)
        {
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue<BootstrapperApplication>(this);
            container.ComposeExportedValue<IEngineWrapper>(engine);
            Mef.Container = container;

            Defines.Init(engine);
            var commandLine = (CommandLine)Mef.GetService<ICommandLine>();
            commandLine.Initialize(engine, Command.GetCommandLineArgs(), Command.Display, Command.Action, Mef.GetService<IBootstrapperApplicationData>());
            exitCode = commandLine.ValidateError ? MsiReturnCodes.CUSTOM_ERROR_WRONG_COMMAND_LINE : MsiReturnCodes.ERROR_SUCCESS;
            return !commandLine.ValidateError && !commandLine.DetectInterruptedProcessFlag();
        }

        /// <summary>
        /// The window's part of Run (InstallerApplication.Window.cs).
        /// </summary>
        partial void RunMainWindow(ref int exitCode);
    }
}
