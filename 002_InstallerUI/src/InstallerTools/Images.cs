/*
 * String constants for problem severity levels and for the locations of status images.
 */
namespace InstallerUI.src.InstallerTools
{
    public static class ProblemLevel
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Critical = "critical";
    }

    public static class Images
    {
        /// <summary>
        /// WPF pack URIs into the img folder of the InstallerResources assembly; each image must be
        /// built into that assembly as a resource for it to load.
        /// </summary>
        public const string RedCross = "pack://application:,,,/InstallerResources;component/img/temp-delete.png";
        public const string GreenCheck = "pack://application:,,,/InstallerResources;component/img/temp-install.png";
        public const string CompatError = "pack://application:,,,/InstallerResources;component/img/temp-error.png";
        public const string CompatWarning = "pack://application:,,,/InstallerResources;component/img/temp-warning.png";
    }
}
