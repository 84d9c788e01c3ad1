/*
 * A read-only string identifier.
 */
namespace InstallerUI.ViewModel.Tree
{
    public interface IIdentifiableObject
    {
        string Id { get; }
    }
}
