/*
 * Declares the Win32 MoveFileEx call, used here to schedule files and folders for deletion at the
 * next restart.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace InstallerTools
{
    public static class NativeMethods
    {
        /// <summary>
        /// The values mirror the Win32 MOVEFILE_* constants and can be combined bitwise.
        /// </summary>
        public enum MoveFileFlags
        {
            None = 0x0,
            ReplaceExisting = 0x1,
            CopyAllowed = 0x2,
            DelayUntilReboot = 0x4,
            WriteThrough = 0x8,
            MoveReplaceExisting = 0x10,
            FailIfNotTrackable = 0x20
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the cause when the call returns
        /// false.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName,
            MoveFileFlags dwFlags);
    }
}
