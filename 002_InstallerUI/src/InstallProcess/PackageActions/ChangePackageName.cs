/*
 * A package action that writes a fixed display name into the package's Uninstall registry key.
 * Apply writes the first name and RollBack the second. Each one runs through ActionExecute, which
 * is passed its method name.
 */
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.Various;

namespace InstallerUI.InstallProcess.PackageActions
{
    /// <summary>
    /// Writes the name the package shows in Programs and Features (its Uninstall entry's
    /// DisplayName): the apply name, and the rollback name on rollback.
    /// </summary>
    internal sealed class ChangePackageName : BasePackageAction
    {
        private readonly string _applyValue;
        private readonly string _rollbackValue;

        public ChangePackageName(string applyValue, string rollbackValue)
        {
            _applyValue = applyValue;
            _rollbackValue = rollbackValue;
        }

        protected override string ActionDisplayName => nameof(ChangePackageName);

        public override bool Apply(Package package)
        {
            return ActionExecute(p => SetName(p, _applyValue), package, nameof(Apply));
        }

        public override bool RollBack(Package package)
        {
            return ActionExecute(p => SetName(p, _rollbackValue), package, nameof(RollBack));
        }

        private void SetName(Package package, string name)
        {
            // The key path is WindowsUninstallPathFormat filled with the package's product code.
            var path = string.Format(RegeditPaths.WindowsUninstallPathFormat, package.ProductCode);
            // GetRegistryKey is tried first, and GetRegistryKey32 only when it gives null; when
            // both give null, the write is skipped without an error from this method.
            using (var key = RegistryHelpers.GetRegistryKey(path, true) ?? RegistryHelpers.GetRegistryKey32(path, true))
            {
                key?.SetValue(InstallerConstants.arpDisplayName, name);
            }
        }
    }
}
