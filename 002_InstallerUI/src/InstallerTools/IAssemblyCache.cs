/*
 * COM binding to the global assembly cache's IAssemblyCache interface.
 */
using System.Runtime.InteropServices;

namespace InstallerUI.InstallerTools
{
    [ComImport]
    [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAssemblyCache
    {
        /// <summary>
        /// Keeps QueryAssemblyInfo in the second vtable slot; methods bind by order.
        /// </summary>
        int Dummy1();

        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing.
        /// </summary>
        [PreserveSig]
        int QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, ref ASSEMBLY_INFO assemblyInfo);

        int Dummy2();
        int Dummy3();
        int Dummy4();
    }
}
