/*
 * Declares P/Invoke entry points of the Windows Installer library for reading an MSI database. The
 * usual order is MsiOpenDatabase, MsiDatabaseOpenView with an SQL query, MsiViewExecute, repeated
 * MsiViewFetch, and field reads from each record. Then MsiViewClose runs, and each handle is
 * released with MsiCloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

namespace WindowsInstaller
{
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    internal sealed class MsiInterop
    {
        /// <summary>
        /// Resolved by the loader as msi.dll.
        /// </summary>
        private const string MSI_LIB = "msi";

        [DllImport(MSI_LIB, EntryPoint = "MsiCloseHandle")]
        public static extern MsiError MsiCloseHandle(int handle);

        /// <summary>
        /// Returns a record handle with count fields, or zero on failure.
        /// </summary>
        [DllImport(MSI_LIB, EntryPoint = "MsiCreateRecord")]
        public static extern int MsiCreateRecord(UInt32 count);

        [DllImport(MSI_LIB, EntryPoint = "MsiDatabaseOpenView", CharSet = CharSet.Auto)]
        public static extern MsiError MsiDatabaseOpenView(int database, string query, out int view);

        [DllImport(MSI_LIB, EntryPoint = "MsiOpenDatabase", CharSet = CharSet.Auto)]
        public static extern MsiError MsiOpenDatabase(string path, MsiDbPersistMode persist, out int handle);

        [DllImport(MSI_LIB, EntryPoint = "MsiRecordGetFieldCount", CharSet = CharSet.Auto)]
        public static extern uint MsiRecordGetFieldCount(int record);

        /// <summary>
        /// valueSize is in and out: it goes in as the buffer size in characters and comes back as
        /// the string length; a too small buffer returns a more-data error with the needed length.
        /// </summary>
        [DllImport(MSI_LIB, EntryPoint = "MsiRecordGetString", CharSet = CharSet.Auto)]
        public static extern MsiError MsiRecordGetString(int record, UInt32 field, StringBuilder value, ref UInt32 valueSize);

        [DllImport(MSI_LIB, EntryPoint = "MsiViewClose", CharSet = CharSet.Auto)]
        public static extern MsiError MsiViewClose(int view);

        [DllImport(MSI_LIB, EntryPoint = "MsiViewExecute", CharSet = CharSet.Auto)]
        public static extern MsiError MsiViewExecute(int view, int record);

        /// <summary>
        /// record receives a new handle that the caller must close; a no-more-items result ends the
        /// fetch loop.
        /// </summary>
        [DllImport(MSI_LIB, EntryPoint = "MsiViewFetch", CharSet = CharSet.Auto)]
        public static extern MsiError MsiViewFetch(int view, ref int record);

        [DllImport(MSI_LIB, EntryPoint = "MsiViewGetColumnInfo", CharSet = CharSet.Auto)]
        public static extern MsiError MsiViewGetColumnInfo(int view, MsiColInfoType type, out int record);
    }
}
