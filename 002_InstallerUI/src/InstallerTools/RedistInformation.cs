/*
 * Holds fixed reference data for Visual C++ redistributables: for each release and architecture, a
 * GUID-format identifier string, a readable description and a version string, plus, for 2008, the
 * side-by-side assembly identities and the DLL files expected under each. The nested PackageId
 * class supplies package identifier strings built from shared prefixes at compile time.
 */
using System.Collections.Generic;

namespace InstallerUI.InstallerTools
{
    public static class RedistInformation
    {
        // Visual Studio 2008

        public const string VS2008_x86 = "{DE2C306F-A067-38EF-B86C-03DE4B0312F9}";
        public const string VS2008_x86_desc = "Visual Studio 2008 x86 redistributable files";
        public const string VS2008_x86_ver = "9.0.30729.6161";

        /// <summary>
        /// Each key is a full assembly identity string (name, version, type, processorArchitecture,
        /// publicKeyToken) whose version matches VS2008_x86_ver; the value lists the DLL file names
        /// that belong to that assembly.
        /// </summary>
        public static Dictionary<string, List<string>> VS2008_x86_WinSxsNames = new()
        {
            { "Microsoft.VC90.CRT,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"msvcm90.dll", "msvcp90.dll", "msvcr90.dll"}},
            { "Microsoft.VC90.ATL,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"ATL90.dll"}},
            { "Microsoft.VC90.MFC,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"mfc90.dll", "mfc90u.dll", "mfcm90.dll", "mfcm90u.dll"}}
        };

        public const string VS2008_x64 = "{FDA45DDF-8E17-336F-A3ED-356B7B7C688A}";
        public const string VS2008_x64_desc = "Visual Studio 2008 x64 redistributable files";
        public const string VS2008_x64_ver = "9.0.30729.6161";

        /// <summary>
        /// Same three assemblies and file lists as the x86 table, differing only in
        /// processorArchitecture set to amd64.
        /// </summary>
        public static Dictionary<string, List<string>> VS2008_x64_WinSxsNames = new()
        {
            { "Microsoft.VC90.CRT,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"msvcm90.dll", "msvcp90.dll", "msvcr90.dll"}},
            { "Microsoft.VC90.ATL,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"ATL90.dll"}},
            { "Microsoft.VC90.MFC,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"", new List<string> {"mfc90.dll", "mfc90u.dll", "mfcm90.dll", "mfcm90u.dll"}}
        };

        public const string VS2010_x86 = "{1F4F1D2A-D9DA-32CF-9909-48485DA06DD5}";
        public const string VS2010_x86_desc = "Visual Studio 2010 x86 redistributable files";
        public const string VS2010_x86_ver = "10.0.40219";

        public static class PackageId
        {
            /// <summary>
            /// Private prefixes used only to compose the public ids below; because they are const,
            /// the interpolated strings are joined at compile time, so Vs2013X64 becomes
            /// "Vcredist_x64_vc2013".
            /// </summary>
            private const string VcRedistX86Template = "Vcredist_x86_vc";
            private const string VcRedistX64Template = "Vcredist_x64_vc";

            /// <summary>
            /// The 2008 ids do not use the prefixes and carry no year suffix, so they do not start
            /// with "Vcredist_x86_vc" or "Vcredist_x64_vc".
            /// </summary>
            public const string Vs2008X86 = "Vcredist_x86";
            public const string Vs2008X64 = "Vcredist_x64";

            public const string Vs2010X86 = $"{VcRedistX86Template}2010";

            public const string Vs2013X86 = $"{VcRedistX86Template}2013";
            public const string Vs2013X64 = $"{VcRedistX64Template}2013";

            public const string Vs2015X86 = $"{VcRedistX86Template}2015";
            public const string Vs2015X64 = $"{VcRedistX64Template}2015";

            public const string Vs2017X86 = $"{VcRedistX86Template}2017";
            public const string Vs2017X64 = $"{VcRedistX64Template}2017";

            public const string Vs2019X86 = $"{VcRedistX86Template}2019";
            public const string Vs2019X64 = $"{VcRedistX64Template}2019";

            public const string Vs2022X86 = $"{VcRedistX86Template}2022";
            public const string Vs2022X64 = $"{VcRedistX64Template}2022";
        }
    }
}
