using System;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallProcess.PackageActions
{
    /// <summary>
    /// An action assigned to a package (PackageActionFlow): applied before the engine applies,
    /// rolled back after.
    /// </summary>
    internal abstract class BasePackageAction
    {
        protected IEngineWrapper Engine => Mef.GetService<IEngineWrapper>();

        protected abstract string ActionDisplayName { get; }

        public abstract bool Apply(Package package);

        public abstract bool RollBack(Package package);

        /// <summary>
        /// Runs the action on the package and logs it; false when it throws.
        /// </summary>
        protected bool ActionExecute(Action<Package> action, Package package, string method)
        {
            Engine?.LogVerbose($"{ActionDisplayName}: {method} for {package?.Id}.");
            try
            {
                action(package);
                return true;
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(Engine, $"{ActionDisplayName}: {method} failed for {package?.Id}.");
                return false;
            }
        }
    }
}
