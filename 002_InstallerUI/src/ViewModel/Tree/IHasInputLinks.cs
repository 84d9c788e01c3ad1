/*
 * Incoming links as a mutable IList of untyped IGraphNode.
 */
using System.Collections.Generic;

namespace InstallerUI.ViewModel.Tree
{
    public interface IHasInputLinks
    {
        IList<IGraphNode> InputLinks { get; }
    }
}
