/*
 * String names for when a check runs: at start or at install.
 */
namespace InstallerUI.src.InstallerTools
{
    public static class CheckTime
    {
        public const string CheckOnStart = "OnStart";
        public const string CheckOnInstall = "OnInstall";
    }
}
