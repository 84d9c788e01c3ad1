/*
 * A bare log file name with no directory part.
 */
namespace InstallerUI.InstallerTools
{
    public static class WindowsPaths
    {
        public const string CompatibilityAnalyzerLogName = @"compatibility_analyzer.log";
    }
}
