/*
 * Write side of a graph node: add and remove parents and children. T is contravariant ("in"), so
 * it appears only as an input.
 */
using InstallerUI.ViewModel.Tree;

namespace InstallerUI.ViewModel.Tree
{
    public interface IContravariantGraphNode<in T> : IGraphNode where T : IGraphNode, IGraphNode<T>
    {
        void AddParent(T node);

        void AddChild(T node);

        void RemoveParent(T node);

        void RemoveChild(T node);
    }
}
