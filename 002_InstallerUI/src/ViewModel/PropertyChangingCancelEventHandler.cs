/*
 * Handler signature taking PropertyChangingCancelEventArgs of T.
 */
namespace InstallerUI.ViewModel
{
    public delegate void PropertyChangingCancelEventHandler<T>(object sender, PropertyChangingCancelEventArgs<T> e);
}
