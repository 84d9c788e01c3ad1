/*
 * Managed mirror of the native ASSEMBLY_INFO struct filled by QueryAssemblyInfo; field order and
 * types fix the marshalled layout.
 */
using System.Runtime.InteropServices;

namespace InstallerUI.InstallerTools
{
    public struct ASSEMBLY_INFO
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string currentAssemblyPath;
        public int cchBuf;
    }
}
