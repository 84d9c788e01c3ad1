using System;
using InstallerAPI.Enumeration;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerAPI.Common
{
    /// <summary>
    /// The Burn engine as the bootstrapper application sees it: its string variables, its log and
    /// the Detect/Plan/Apply/Quit requests.
    /// </summary>
    public interface IEngineWrapper
    {
        /// <summary>
        /// A string variable of the engine; null when the variable does not exist.
        /// </summary>
        string this[string name] { get; set; }

        bool Contains(string name);

        void Log(LogLevel level, string message);

        void LogVerbose(string message);

        void LogError(string message);

        void LogInfo(string message);

        /// <summary>
        /// Logs the message, and the exception when there is one, with its severity.
        /// </summary>
        void LogSeverity(string message, Exception exception = null, SeverityLevel severity = SeverityLevel.Severity);

        /// <summary>
        /// False when the engine does not tell its log level.
        /// </summary>
        bool GetEngineLogLevel(out SeverityLevel level);

        void Detect();

        void Plan(LaunchAction action);

        void Apply(IntPtr hwndParent);

        void Quit(int exitCode);
    }
}
