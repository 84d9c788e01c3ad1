/*
 * Builds, for each external package, the command the installer will run to install, remove or
 * modify it, and stores these commands by package id. The constructor used decides the path. The
 * modify constructor works from the used components. The other constructor works from the chosen
 * path and the MSI property information. Each path logs every command line it creates. Callers
 * then read the results from Information, and for the modify path also from IsExternal.
 */
using System;
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerResources;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallerTools;
using InstallerUI.InstallProcess.PackageCommands;

namespace InstallerUI.InstallPrepare
{
    public sealed class ExternalPackagesInformation
    {
        private readonly IEngineWrapper _engine;
        private readonly List<Package> _externalPackages;
        /// <summary>
        /// Maps a package id to its command. It is filled only during construction, by whichever
        /// Analyze method runs.
        /// </summary>
        internal readonly Dictionary<string, ExternalPackageCommand> Information = new Dictionary<string, ExternalPackageCommand>();
        /// <summary>
        /// Holds the package ids marked as external. Only AnalyzeModify adds entries here, and it
        /// sets every value to true.
        /// </summary>
        private readonly Dictionary<string, bool> _allExternals = new Dictionary<string, bool>();
        internal bool Installed = false;

        internal ExternalPackagesInformation(IEngineWrapper engine, List<Package> externalPackages, IReadOnlyDictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _engine = engine;
            _externalPackages = externalPackages;
            AnalyzeModify(usedComponents);
        }

        internal ExternalPackagesInformation(IEngineWrapper engine, List<Package> externalPackages, ChosenPath chosenPath, MsiPropertyInformation msiPropertyInformation)
        {
            this._engine = engine;
            this._externalPackages = externalPackages;

            switch (chosenPath)
            {
                case ChosenPath.Install:
                    AnalyzeInstall(msiPropertyInformation);
                    break;
                case ChosenPath.Remove:
                    AnalyzeRemove(msiPropertyInformation);
                    break;
                default:
                    // Any chosen path other than Install or Remove is rejected here, because this
                    // constructor has no branch for it.
                    throw new ArgumentOutOfRangeException(nameof(chosenPath), chosenPath, null);
            }
        }

        public bool IsExternal(string packageId)
        {
            // This is a plain indexer lookup. An id missing from _allExternals throws
            // KeyNotFoundException instead of returning false, so only ids seen by AnalyzeModify
            // get an answer.
            return _allExternals[packageId];
        }

        private void AnalyzeInstall(MsiPropertyInformation msiPropertyInformation)
        {
            _engine.LogVerbose($"Creating command line for install packages. External packages count: {_externalPackages.Count}");
            foreach (var package in _externalPackages)
            {
                var command = ExternalPackageCommand.CreateInstallCommand(_engine, package, msiPropertyInformation);
                // The command line is rendered with BootstrapperMode.None here only to write it to
                // the verbose log.
                _engine.LogVerbose(command.GetCommandLine(BootstrapperMode.None));
                // This uses indexer assignment, so a repeated package id replaces the earlier
                // command instead of throwing.
                Information[package.Id] = command;
            }
        }

        private void AnalyzeRemove(MsiPropertyInformation msiPropertyInformation)
        {
            _engine.LogVerbose($"Creating command line for remove packages. External packages count: {_externalPackages.Count}");
            foreach (var package in _externalPackages)
            {
                var command = ExternalPackageCommand.CreateRemoveCommand(_engine, package, msiPropertyInformation);
                _engine.LogVerbose(command.GetCommandLine(BootstrapperMode.None));
                Information[package.Id] = command;
            }
        }

        private void AnalyzeModify(IReadOnlyDictionary<string,Dictionary<string,bool>> usedComponents)
        {
            _engine.LogVerbose($"Creating command line for modify packages. External packages count: {_externalPackages.Count}");

            foreach (var package in _externalPackages)
            {
                // The package is marked before its command is built. A package skipped below
                // therefore still counts as external, even though it has no entry in Information.
                _allExternals[package.Id] = true;
                var command = ExternalPackageCommand.CreateModifyCommand(_engine, package, usedComponents);
                // A null command only gets logged. The package is then left out of Information and
                // the loop moves to the next package.
                if (command == null)
                {
                    _engine.LogVerbose("Skipping Package: " + package.Id + "... by AnalyzeModify in ExternalPackagesInformation.");
                    continue;
                }
                _engine.LogVerbose(command.GetCommandLine(BootstrapperMode.None));
                Information[package.Id] = command;
            }
        }
    }
}
