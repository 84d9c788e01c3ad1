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

        /// <summary>
        /// The feature is chosen in the selection (the tree or the command line).
        /// </summary>
        public bool FeatureChosenToInstall { get; set; }
    }
}
