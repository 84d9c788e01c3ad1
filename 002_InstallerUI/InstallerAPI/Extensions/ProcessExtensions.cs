using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace InstallerAPI.Extensions
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The command line the process was started with (WMI); null when it cannot be read.
        /// </summary>
        public static string GetCommandLine(this Process process)
        {
            return QueryProcess(process, "CommandLine")?.ToString();
        }

        /// <summary>
        /// The id of the process that started the process (WMI); 0 when it cannot be read.
        /// </summary>
        public static int GetParentId(this Process process)
        {
            return Convert.ToInt32(QueryProcess(process, "ParentProcessId") ?? 0);
        }

        /// <summary>
        /// True when the process has exited or cannot be asked.
        /// </summary>
        public static bool IsProcessDead(this Process process)
        {
            try
            {
                return process == null || process.HasExited;
            }
            catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is NotSupportedException)
            {
                return true;
            }
        }

        /// <summary>
        /// True when the process's name or command line names the program.
        /// </summary>
        public static bool IsRelatedProcessTo(this Process process, string name)
        {
            if (process.IsProcessDead() || string.IsNullOrEmpty(name))
            {
                return false;
            }
            return process.ProcessName.IndexOf(name, StringComparison.InvariantCultureIgnoreCase) >= 0
                   || process.GetCommandLine()?.IndexOf(name, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        private static object QueryProcess(Process process, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM Win32_Process WHERE ProcessId = {process.Id}"))
                using (var results = searcher.Get())
                {
                    return results.Cast<ManagementBaseObject>().Select(o => o[property]).FirstOrDefault();
                }
            }
            catch (Exception e) when (e is ManagementException || e is InvalidOperationException || e is PlatformNotSupportedException || e is System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }
    }
}
