namespace InstallerUI.src.InstallerTools
{
    using System.Collections.Generic;

    /// <summary>
    /// Structure for storing Redistictributha package information
    /// </summary>
    public static class RedistInformation
    {
        /// <summary>
        /// GUID for identifying Pack 1 for VS2008 x86 
        /// </summary>
        public const string VS2008_x86 = "{DE2C306F-A067-38EF-B86C-03DE4B0312F9}";

        /// <summary>
        /// ID for VS2008 x86 Package
        /// </summary>
        public const string VS2008_x86_id = "Vcredist_x86";

        /// <summary>
        /// Description for VS2008 x86 Package
        /// </summary>
        public const string VS2008_x86_desc = "Visual Studio 2008 x86 redistributable files";

        /// <summary>
        /// Version for VS2008 x86 Package
        /// </summary>
        public const string VS2008_x86_ver = "9.0.30729.6161";

        /// <summary>
        /// Dictionary of WinSxS Assembly names for VS2008 x86 Package
        /// </summary>
        public static Dictionary<string, List<string>> VS2008_x86_WinSxsNames = new Dictionary<string, List<string>>()
        {
            {
                "Microsoft.VC90.CRT,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                    "msvcm90.dll",
                    "msvcp90.dll",
                    "msvcr90.dll"
                }
            },
            {
                "Microsoft.VC90.ATL,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                    "ATL90.dll"
                }
            },
            {
                "Microsoft.VC90.MFC,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"x86\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                    "mfc90.dll",
                    "mfc90u.dll",
                    "mfcm90.dll",
                    "mfcm90u.dll"
                }
            }
        };

        /// <summary>
        /// GUID for identifying Pack 2 for VS2008 x64 
        /// </summary>
        public const string VS2008_x64 = "{FDA45DDF-8E17-336F-A3ED-356B7B7C688A}";

        /// <summary>
        /// ID for VS2008 x64 Package
        /// </summary>
        public const string VS2008_x64_id = "Vcredist_x64";

        /// <summary>
        /// Description for VS2008 x64 Package
        /// </summary>
        public const string VS2008_x64_desc = "Visual Studio 2008 x64 redistributable files";

        /// <summary>
        /// Version for VS2008 x64 Package
        /// </summary>
        public const string VS2008_x64_ver = "9.0.30729.6161";

        /// <summary>
        /// Dictionary of WinSxS Assembly names for VS2008 x64 Package
        /// </summary>
        public static Dictionary<string, List<string>> VS2008_x64_WinSxsNames = new Dictionary<string, List<string>>()
        {
            {
                "Microsoft.VC90.CRT,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                    "msvcm90.dll",
                    "msvcp90.dll",
                    "msvcr90.dll"
                }
            },
            {
                "Microsoft.VC90.ATL,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                    "ATL90.dll"
                }
            },
            {
                "Microsoft.VC90.MFC,version=\"9.0.30729.6161\",type=\"win32\",processorArchitecture=\"amd64\",publicKeyToken=\"1fc8b3b9a1e18e3b\"",
                new List<string>()
                {
                     "mfc90.dll",
                    "mfc90u.dll",
                    "mfcm90.dll",
                    "mfcm90u.dll"
                }
            }
        };

        /// <summary>
        /// GUID for identifying Pack 3 for VS2010 x86 
        /// </summary>
        public const string VS2010_x86 = "{1F4F1D2A-D9DA-32CF-9909-48485DA06DD5}";

        /// <summary>
        /// Description for VS2010 x86 Package
        /// </summary>
        public const string VS2010_x86_desc = "Visual Studio 2010 x86 redistributable files";

        /// <summary>
        /// Version for VS2010 x86 Package
        /// </summary>
        public const string VS2010_x86_ver = "10.0.40219";
    }
}
