using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace InstallerUI.ModalWindows
{
    /// <summary>
    /// Helpers shared by the installer's windows.
    /// </summary>
    internal static class WindowTools
    {
        /// <summary>
        /// Gives the window the icon of the program that hosts the installer (the bundle).
        /// </summary>
        public static void SetDefaultIcon(this Window window)
        {
            using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName))
            {
                if (icon != null)
                {
                    window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }
    }
}
