/*
 * Holds the text markers for the fail-at-end and fail-after options, with and without a leading
 * dash.
 */
namespace InstallerUI.InstallPrepare
{
    public static class FailPatterns
    {
        public static string Failatend = "-FailAtEnd_";
        public static string Failafter = "-FailAfter_";
        public static string FailafterWithoutDash = "FailAfter_";
    }
}
