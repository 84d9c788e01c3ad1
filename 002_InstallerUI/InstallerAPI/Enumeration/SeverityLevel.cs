using System;

namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// How serious a logged message is; Error and Fatal are the critical ones.
    /// </summary>
    [Flags]
    public enum SeverityLevel
    {
        Debug = 1,
        Info = 2,
        Warning = 4,
        Error = 8,
        Fatal = 16,
        /// <summary>
        /// A case the code does not support: logged as a warning.
        /// </summary>
        Severity = 32
    }
}
