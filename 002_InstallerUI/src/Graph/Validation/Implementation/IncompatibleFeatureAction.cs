/*
 * None is 0, so it is the default value of any field of this type.
 */
namespace InstallerUI.Graph.Validation.Implementation
{
    public enum IncompatibleFeatureAction
    {
        None,
        UncheckedDefault
    }
}
