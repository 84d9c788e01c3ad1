/*
 * IsChecked and DefaultChecked are nullable, allowing a third state besides true and false.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IMarkedNode : INode
    {
        bool? IsChecked { get; set; }

        bool IsThreeState { get; }

        bool? DefaultChecked { get; }
    }
}
