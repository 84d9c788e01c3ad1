namespace InstallerUI.ModalWindows.Messaging.Events {
    using InstallerAPI.Messaging.Events;

    /// <summary>
    /// Инкапсуляция данных для события before-detection.
    /// </summary>
    public sealed class BeforeDetectionEventArgs : BeforeActionEventArgs {
        /// <summary>
        /// Action is a get-only override, so the constructor is the only place it can be set; every
        /// instance reports "Detect".
        /// </summary>
        internal BeforeDetectionEventArgs() {
            this.Action = "Detect";
        }

        /// <inheritdoc />
        public override string Action { get; }
    }
}
