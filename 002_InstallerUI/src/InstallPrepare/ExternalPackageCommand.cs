/*
 * Builds, for one external package, an object that holds the package's identity and paths and
 * hands command-line text off to an ExternalPackageCommandLineBuilder. Callers use one of the
 * three static factories. Each copies package data through CreateDefaultCommandInformation and
 * then asks the builder to prepare install, remove or modify arguments. After that, GetCommandLine
 * and GetCommandLineRollback return the forward and rollback text for a bootstrapper mode. The
 * modify factory returns null when no feature selection changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess.PackageCommands;
using InstallerUI.InstallPrepare.Cache;

namespace InstallerUI.InstallPrepare
{
    /// <summary>
    /// Model for building commands for all needed bootstrapper modes for external packages.
    /// </summary>
    internal sealed class ExternalPackageCommand
    {
        private readonly IEngineWrapper _engine;
        private readonly ExternalPackageCommandLineBuilder _commandLineBuilder;
        /// <summary>
        /// This public mutable field starts empty, but the factories replace it with the package's
        /// ExternalMsiPropertyValue dictionary, so both refer to the same instance.
        /// </summary>
        internal Dictionary<string, string> PropertyValue = new Dictionary<string, string>();

        /// <summary>
        /// A null engine leaves _engine null. The builder gets this instance here, before the
        /// factory's object initializer fills in Id and the other properties.
        /// </summary>
        private ExternalPackageCommand(IEngineWrapper engine)
        {
            if (engine != null)
            {
                _engine = engine;
            }

            _commandLineBuilder = new ExternalPackageCommandLineBuilder(_engine, this);
        }

        /// <summary>
        /// Id of the package.
        /// </summary>
        internal string Id { get; private set; }

        /// <summary>
        /// Product code of the package.
        /// </summary>
        internal string ProductCode { get; private set; }

        /// <summary>
        /// Last found source of package.
        /// </summary>
        internal string LastUsedSource { get; private set; }

        /// <summary>
        /// Full path to package located in cache.
        /// </summary>
        internal string CachedPath { get; private set; }

        /// <summary>
        /// Name of the package.
        /// </summary>
        internal string PackageName { get; private set; }

        /// <summary>
        /// Full path to the package file at its last used source.
        /// </summary>
        internal string FileName { get; private set; }

        /// <summary>
        /// Version of the package.
        /// </summary>
        internal string Version { get; private set; }

        /// <summary>
        /// With no argument the mode defaults to BootstrapperMode.None, and the text comes entirely
        /// from the builder the factory prepared.
        /// </summary>
        public string GetCommandLine(BootstrapperMode bootMode = BootstrapperMode.None)
        {
            return _commandLineBuilder.BuildForwardCommandLine(bootMode);
        }

        public string GetCommandLineRollback(BootstrapperMode bootMode)
        {
            return _commandLineBuilder.BuildRollbackCommandLine(bootMode);
        }

        public void RestoreCache()
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, $"Restoring cache for {Id}");
            // The bundle path is resolved from the current process's command-line arguments and
            // passed, along with this command's data, to the MSI cache restore.
            var restoreInfo = new RestoreInformation(this)
            {
                BundlePath = CommandLine.GetSourcePath(_engine, 
                    Environment.GetCommandLineArgs())
            };
            ExternalPackageMsiRestore.RestoreCache(_engine, restoreInfo);
        }

        internal static ExternalPackageCommand CreateInstallCommand(
            IEngineWrapper engine, 
            Package package, 
            MsiPropertyInformation msiPropertyInformation)
        {
            var commandInformation = CreateDefaultCommandInformation(engine, package);
            commandInformation._commandLineBuilder.InitializeInstallCommandLine(engine, package, msiPropertyInformation);

            return commandInformation;
        }

        internal static ExternalPackageCommand CreateRemoveCommand(
            IEngineWrapper engine, 
            Package package, 
            MsiPropertyInformation msiPropertyInformation)
        {
            var commandInformation = CreateDefaultCommandInformation(engine, package);
            commandInformation._commandLineBuilder.InitializeRemoveCommandLine(engine, package, msiPropertyInformation);

            return commandInformation;
        }

        internal static ExternalPackageCommand CreateModifyCommand(
            IEngineWrapper engine, 
            Package package, 
            IReadOnlyDictionary<string, Dictionary<string, bool>> usedComponents)
        {
            // Maps each feature name to true when its current state is Local and to false for any
            // other state. ToDictionary throws if two features share a name.
            var previousFeatureStates = package
                .PackageFeatures
                .Select(feature => new
                {
                    FeatureKey = feature.Feature,
                    IsLocalState = feature.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local
                })
                .ToDictionary(kv => kv.FeatureKey, kv => kv.IsLocalState);

            
            // Keeps only the features the package knows whose requested flag differs from the
            // current one. Example: current {A:true, B:false} and requested {A:true, B:true,
            // C:true} give [B:true]; C is ignored because the package has no such feature.
            var differenceBetweenSelectedAndUsedComponents = usedComponents[package.Id]
                .Where(kv => previousFeatureStates.ContainsKey(kv.Key)
                             && kv.Value != previousFeatureStates[kv.Key])
                .ToList();

            // Nothing would change, so no modify command is built and the caller gets null.
            if (!differenceBetweenSelectedAndUsedComponents.Any())
            {
                return null;
            }
            
            var commandInformation = CreateDefaultCommandInformation(engine, package);
            commandInformation._commandLineBuilder.InitializeModifyCommandLine(
                engine,
                package,
                usedComponents,
                differenceBetweenSelectedAndUsedComponents);

            return commandInformation;
        }

        private static ExternalPackageCommand CreateDefaultCommandInformation(IEngineWrapper engine, Package package)
        {
            return new ExternalPackageCommand(engine)
            {
                Id = package.Id,
                ProductCode = GetProductCode(package.Id, package.ProductCode),
                LastUsedSource = package.LastUsedSource,
                CachedPath = package.CachedPath,
                PackageName = package.PackageName,
                PropertyValue = package.ExternalMsiPropertyValue,
                FileName = GetFileName(package),
                Version = package.Version
            };
        }

        /// <summary>
        /// A product code that the IUsefulData service maps to the package id takes priority. If
        /// the service or its map is missing, or the id is absent, the package's own code is used.
        /// The == true test treats a null map as not found.
        /// </summary>
        private static string GetProductCode(string packageId, string packageProductCode)
        {
            var productCodes = Mef.GetService<IUsefulData>()?.IdToProductCode;
            return productCodes?.ContainsKey(packageId) == true
                ? productCodes[packageId]
                : packageProductCode;
        }

        private static string GetFileName(Package package)
        {
            // Path.Combine can throw for a null or invalid LastUsedSource or PackageName.
            // Exceptions accepted by IsOverallHandledException are logged through the MEF-resolved
            // engine and produce a null result; other exceptions propagate.
            try
            {
                return Path.Combine(package.LastUsedSource, package.PackageName);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                Mef.GetService<IEngineWrapper>()
                   .LogError(
                        $"Strange situation with LastUsedSource for package - {package.Id}. Error - {ex.Message}");
            }

            return null;
        }
    }
}
