/*
 * Pairs a bootstrapper package with its forward and rollback commands, converted once at
 * construction into BootstrapperMode values.
 */
namespace InstallerUI.ModalWindows.Messaging.Events {
    using InstallerAPI.Extensions;
    using InstallerUI.InstallPrepare.BootstrapperModel;
    using InstallerUI.InstallProcess.PackageCommands;

    public sealed class PlannedPackageInfo {
        internal PlannedPackageInfo(Package package, PackageCommands commands) {
            this.Package = package;
            // Both command members are read here, so commands must not be null.
            this.ForwardCommand = commands.ForwardCommand.ToEnumValue<BootstrapperMode>();
            this.RollbackCommand = commands.RollbackCommand.ToEnumValue<BootstrapperMode>();
        }

        public Package Package { get; }
        public BootstrapperMode ForwardCommand { get; }
        public BootstrapperMode RollbackCommand { get; }
    }
}
