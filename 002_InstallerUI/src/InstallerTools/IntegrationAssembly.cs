/*
 * COM interop declarations for querying an entry in an assembly cache.
 */
using System.Runtime.InteropServices;

namespace InstallerUI.src.InstallerTools
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    public interface IAssemblyCache
    {
        /// <summary>
        /// Placeholder methods keep the interface's slot order so QueryAssemblyInfo stays in the
        /// second slot; removing or moving one makes calls hit the wrong method.
        /// </summary>
        int Dummy1();

        /// <summary>
        /// PreserveSig hands back the HRESULT as an int instead of throwing on failure.
        /// </summary>
        [PreserveSig]
        int QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, ref ASSEMBLY_INFO assemblyInfo);

        int Dummy2();
        int Dummy3();
        int Dummy4();
    }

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
