/*
 * Fail-flag prefixes matched against command-line keys, with and without the leading dash.
 */
namespace InstallerUI.src.InstallPrepare
{
    public  static class FailPatterns
    {
        public static string Failatend = "-FailAtEnd_";
        public static string Failafter = "-FailAfter_";
        public static string FailafterWithoutDash = "FailAfter_";
    }
}
