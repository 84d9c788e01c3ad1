using System;
using System.ComponentModel.Composition;
using System.IO;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions;
using InstallerUI.ViewModel;

namespace InstallerUI.InstallerTools.EngineVariablesExtensions
{
    /// <summary>
    /// The install folder in the engine: variable InstallFolder for the bundle, and
    /// &lt;PackageId&gt;_InstallFolder for a package.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class InstallFolderManager
    {
        private const string InstallFolder = "InstallFolder";

        /// <summary>
        /// Raised when a folder variable takes another value, with the variable's name.
        /// </summary>
        public event EventHandler<PropertyValuesChangedEventArgs<string>> InstallFolderChanged;

        public string GetActualValue(IEngineWrapper engine)
        {
            return engine[InstallFolder];
        }

        /// <summary>
        /// The package's install folder, or defaultPath when the package has none.
        /// </summary>
        public string GetActualValue(IEngineWrapper engine, string packageId, string defaultPath = null)
        {
            return engine.Contains(packageId + "_" + InstallFolder) ? engine[packageId + "_" + InstallFolder] : defaultPath;
        }

        public void Set(string path, IEngineWrapper engine)
        {
            SetVariable(engine, InstallFolder, path);
        }

        /// <summary>
        /// Sets the package's install folder, ending in the folder name the package configures.
        /// </summary>
        public void Set(string path, IEngineWrapper engine, string packageId)
        {
            SetVariable(engine, packageId + "_" + InstallFolder, new PackageInstallFolder(engine, packageId).CheckFolderName(path));
        }

        /// <summary>
        /// True when the path is a full path to a folder that can be written (or made); then
        /// validatedPath is its full form, else the path as given.
        /// </summary>
        public static bool ValidatePath(IEngineWrapper engine, string path, out string validatedPath)
        {
            validatedPath = path;
            try
            {
                if (!path.IsNotNullOrWhiteSpace() || !Path.IsPathRooted(path))
                {
                    engine.LogError($"[{nameof(ValidatePath)}]: not a full path: [{path}].");
                    return false;
                }
                var fullPath = Path.GetFullPath(path);
                if (!Tools.HasWritePermissionOnDir(fullPath))
                {
                    engine.LogError($"[{nameof(ValidatePath)}]: no permissions for writing to {fullPath}.");
                    return false;
                }
                validatedPath = fullPath;
                return true;
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                engine.LogError($"[{nameof(ValidatePath)}]: incorrect path [{path}]: {ex.Message}");
                return false;
            }
        }

        private void SetVariable(IEngineWrapper engine, string name, string value)
        {
            var changed = !string.Equals(engine[name], value, StringComparison.Ordinal);
            engine[name] = value;
            if (changed)
            {
                InstallFolderChanged?.Invoke(this, new PropertyValuesChangedEventArgs<string>(name, value));
            }
        }
    }
}
