namespace InstallerUI.InstallProcess.PackageActions
{
    /// <summary>
    /// Helpers on packages and their ids.
    /// </summary>
    public static class PackageExtensions
    {
        /// <summary>
        /// The id without its architecture suffix, so both variants of a package share one key:
        /// "Core_x64" and "Core_x32" both give "Core".
        /// </summary>
        public static string GetTrimmedId(this string packageId)
        {
            return packageId.Replace("_x32", string.Empty).Replace("_x64", string.Empty);
        }
    }
}
