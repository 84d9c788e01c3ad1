/*
 * An image path plus a flag for whether the image is shown.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IHasSpecificImage
    {
        bool ImageIsVisible { get; set; }

        string ImagePath { get; set; }
    }
}
