/*
 * Combines INode with input and output link lists and adds four structural flags.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IGraphNode : INode, IHasInputLinks, IHasOutputLinks
    {
        bool IsRoot { get; }

        bool IsLeaf { get; }

        bool HasParent { get; }

        bool HasChildren { get; }
    }
}
