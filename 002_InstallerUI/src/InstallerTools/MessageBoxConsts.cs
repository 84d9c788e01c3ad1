namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Win32 MessageBox style bits (winuser.h) that Burn passes in an error's UIHint.
    /// </summary>
    internal static class MessageBoxConsts
    {
        /// <summary>
        /// The bits that choose the buttons (MB_OK ... MB_CANCELTRYCONTINUE).
        /// </summary>
        public const int MB_TYPEMASK = 0x0000000F;
    }
}
