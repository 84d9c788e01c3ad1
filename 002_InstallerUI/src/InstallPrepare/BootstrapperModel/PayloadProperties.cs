namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Payload file internal information.
    /// </summary>
    internal sealed class PayloadProperties
    {
        /// <summary>
        /// All values are kept as the raw attribute strings, including Size.
        /// </summary>
        public string Payload;
        public string Package;
        public string Name;
        public string Size;
    }
}
