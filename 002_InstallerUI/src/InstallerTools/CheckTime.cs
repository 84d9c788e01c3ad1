/*
 * Literal values naming when a check runs: "OnStart" or "OnInstall".
 */
namespace InstallerUI.InstallerTools
{
    public static class CheckTime
    {
        public const string CheckOnStart = "OnStart";
        public const string CheckOnInstall = "OnInstall";
    }
}
