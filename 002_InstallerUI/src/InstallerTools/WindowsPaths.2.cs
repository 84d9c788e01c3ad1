/*
 * Holds the file name used for the compatibility analyzer log.
 */
namespace InstallerUI.src.InstallerTools
{
    public static class WindowsPaths
    {
        /// <summary>
        /// Only a bare file name, with no directory part.
        /// </summary>
        public const string CompatibilityAnalyzerLogName = "compatibility_analyzer.log";
    }
}
