/*
 * Joins the read and write sides and adds overloads taking IGraphNode<T>, so nodes can be linked
 * through the interface and not only as T.
 */
using System.Runtime.CompilerServices;

namespace InstallerUI.ViewModel.Tree
{
    public interface IGraphNode<T> : IContravariantGraphNode<T>, ICovariantGraphNode<T>, IGraphNode where T : IGraphNode, IGraphNode<T>
    {
        void AddParent(IGraphNode<T> node);

        void AddChild(IGraphNode<T> node);

        void RemoveParent(IGraphNode<T> node);

        void RemoveChild(IGraphNode<T> node);
    }
}
