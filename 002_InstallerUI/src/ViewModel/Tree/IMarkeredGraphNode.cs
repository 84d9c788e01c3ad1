/*
 * A graph node that checks a proposed mark change. Both methods take the proposed nullable value
 * and a related node, and return a bool.
 */
namespace InstallerUI.ViewModel.Tree
{
    // ReSharper disable once UnusedMemberInSuper.Global
    public interface IMarkeredGraphNode<T> : IGraphNode<T> where T : IGraphNode, IGraphNode<T>
    {
        bool ValidateChildNodeChangingValue(bool? newValue, T parentNode);

        bool ValidateParentNodeChangingValue(bool? newValue, T childNode);
    }
}
