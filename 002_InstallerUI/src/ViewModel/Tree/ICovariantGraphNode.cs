/*
 * Read side: parents and children as IEnumerable<T>, covariant ("out") since T is only returned.
 */
using System.Collections.Generic;

namespace InstallerUI.ViewModel.Tree
{
    public interface ICovariantGraphNode<out T> : IGraphNode where T : IGraphNode, IGraphNode<T>
    {
        IEnumerable<T> Parent { get; }

        IEnumerable<T> Children { get; }
    }
}
