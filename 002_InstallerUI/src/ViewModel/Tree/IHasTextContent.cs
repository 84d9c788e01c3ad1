/*
 * Settable display text and description for a node.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IHasTextContent
    {
        string Text { get; set; }

        string Description { get; set; }
    }
}
