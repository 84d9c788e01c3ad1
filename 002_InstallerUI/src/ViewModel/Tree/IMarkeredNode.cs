/*
 * A marked node that exposes MarkChanging and MarkChanged events.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IMarkeredNode : IMarkedNode, INode
    {
        event MarkChangingEventHandler MarkChanging;

        event MarkChangedEventHandler MarkChanged;
    }
}
