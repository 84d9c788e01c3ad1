namespace InstallerUI.ViewModel.Tree
{
    /// <summary>
    /// A tree node as the view sees it: its id, texts, view state and image.
    /// </summary>
    public interface INode : IIdentifiableObject, IHasTextContent, IHasViewProperties, IHasSpecificImage
    {
    }
}
