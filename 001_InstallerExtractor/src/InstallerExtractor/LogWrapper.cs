/*
 * Lazily builds one process-wide logger. On first use it reads the product name and versions from
 * assembly attributes, creates a shared log folder under CommonApplicationData, grants
 * authenticated users access there, then writes a session header. Errors met while granting access
 * are collected in a static list and written as warnings once the file can be reached. Every log
 * call takes a static lock, opens the file, writes one line and closes it again, so no handle is
 * held between calls. Without a log path, dated lines go to an error dialog instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace InstallerExtractor
{
    internal sealed class LogWrapper
    {
        private LogWrapper()
        {
            Options = new RunnerOptions();
        }

        internal RunnerOptions Options { get; }

        private const string LogFileName = "setup.ex.log";

        /// <summary>
        /// The first access runs the whole initialization; Lazy's default thread-safety mode runs
        /// the factory once even when several threads race for it.
        /// </summary>
        public static LogWrapper Instance => LoggerFactory.Value;

        public static void WriteLine(string msg) => Instance.WriteDebugLine(msg);

        public static void Error(string msg, Exception exception) =>
            Instance.WriteDebugLine(msg + exception.ToText());

        /// <summary>
        /// Falls back to ShowError when LogPath is null or whitespace, so the message appears as a
        /// dialog in interactive sessions and is lost otherwise.
        /// </summary>
        internal void WriteDebugLine(string msg)
        {
            lock (SyncObject)
            {
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    var log = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    try { log.WriteLine(msg); }
                    finally { log.Close(); }
                    return;
                }
                ShowError(msg);
            }
        }

        /// <summary>
        /// Unlike WriteDebugLine, this drops the message when there is no log path; it is used for
        /// separator lines.
        /// </summary>
        internal void WriteDebugWithoutDateLine(string msg)
        {
            lock (SyncObject)
            {
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    var eventLog = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    try { eventLog.WriteWithoutDateLine(msg); }
                    finally { eventLog.Close(); }
                }
            }
        }

        /// <summary>
        /// Returns early in non-interactive sessions such as services, where MessageBox.Show would
        /// throw; the caption is the running AppDomain's name.
        /// </summary>
        public static void ShowError(string text)
        {
            if (!Environment.UserInteractive)
                return;
            var caption = AppDomain.CurrentDomain.FriendlyName;
            MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs last in the factory, after LogPath exists, so the collected warnings and the header
        /// reach the file. It calls instance methods because the static wrappers would re-enter the
        /// Lazy factory that is still running.
        /// </summary>
        private void InitializationComplete(DateTime start)
        {
            CheckErrors(this);
            WriteDebugWithoutDateLine("----------------------------------------------------------");
            WriteDebugLine("Installation began");
            WriteDebugLine($"Product name - {Options.ProductName}. Product version - {Options.ProductVersion}");
            WriteDebugLine($"Bootstrapper version - {Options.BootsVersion}");
            WriteDebugLine($"OS Version: {Environment.OSVersion.VersionString}");
            WriteDebugLine(
                $"Installation launched at about {start:yyyy.MM.dd_HH.mm.ss}. Logging initialization is completed.");
        }

        /// <summary>
        /// Must run before CreateLogsFolder, which puts ProductName into the log path. Attributes
        /// are matched by exact type; a missing product attribute leaves the name empty.
        /// </summary>
        private void GetAssemblyAttributes()
        {
            lock (SyncObject)
            {
                var attributes = GetType().Assembly.GetCustomAttributes(false);
                var productName = string.Empty;
                foreach (var attr in attributes)
                {
                    var type = attr.GetType();
                    if (type == typeof(AssemblyProductAttribute)) productName = ((AssemblyProductAttribute) attr).Product;
                    else if (type == typeof(AssemblyInformationalVersionAttribute))
                        Options.ProductVersion = ((AssemblyInformationalVersionAttribute) attr).InformationalVersion;
                    else if (type == typeof(AssemblyFileVersionAttribute))
                        Options.BootsVersion = ((AssemblyFileVersionAttribute) attr).Version;
                }
                // A name that already starts with the fixed prefix is used as it is; any other
                // name, even an empty one, is passed through FirstCharToUpper and inserted into
                // the Resources.ProductFullName format.
                Options.ProductName = productName.StartsWith("ViPNet", StringComparison.Ordinal)
                    ? productName : string.Format(Resources.ProductFullName, productName.FirstCharToUpper());
            }
        }

        private void CreateLogsFolder()
        {
            lock (SyncObject)
            {
                var assemblyLocalDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteVan");
                Directory.CreateDirectory(assemblyLocalDataFolder);
                // Grants authenticated users read, execute and write access; InheritOnly with
                // container and object inheritance makes the entry apply to subfolders and files
                // rather than to the folder itself.
                var fsSecurity = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    FileSystemRights.ReadAndExecute | FileSystemRights.Write, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                    PropagationFlags.InheritOnly, AccessControlType.Allow);
                RecGrantAccess(assemblyLocalDataFolder, fsSecurity);
                // The path ends with a backslash, which Runner relies on when it appends a log
                // file name to LogPath without a separator.
                Options.LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "LanteVan\\InstallerData\\" + Options.ProductName + "\\Logs\\Bootstrapper\\");
                Directory.CreateDirectory(Options.LogPath);
            }
        }

        /// <summary>
        /// Applies the rule to the folder, then depth-first to every subfolder. Per-folder ACL
        /// failures are swallowed in GrantAccess; only a failure to list subfolders is recorded,
        /// and it stops the walk below that folder.
        /// </summary>
        private static void RecGrantAccess(string folder, FileSystemAccessRule rule)
        {
            GrantAccess(folder, rule);
            try
            {
                foreach (var dir in Directory.GetDirectories(folder))
                {
                    RecGrantAccess(dir, rule);
                }
            }
            catch (Exception ex)
            {
                InitializationErrors.Add(new KeyValuePair<string, Exception>(nameof(RecGrantAccess), ex));
            }
        }

        /// <summary>
        /// Reads the folder's ACL and skips it when an equal rule is already present; otherwise it
        /// adds the rule and writes the ACL back. Any exception leaves the folder as it was.
        /// </summary>
        private static void GrantAccess(string fullPath, FileSystemAccessRule rule)
        {
            try
            {
                var dInfo = new DirectoryInfo(fullPath);
                var dSecurity = dInfo.GetAccessControl();
                if (AccessRuleExist(dSecurity, rule)) return;
                dSecurity.AddAccessRule(rule);
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Checks both explicit and inherited rules, with identities read as SIDs, and compares
        /// them using ExtractorTools.FileSystemAccessRuleComparer.
        /// </summary>
        private static bool AccessRuleExist(CommonObjectSecurity dSecurity, AuthorizationRule rule) =>
            dSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)).
            Cast<AuthorizationRule>().ToList().Contains(rule, ExtractorTools.FileSystemAccessRuleComparer);

        /// <summary>
        /// Writes each collected error as a dated WARNING line, preceded by a separator only when
        /// there is at least one, then empties the list so each warning is written only once.
        /// </summary>
        private static void CheckErrors(LogWrapper log)
        {
            if (InitializationErrors.Any())
            {
                log.WriteDebugWithoutDateLine("----------------------------------------------------------");
            }
            foreach (var item in InitializationErrors)
            {
                log.WriteDebugLine($"WARNING [{item.Key}]: {item.Value.ToText()}");
            }
            InitializationErrors.Clear();
        }

        /// <summary>
        /// Filled by RecGrantAccess during CreateLogsFolder and drained by CheckErrors, both inside
        /// the single factory run.
        /// </summary>
        private static List<KeyValuePair<string, Exception>> InitializationErrors { get; } =
            new List<KeyValuePair<string, Exception>>();

        /// <summary>
        /// Order matters: the attributes give ProductName, CreateLogsFolder uses it to set LogPath,
        /// and InitializationComplete needs LogPath to write. start is taken before all three so
        /// the header reports when setup began.
        /// </summary>
        private static readonly Lazy<LogWrapper> LoggerFactory = new Lazy<LogWrapper>(() =>
        {
            var start = DateTime.Now;
            var result = new LogWrapper();
            result.GetAssemblyAttributes();
            result.CreateLogsFolder();
            result.InitializationComplete(start);
            return result;
        });

        /// <summary>
        /// Serializes every open, write and close of the log file across threads, and also guards
        /// the setup steps.
        /// </summary>
        private static readonly object SyncObject = new object();
    }
}
