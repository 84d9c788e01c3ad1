/*
 * Holds the tab the installer is on, remembers the tab it replaced and logs every switch at
 * verbose level; two checks sort tabs into final tabs and a wider group of closing-action tabs.
 */
namespace InstallerUI.InstallProcess {
    using InstallerAPI.Common;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    internal sealed class CurrentTab {
        private readonly IEngineWrapper _engine;
        private Tabs _tab;

        public Tabs Tab {
            get => this._tab;

            // PreviousTab is overwritten on every set, even when the same value is assigned again,
            // so it only ever holds one step back.
            set {
                this.PreviousTab = this._tab;
                this._tab = value;
                this._engine.Log(LogLevel.Verbose, "Switch tab from " + this.PreviousTab + " to " + this._tab);
            }
        }

        public Tabs PreviousTab { get; set; }

        internal CurrentTab(IEngineWrapper engine) {
            this._engine = engine;
        }

        /// <summary>
        /// Only the error, reboot and success tabs count as final here; any other tab, the cancel
        /// tab included, gives true.
        /// </summary>
        public bool IsNotFinalTab =>
            this.Tab != Tabs.FinalTabError &&
            this.Tab != Tabs.FinalTabReboot &&
            this.Tab != Tabs.FinalTabSuccess;

        public static bool IsFinalActionsTab(Tabs tab) =>
            tab == Tabs.FinalTabError ||
            tab == Tabs.FinalTabReboot ||
            tab == Tabs.FinalTabSuccess ||
            tab == Tabs.FinalTabCancel ||
            tab == Tabs.CancelInstallProcess ||
            tab == Tabs.InstallFinalActions ||
            tab == Tabs.RemoveFinalActions ||
            tab == Tabs.UpgradeFinalActions;
    }
}
