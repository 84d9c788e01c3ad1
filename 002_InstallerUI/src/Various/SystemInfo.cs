using System;

namespace InstallerUI.Various
{
    /// <summary>
    /// What the installer needs to know about the running Windows.
    /// </summary>
    internal static class SystemInfo
    {
        private const string VersionNt64 = "VersionNT64";

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Whether a package's install condition holds on this Windows: an empty condition always
        /// does, "VersionNT64" only on 64-bit Windows and "NOT VersionNT64" only on 32-bit; other
        /// conditions are left to the engine and count as holding.
        /// </summary>
        public static bool ActualWinPackage(this string installCondition)
        {
            var condition = installCondition?.Trim();
            if (string.IsNullOrEmpty(condition))
            {
                return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Equals(condition, VersionNt64))
            {
                return Is64BitOperatingSystem;
            }
            if (StringComparer.OrdinalIgnoreCase.Equals(condition.Replace(" ", string.Empty), "NOT" + VersionNt64))
            {
                return !Is64BitOperatingSystem;
            }
            return true;
        }
    }
}
