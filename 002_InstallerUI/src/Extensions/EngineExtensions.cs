/*
 * Convenience calls on the engine wrapper: key checks, conditional writes, main-package detection,
 * and an integer read that seeds a missing variable first. Install folder reads and writes go
 * through the InstallFolderManager service obtained from Mef. When Mef returns no manager, the
 * getters return null and the setters do nothing.
 */
using System;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Graph;
using InstallerUI.InstallerTools;
using EngineVariablesExtensions = InstallerUI.InstallerTools.EngineVariablesExtensions;

namespace InstallerUI.Extensions
{
    internal static class EngineExtensions
    {
        public static bool ContainsAndEqual(this IEngineWrapper engine, string key, string expectedValue)
        {
            // The comparison ignores case with the invariant culture, so "TRUE" matches "true".
            return engine.Contains(key) && engine[key].Equals(expectedValue, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Only a variable that already exists is overwritten; a missing key stays missing.
        /// </summary>
        public static void AddIfContains(this IEngineWrapper engine, string key, string value)
        {
            if (engine.Contains(key))
            {
                engine[key] = value;
            }
        }

        public static string GetInstallFolder(this IEngineWrapper engine)
        {
            return Mef.GetService<EngineVariablesExtensions.InstallFolderManager>()?.GetActualValue(engine);
        }

        public static string GetInstallFolder(this IEngineWrapper engine, string packageId, string defaultPath = null)
        {
            return Mef.GetService<EngineVariablesExtensions.InstallFolderManager>()?.GetActualValue(engine, packageId, defaultPath);
        }

        public static void SetInstallFolder(this IEngineWrapper engine, string path)
        {
            Mef.GetService<EngineVariablesExtensions.InstallFolderManager>()?.Set(path, engine);
        }

        public static void SetInstallFolder(this IEngineWrapper engine, string path, string packageId)
        {
            Mef.GetService<EngineVariablesExtensions.InstallFolderManager>()?.Set(path, engine, packageId);
        }

        public static bool IsMainPackage(this IEngineWrapper engine, string packageId)
        {
            // A package counts as main when the engine variable named by its id holds "1". A null
            // id or a missing variable gives false.
            const string connectorValueTrue = "1";
            return (packageId != null)
                && engine.Contains(packageId)
                && StringComparer.InvariantCultureIgnoreCase.Equals(connectorValueTrue, engine[packageId]);
        }

        public static int GetOrSetIntValue(this IEngineWrapper engine, string variableName, int defaultValue = 0,
            ICommandLine cmdline = null)
        {
            // A missing variable is first stored, taken from the command line when it has the key,
            // otherwise from defaultValue as text. For example, defaultValue 5 with no
            // command-line entry stores "5" before parsing.
            if (!engine.Contains(variableName))
            {
                engine[variableName] = cmdline?.ContainsKey(variableName) == true ? cmdline[variableName] : $"{defaultValue}";
            }
            return engine[variableName].ParseInt(defaultValue);
        }
    }
}
