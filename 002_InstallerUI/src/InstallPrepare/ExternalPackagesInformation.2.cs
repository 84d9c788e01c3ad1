/*
 * Builds an ExternalPackageCommand for each external MSI package and stores it by package Id in
 * Information. The install/remove constructor calls AnalyzeInstall for ChosenPath.Install and
 * AnalyzeRemove for any other path. The other constructor serves a modify run and calls
 * AnalyzeModify, which compares each package's current feature states with the wanted states. In
 * every path the command's settings and features are set before CreateCommandLine is called, and
 * the finished line is then logged.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using InstallerUI.src.InstallerTools;

namespace InstallerUI.src.InstallPrepare
{
    public class ExternalPackagesInformation
    {
        private readonly Engine _engine;
        private readonly List<Package> _externalPackages;
        /// <summary>
        /// Per package Id, the wanted state of each feature, where true means installed locally;
        /// the modify constructor replaces this empty dictionary with the caller's.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, bool>> _usedComponents = new Dictionary<string, Dictionary<string, bool>>();
        /// <summary>
        /// Per package Id, each feature's state before the change, true when the feature is
        /// FeatureState.Local; filled by AnalyzeModify.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, bool>> _previousComponents = new Dictionary<string, Dictionary<string, bool>>();
        /// <summary>
        /// Every package Id seen by AnalyzeModify, always mapped to true.
        /// </summary>
        private readonly Dictionary<string, bool> _allExternals = new Dictionary<string, bool>();
        public bool Installed = false;

        /// <summary>
        /// Maps a package Id to its command; a later package with the same Id overwrites the
        /// earlier entry.
        /// </summary>
        public Dictionary<string, ExternalPackageCommand> Information = new Dictionary<string, ExternalPackageCommand>();
        public ExternalPackagesInformation(Engine engine, List<Package> externalPackages, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _externalPackages = externalPackages;
            _usedComponents = usedComponents;
            _engine = engine;

            AnalyzeModify();
        }

        public ExternalPackagesInformation(Engine engine, List<Package> externalPackages, ChosenPath chosenPath, MsiPropertyInformation msiPropertyInformation)
        {
            _externalPackages = externalPackages;
            _engine = engine;

            // Any value other than Install is handled as a removal.
            switch (chosenPath)
            {
                case ChosenPath.Install:
                    AnalyzeInstall(msiPropertyInformation);
                    break;
                default:
                    AnalyzeRemove(msiPropertyInformation);
                    break;
            }
        }

        public void AnalyzeInstall(MsiPropertyInformation msiPropertyInformation)
        {
            _engine.Log(LogLevel.Verbose, string.Format("Creating command line for install packages. External packages count: {0}", _externalPackages.Count));

            foreach (var package in _externalPackages)
            {
                // The package file is expected in the last used source folder;
                // MAINLINEINSTALLATIONMODE and ARPSYSTEMCOMPONENT are passed empty, and the
                // shortcut choice comes from the package.
                var info = new ExternalPackageCommand(_engine)
                {
                    Id = package.Id,
                    LastUsedSource = package.LastUsedSource,
                    CachedPath = package.CachedPath,
                    PackageName = package.PackageName,
                    FileName = Path.Combine(package.LastUsedSource, package.PackageName),
                    MAINLINEINSTALLATIONMODE_value = "",
                    ARPSYSTEMCOMPONENT_value = "",
                    INSTALLLOCATION_value = msiPropertyInformation.InstallLocation,
                    CREATESHORTCUT_DESKTOP_value = package.ShortcutValue,
                    PropertyValue = package.ExternalMsiPropertyValue
                };

                // Only features currently marked Local are requested through Addlocal, and all
                // other features are left out of the command.
                foreach (var feature in package.PackageFeatures)
                {
                    if (feature.State == FeatureState.Local)
                    {
                        info.Addlocal(feature.Feature);
                    }
                }

                info.CreateCommandLine(_engine);

                _engine.Log(LogLevel.Verbose, info.GetCommandLine(BootstrapperMode.None));

                Information[package.Id] = info;
            }
        }

        public void AnalyzeRemove(MsiPropertyInformation msiPropertyInformation)
        {
            _engine.Log(LogLevel.Verbose, string.Format("Creating command line for remove packages. External packages count: {0}", _externalPackages.Count));

            foreach (var package in _externalPackages)
            {
                // Removal runs with /x and rolls back with /i, sets ARPSYSTEMCOMPONENT to "1", and
                // reads the shortcut state back from the product's registry entry.
                var info = new ExternalPackageCommand(_engine)
                {
                    Id = package.Id,
                    LastUsedSource = package.LastUsedSource,
                    CachedPath = package.CachedPath,
                    PackageName = package.PackageName,
                    FileName = Path.Combine(package.LastUsedSource, package.PackageName),
                    MAINLINEINSTALLATIONMODE_value = "",
                    ARPSYSTEMCOMPONENT_value = "1",
                    cmd = "/x",
                    cmdRollback = "/i",
                    DELETEUDATA_value = msiPropertyInformation.DeleteUdata,
                    INSTALLLOCATION_value = msiPropertyInformation.InstallLocation,
                    PropertyValue = package.ExternalMsiPropertyValue,
                    CREATESHORTCUT_DESKTOP_value = Tools.GetPackageShortcutsState(_engine, package.ProductRegistryEntry)
                };

                foreach (var feature in package.PackageFeatures)
                {
                    if (feature.State == FeatureState.Local)
                    {
                        info.Addremove(feature.Feature);
                    }
                }

                info.CreateCommandLine(_engine);

                _engine.Log(LogLevel.Verbose, info.GetCommandLine(BootstrapperMode.None));

                Information[package.Id] = info;
            }
        }

        public void AnalyzeModify()
        {
            // Precondition: _usedComponents needs an entry for every package Id, naming only
            // features the package lists; otherwise the lookups below throw KeyNotFoundException.
            foreach (var package in _externalPackages)
            {
                _allExternals[package.Id] = true;

                foreach (var feature in package.PackageFeatures)
                {
                    // The inner dictionary is created lazily, so a package with no features gets
                    // no entry in _previousComponents.
                    if (!_previousComponents.ContainsKey(package.Id))
                    {
                        _previousComponents[package.Id] = new Dictionary<string, bool>();
                    }
                    _previousComponents[package.Id][feature.Feature] = (feature.State == FeatureState.Local);
                }

                var info = new ExternalPackageCommand(_engine)
                {
                    Id = package.Id,
                    LastUsedSource = package.LastUsedSource,
                    CachedPath = package.CachedPath,
                    PackageName = package.PackageName,
                    FileName = Path.Combine(package.LastUsedSource, package.PackageName),
                    PropertyValue = package.ExternalMsiPropertyValue,
                    CREATESHORTCUT_DESKTOP_value = Tools.GetPackageShortcutsState(_engine, package.ProductRegistryEntry)
                };

                var modified = false;
                var local = false;

                // local becomes true when at least one feature is still wanted after the change.
                foreach (var component in _usedComponents[package.Id])
                {
                    if (component.Value == true)
                    {
                        local = true;
                        break;
                    }
                }

                // Only features whose wanted state differs from the previous state enter the
                // command. For example, previous {A: true, B: false} and wanted {A: false, B:
                // true} give Addremove(A) and Addlocal(B).
                foreach (var component in _usedComponents[package.Id])
                {
                    if (component.Value != _previousComponents[package.Id][component.Key])
                    {
                        modified = true;
                        if (component.Value)
                        {
                            info.Addlocal(component.Key);
                        }
                        else
                        {
                            info.Addremove(component.Key);
                        }
                    }
                }
                
                // An unchanged package, including one whose wanted dictionary is empty, gets no
                // command and no entry in Information.
                if (modified)
                {
                    // When no feature stays wanted, for example previous {A: true} and wanted {A:
                    // false}, the whole product is removed with /x and rolled back with /i.
                    if (!local)
                    {
                        info.cmd = "/x";
                        info.cmdRollback = "/i";
                    }

                    info.CreateCommandLine(_engine);

                    _engine.Log(LogLevel.Verbose, info.GetCommandLine(BootstrapperMode.None));

                    Information[package.Id] = info;
                }
            }
        }

        /// <summary>
        /// Returns true for every Id recorded by AnalyzeModify and never returns false; an
        /// unrecorded Id raises KeyNotFoundException.
        /// </summary>
        public bool IsExternal(string packageId)
        {
            return _allExternals[packageId];
        }
    }
}
