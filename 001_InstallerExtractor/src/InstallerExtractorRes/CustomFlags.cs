namespace InstallerExtractorRes
{
    /// <summary>Flags that the bundle's command line reads, each with the separator that follows it.</summary>
    internal static class CustomFlags
    {
        public const string Silentuninstall = "-silentuninstall ";
        public const string Burnsilentuninstall = "-burnsilentuninstall ";
    }
}
