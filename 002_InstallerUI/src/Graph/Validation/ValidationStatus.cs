/*
 * None is 0, so an unset status reads as None, not Success.
 */
namespace InstallerUI.Graph.Validation
{
    public enum ValidationStatus
    {
        None,
        Success,
        Error
    }
}
