namespace InstallerUI
{
    /// <summary>
    /// What will become of a feature, keyed by "PackageId_FeatureId".
    /// </summary>
    public class FeatureInformation
    {
        /// <summary>
        /// Null when not yet known.
        /// </summary>
        public bool? FeatureWillBeInstalled { get; set; }
    }
}
