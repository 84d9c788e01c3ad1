/*
 * Three lowercase severity strings: info, warning and critical.
 */
namespace InstallerUI.InstallerTools
{
    public static class ProblemLevel
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Critical = "critical";
    }
}
