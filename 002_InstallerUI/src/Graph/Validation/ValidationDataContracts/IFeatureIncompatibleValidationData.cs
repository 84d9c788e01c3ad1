/*
 * Validation data for feature incompatibility that adds only the chosen install path.
 */
using InstallerAPI.Enumeration;

namespace InstallerUI.Graph.Validation.ValidationDataContracts
{
// ReSharper disable UnusedMemberInSuper.Global
    internal interface IFeatureIncompatibleValidationData : IValidationData
    {
        ChosenPath InstallChosenPath { get; }
    }
}
