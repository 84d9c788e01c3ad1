/*
 * Delegate types for the mark-changing and mark-changed events of marked nodes.
 */
namespace InstallerUI.ViewModel.Tree
{
    public delegate void MarkChangingEventHandler(object sender, MarkChangingEventArgs e);

    public delegate void MarkChangedEventHandler(object sender, MarkChangedEventArgs e);
}
