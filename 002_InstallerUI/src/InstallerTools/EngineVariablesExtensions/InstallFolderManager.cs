using System.ComponentModel.Composition;
using InstallerAPI.Common;
using InstallerUI.ConfigActions;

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
            engine[InstallFolder] = path;
        }

        /// <summary>
        /// Sets the package's install folder, ending in the folder name the package configures.
        /// </summary>
        public void Set(string path, IEngineWrapper engine, string packageId)
        {
            engine[packageId + "_" + InstallFolder] = new PackageInstallFolder(engine, packageId).CheckFolderName(path);
        }
    }
}
