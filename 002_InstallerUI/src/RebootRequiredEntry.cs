/*
 * Ensures that an Uninstall registry key named after the bundle id plus ".RebootRequired" exists.
 * It then registers a RunOnce command that deletes that key when Windows next processes RunOnce.
 * CreateRunOnceTask opens or creates the key, builds a reg delete command for the registry view
 * the key lives in, and adds it unless a value of that name exists.
 */
using InstallerAPI.Common;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;

namespace InstallerUI
{
    class RebootRequiredEntry
    {
        private readonly string _bundleId;
        private readonly IEngineWrapper _engine;
        internal const string EntryExtKey = ".RebootRequired";

        public RebootRequiredEntry(string bundleId, IEngineWrapper engine)
        {
            _bundleId = bundleId;
            _engine = engine;
        }

        internal void CreateRunOnceTask()
        {
            // Throws when the key could neither be opened nor created.
            RegistryKey rebootKey = CreateRebootRequiredEntry();
            if (rebootKey == null)
            {
                throw new InvalidOperationException("Failed to open or create a registry key for RebootRequired.");
            }
            _engine.Log(LogLevel.Verbose, "No .RebootRequired value but run once is required. Creating it.");
            using (rebootKey)
            {
                string rebootValueName = GetRebootRequiredEntryName();
                // Passing the key's own view to reg.exe makes the delete target the same 32-bit or
                // 64-bit location. The name and view are read before the using block disposes the
                // key.
                string bit = rebootKey.View == RegistryView.Registry32 ? "32" : "64";
                // For a key opened in the 32-bit view this yields "reg delete <full key name> /f
                // /reg:32"; /f suppresses reg's confirmation prompt.
                string command = string.Concat("reg delete ", rebootKey.Name, " /f /reg:", bit);
                CreateRunOnceTask(rebootValueName, command);
            }
        }

        private string GetRebootRequiredEntryPath()
        {
            return "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + GetRebootRequiredEntryName();
        }

        private string GetRebootRequiredEntryName()
        {
            return _bundleId + EntryExtKey;
        }

        private RegistryKey CreateRebootRequiredEntry()
        {
            string rebootEntryPath = GetRebootRequiredEntryPath();
            // Tries the default view, then the 32-bit view, and creates the key only if both
            // lookups return null.
            RegistryKey rebootKey = 
                RegistryHelpers.GetRegistryKey(rebootEntryPath, true)
                ?? RegistryHelpers.GetRegistryKey32(rebootEntryPath, true);
            if (rebootKey != null)
            {
                return rebootKey;
            }
            _engine.Log(LogLevel.Verbose, "No .RebootRequired path but reboot is required. Creating it.");
            return RegistryHelpers.CreateRegistryKey(rebootEntryPath);
        }

        private static bool CheckRunOnceTaskInitiated(string keyName)
        {
            object runOnceValue = RegistryHelpers.GetRegistryValue("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", keyName);
            return runOnceValue != null;
        }

        private static void CreateRunOnceTask(string key, string command)
        {
            // An existing RunOnce value of this name is left untouched, so repeated calls neither
            // overwrite nor duplicate the command.
            if (CheckRunOnceTaskInitiated(key))
                return;

            RegistryHelpers.SetStringValueRegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", key, command);
        }
    }
}
