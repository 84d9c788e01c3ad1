// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the library is not served here): the
// members 002 calls, handing on to Windows Forms' FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>
        /// The folder shown first, and the folder the user chose after ShowDialog returns true.
        /// </summary>
        public string SelectedPath { get; set; }

        /// <summary>
        /// True when the user chose a folder, false when the dialog was cancelled.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = SelectedPath })
            {
                var handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                if (dialog.ShowDialog(new OwnerWindow(handle)) != Forms.DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private sealed class OwnerWindow : Forms.IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
