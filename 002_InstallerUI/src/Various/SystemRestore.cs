using System;
using System.Management;
using System.Runtime.InteropServices;
using InstallerAPI.Common;

namespace InstallerUI.Various
{
    /// <summary>
    /// Windows System Restore (WMI class SystemRestore in root\default), so that Windows Installer
    /// can make a restore point before the packages change the system.
    /// </summary>
    internal static class SystemRestore
    {
        /// <summary>
        /// Turns System Restore on for the system drive when it is off; failures are only logged.
        /// </summary>
        public static void EnableSystemRestoreIfNotActive(IEngineWrapper engine)
        {
            try
            {
                var scope = new ManagementScope(@"\\localhost\root\default");
                using (var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), new ObjectGetOptions()))
                using (var config = new ManagementObject(scope, new ManagementPath("SystemRestoreConfig='SR'"), new ObjectGetOptions()))
                {
                    config.Get();
                    var status = Convert.ToUInt32(config["RPSessionInterval"]);
                    if (status != 0)
                    {
                        engine.LogVerbose("System restore is active.");
                        return;
                    }
                    var drive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                    using (var parameters = restore.GetMethodParameters("Enable"))
                    {
                        parameters["Drive"] = drive;
                        var result = restore.InvokeMethod("Enable", parameters, null);
                        engine.LogVerbose($"System restore enabled on {drive}, result {result?["ReturnValue"]}.");
                    }
                }
            }
            catch (Exception e) when (e is ManagementException || e is COMException || e is UnauthorizedAccessException || e is PlatformNotSupportedException || e is TypeInitializationException)
            {
                engine.LogVerbose($"[{nameof(EnableSystemRestoreIfNotActive)}]: {e.Message}");
            }
        }
    }
}
