namespace InstallerUI.InstallPrepare
{
    /// <summary>
    /// Названия дистрибутивных распаковщиков.
    /// </summary>
    public enum DstUnpacker
    {
        /// <summary>
        /// Explicit values keep the numbers stable if they are stored or compared.
        /// </summary>
        KeySetup = 0,
        RolloutClient = 1
    }
}
