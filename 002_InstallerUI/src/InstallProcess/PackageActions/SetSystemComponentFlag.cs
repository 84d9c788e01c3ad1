/*
 * Writes a system-component flag value for a package's product on apply and a second value on
 * rollback. Both go through Tools.SetSystemComponentFlagForProduct, wrapped by the base class's
 * ActionExecute with a step label. The constructor fixes which values are written.
 */
using InstallerAPI.Extensions;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallerTools;

namespace InstallerUI.InstallProcess.PackageActions
{
    /// <summary>
    /// Action for setting for suitable packages property <c>SYSTEMCOMPONENT</c> value "1" 
    /// to hide this package in Windows uninstall settings
    /// </summary>
    internal sealed class SetSystemComponentFlag : BasePackageAction
    {
        /// <summary>
        /// Apply writes this value and RollBack writes _rollbackValue, so the creator of the action
        /// chooses both.
        /// </summary>
        private readonly int _applyValue;
        private readonly int _rollbackValue;
        
        public SetSystemComponentFlag(int applyValue, int rollbackValue)
        {
            _applyValue = applyValue;
            _rollbackValue = rollbackValue;
        }

        protected override string ActionDisplayName => nameof(SetSystemComponentFlag);

        public override bool Apply(Package package)
        {
            // The lambda receives the package from ActionExecute and uses the Engine from the base
            // class.
            return ActionExecute(
                p => Tools.SetSystemComponentFlagForProduct(Engine, p, _applyValue), 
                package, 
                "Apply");
        }

        public override bool RollBack(Package package)
        {
            return ActionExecute(
                p => Tools.SetSystemComponentFlagForProduct(Engine, p, _rollbackValue),
                package,
                "RollBack");
        }
    }
}
