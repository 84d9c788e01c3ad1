using System;
using System.ComponentModel;

namespace InstallerUI.ViewModel.Tree
{
    /// <summary>
    /// A node's mark about to change; setting Cancel keeps it.
    /// </summary>
    public class MarkChangingEventArgs : CancelEventArgs
    {
    }

    /// <summary>
    /// A node's mark that changed.
    /// </summary>
    public class MarkChangedEventArgs : EventArgs
    {
    }
}
