/*
 * Four settable view-state flags: expanded, selected, enabled and visible.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IHasViewProperties
    {
        bool IsExpanded { get; set; }

        bool IsSelected { get; set; }

        bool IsEnabled { get; set; }

        bool IsVisible { get; set; }
    }
}
