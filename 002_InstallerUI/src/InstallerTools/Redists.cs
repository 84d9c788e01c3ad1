using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using InstallerAPI.Common;
using InstallerUI.Extensions;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Checks of the Visual C++ 2008 redistributables in the side-by-side store (WinSxS), which
    /// the bundle's registry search cannot see: their product may be registered while the
    /// assemblies are gone.
    /// </summary>
    internal static class Redists
    {
        /// <summary>
        /// Where the bundle's search found a 2008 redist ("1") but its assemblies are missing, sets
        /// the variable to "0" so that the redist is installed again.
        /// </summary>
        public static void CheckAllPreinstalledRedists(IEngineWrapper engine)
        {
            var x86 = EngineVariables.Redist.Version[RedistInformation.PackageId.Vs2008X86];
            if (engine.ContainsAndEqual(x86, "1") && !CheckPreinstalled2008X86(engine))
            {
                engine.LogVerbose($"{RedistInformation.VS2008_x86_desc} are registered but missing.");
                engine[x86] = "0";
            }
            var x64 = EngineVariables.Redist.Version[RedistInformation.PackageId.Vs2008X64];
            if (engine.ContainsAndEqual(x64, "1") && !CheckPreinstalled2008X64(engine))
            {
                engine.LogVerbose($"{RedistInformation.VS2008_x64_desc} are registered but missing.");
                engine[x64] = "0";
            }
        }

        public static bool CheckPreinstalled2008X86(IEngineWrapper engine)
        {
            return CheckWinSxs(engine, RedistInformation.VS2008_x86_WinSxsNames);
        }

        public static bool CheckPreinstalled2008X64(IEngineWrapper engine)
        {
            return CheckWinSxs(engine, RedistInformation.VS2008_x64_WinSxsNames);
        }

        /// <summary>
        /// True when every assembly is installed in the side-by-side store (sxs.dll
        /// CreateAssemblyCache, IAssemblyCache.QueryAssemblyInfo).
        /// </summary>
        private static bool CheckWinSxs(IEngineWrapper engine, Dictionary<string, List<string>> assemblies)
        {
            try
            {
                if (CreateAssemblyCache(out var cache, 0) != 0 || cache == null)
                {
                    return false;
                }
                foreach (var assembly in assemblies.Keys)
                {
                    var info = new ASSEMBLY_INFO { cbAssemblyInfo = Marshal.SizeOf(typeof(ASSEMBLY_INFO)) };
                    var result = cache.QueryAssemblyInfo(QUERYASMINFO_FLAG_VALIDATE, assembly, ref info);
                    if (result != 0)
                    {
                        engine.LogVerbose($"Assembly {assembly} is not installed: 0x{result:X8}.");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is COMException)
            {
                engine.LogVerbose($"[{nameof(CheckWinSxs)}]: {e.Message}");
                return false;
            }
        }

        private const int QUERYASMINFO_FLAG_VALIDATE = 1;

        [DllImport("sxs.dll", PreserveSig = true)]
        private static extern int CreateAssemblyCache(out IAssemblyCache cache, int reserved);
    }
}
