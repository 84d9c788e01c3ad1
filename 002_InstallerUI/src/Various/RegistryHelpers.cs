/*
 * Reads, writes and deletes registry values under HKEY_LOCAL_MACHINE; the public methods only
 * choose the registry view and hand off to OpenKey, CreateKey, GetValue and SetValue. Access, I/O,
 * security and argument errors never leave these helpers: opening gives null, writing gives false
 * and deleting logs through the engine. The keys returned by GetRegistryKey, GetRegistryKey32 and
 * CreateRegistryKey are open handles the caller must dispose; the other methods dispose their own.
 */
using System;
using System.IO;
using System.Security;
using InstallerAPI.Common;
using Microsoft.Win32;

namespace InstallerUI.Various
{
    /// <summary>
    /// Keys and values under HKEY_LOCAL_MACHINE. The plain methods use the machine's own view
    /// (64-bit on a 64-bit Windows), the *32 ones the 32-bit view (WOW6432Node).
    /// </summary>
    internal static class RegistryHelpers
    {
        /// <summary>
        /// On a 32-bit Windows only the 32-bit view exists; on 64-bit the 64-bit view is named
        /// explicitly, so even a 32-bit process reaches the native keys instead of being redirected
        /// to WOW6432Node.
        /// </summary>
        private static RegistryView DefaultView => Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

        /// <summary>
        /// The key, or null when it does not exist or cannot be opened.
        /// </summary>
        public static RegistryKey GetRegistryKey(string path, bool writable = false)
        {
            return OpenKey(DefaultView, path, writable);
        }

        public static RegistryKey GetRegistryKey32(string path, bool writable = false)
        {
            return OpenKey(RegistryView.Registry32, path, writable);
        }

        /// <summary>
        /// Opens the key for writing, creating it and its missing parents; null when that fails.
        /// </summary>
        public static RegistryKey CreateRegistryKey(string path)
        {
            return CreateKey(DefaultView, path);
        }

        public static object GetRegistryValue(string path, string name)
        {
            return GetValue(DefaultView, path, name);
        }

        public static object GetRegistryValue32(string path, string name)
        {
            return GetValue(RegistryView.Registry32, path, name);
        }

        /// <summary>
        /// Missing keys are created on the way, so writing to a new path succeeds whenever the
        /// process may write under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool SetStringValueRegistryKey(string path, string name, string value)
        {
            return SetValue(DefaultView, path, name, value, RegistryValueKind.String);
        }

        public static bool SetStringValueRegistryKey32(string path, string name, string value)
        {
            return SetValue(RegistryView.Registry32, path, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Deletes the value in the machine's view, or in the 32-bit view when view32 is set; a
        /// missing value is not an error.
        /// </summary>
        public static void DeleteRegistryValue(IEngineWrapper engine, string path, string name, bool view32)
        {
            try
            {
                // Opened writable because DeleteValue needs write access; when that open fails,
                // key is null.
                using (var key = OpenKey(view32 ? RegistryView.Registry32 : DefaultView, path, true))
                {
                    // A key that is missing or could not be opened, and a value that is absent,
                    // all end here without logging.
                    if (key?.GetValue(name) == null)
                    {
                        return;
                    }
                    // false tells DeleteValue not to throw if the value vanished since the check
                    // above.
                    key.DeleteValue(name, false);
                    engine?.LogVerbose($"Registry value {path}\\{name} deleted.");
                }
            }
            catch (Exception e) when (IsRegistryError(e))
            {
                // With a null engine the error is swallowed without a trace.
                engine?.LogError($"[{nameof(DeleteRegistryValue)}]: {path}\\{name}: {e.Message}");
            }
        }

        private static RegistryKey OpenKey(RegistryView view, string path, bool writable)
        {
            try
            {
                // The subkey returned below has its own handle, so disposing the base key here
                // does not close it.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // Trailing backslashes are removed, so SOFTWARE\App\ opens SOFTWARE\App, and
                    // OpenSubKey gives null for an absent key. A null path throws
                    // NullReferenceException, which the filter does not catch.
                    return root.OpenSubKey(path.TrimEnd('\\'), writable);
                }
            }
            catch (Exception e) when (IsRegistryError(e))
            {
                return null;
            }
        }

        private static RegistryKey CreateKey(RegistryView view, string path)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // Opens the key writable, creating each missing level; an existing key is
                    // opened as it is.
                    return root.CreateSubKey(path.TrimEnd('\\'), true);
                }
            }
            catch (Exception e) when (IsRegistryError(e))
            {
                return null;
            }
        }

        private static object GetValue(RegistryView view, string path, string name)
        {
            using (var key = OpenKey(view, path, false))
            {
                // A missing key and a missing value both give null, so callers cannot tell them
                // apart.
                return key?.GetValue(name);
            }
        }

        private static bool SetValue(RegistryView view, string path, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (var key = CreateKey(view, path))
                {
                    // CreateKey has already turned a failure to create or open into null.
                    if (key == null)
                    {
                        return false;
                    }
                    // A null value throws ArgumentNullException, which is an ArgumentException, so
                    // it ends as false below.
                    key.SetValue(name, value, kind);
                    return true;
                }
            }
            catch (Exception e) when (IsRegistryError(e))
            {
                return false;
            }
        }

        private static bool IsRegistryError(Exception e)
        {
            // Any other exception type, such as NullReferenceException, propagates to the caller.
            return e is SecurityException || e is UnauthorizedAccessException || e is IOException || e is ArgumentException;
        }
    }
}
