/*
 * Carries the product name, versions and log folder filled in by LogWrapper's initialization; the
 * setters are internal, so other assemblies can only read them.
 */
namespace InstallerExtractor
{
    internal sealed class RunnerOptions
    {
        public string ProductName { get; internal set; }

        public string ProductVersion { get; internal set; }

        public string BootsVersion { get; internal set; }

        public string LogPath { get; internal set; }
    }
}
