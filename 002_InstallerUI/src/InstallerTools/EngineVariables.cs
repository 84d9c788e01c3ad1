/*
 * Holds engine variable names that the searches fill. Redist maps each known redistributable
 * package id to a variable named after it with a "_Version" suffix. The map is built once and
 * looked up without regard to case.
 */
using System;
using System.Collections.Generic;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Names of engine variables the bundle's searches fill.
    /// </summary>
    public static class EngineVariables
    {
        public static class Redist
        {
            /// <summary>
            /// Per redistributable package id, the variable holding the version found on the
            /// machine ("&lt;PackageId&gt;_Version"); for the 2008 redists "1" when found.
            /// </summary>
            public static IReadOnlyDictionary<string, string> Version { get; } = CreateVersion();

            public static bool TryGetVersion(string packageId, out string variableName)
            {
                variableName = null;
                // A null id returns false and a null name, because a dictionary lookup cannot take
                // a null key; an id not in the map also gives false.
                return packageId != null && Version.TryGetValue(packageId, out variableName);
            }

            private static IReadOnlyDictionary<string, string> CreateVersion()
            {
                // Only these ids get a variable; TryGetVersion returns false for any other
                // package.
                var ids = new[]
                {
                    RedistInformation.PackageId.Vs2008X86, RedistInformation.PackageId.Vs2008X64, RedistInformation.PackageId.Vs2010X86,
                    RedistInformation.PackageId.Vs2013X86, RedistInformation.PackageId.Vs2013X64, RedistInformation.PackageId.Vs2015X86,
                    RedistInformation.PackageId.Vs2015X64, RedistInformation.PackageId.Vs2017X86, RedistInformation.PackageId.Vs2017X64,
                    RedistInformation.PackageId.Vs2019X86, RedistInformation.PackageId.Vs2019X64, RedistInformation.PackageId.Vs2022X86,
                    RedistInformation.PackageId.Vs2022X64
                };
                // Keys compare case-insensitively under the invariant culture, so an id in lower
                // case still finds its variable, while the name keeps the casing of the listed id.
                var version = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var id in ids)
                {
                    // Indexer assignment tolerates an id listed twice: the later write wins, and
                    // both writes give the same name.
                    version[id] = id + "_Version";
                }
                return version;
            }
        }
    }
}
