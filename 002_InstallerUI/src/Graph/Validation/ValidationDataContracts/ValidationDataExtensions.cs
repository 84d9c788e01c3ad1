/*
 * Loads the inputs each validator reads into a validation data container, one extension method per
 * validator. Each entry is filed under the validation interface's type name and the matching
 * property name, e.g. ("IFreeSpaceValidationData", "InstallPath", path). Every method returns the
 * same container for chaining, and a null container makes the call a no-op that returns null.
 */
namespace InstallerUI.Graph.Validation.ValidationDataContracts
{
    using System.Collections.Generic;
    using InstallerAPI.Enumeration;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    public static class ValidationDataExtensions
    {
        /// <summary>
        /// repeatableFlow defaults to true and is stored as RepeatableValidation.
        /// </summary>
        public static IValidationDataContainer ImportFeatureIncompatibleValidationData(this IValidationDataContainer data, ChosenPath chosenPath, bool repeatableFlow = true)
        {
            data?.AddData(typeof(IFeatureIncompatibleValidationData).Name, nameof(IFeatureIncompatibleValidationData.RepeatableValidation), repeatableFlow);
            data?.AddData(typeof(IFeatureIncompatibleValidationData).Name, nameof(IFeatureIncompatibleValidationData.InstallChosenPath), chosenPath);
            return data;
        }

        public static IValidationDataContainer ImportFreeSpaceValidationData(this IValidationDataContainer data, string installPath, ChosenPath chosenPath)
        {
            data?.AddData(typeof(IFreeSpaceValidationData).Name, nameof(IFreeSpaceValidationData.InstallPath), installPath);
            data?.AddData(typeof(IFreeSpaceValidationData).Name, nameof(IFreeSpaceValidationData.InstallChosenPath), chosenPath);
            return data;
        }

        public static IValidationDataContainer ImportWindowsRestrictionsValidationData(this IValidationDataContainer data, Dictionary<string, RelatedOperation> relatedPackageOperations, Dictionary<string,
            Dictionary<string, FeatureState>> alreadyInstalledFeatures)
        {
            data?.AddData(typeof(IWindowsRestrictionsValidationData).Name, nameof(IWindowsRestrictionsValidationData.RelatedPackageOperations), relatedPackageOperations);
            data?.AddData(typeof(IWindowsRestrictionsValidationData).Name, nameof(IWindowsRestrictionsValidationData.AlreadyInstalledFeatures), alreadyInstalledFeatures);
            return data;
        }

        /// <summary>
        /// Only the changed node is required. chosenPath defaults to UnknownPath and
        /// alreadyInstalledFeatures to null, and both are still passed to AddData at their
        /// defaults.
        /// </summary>
        public static IValidationDataContainer ImportDependenciesValidationData(this IValidationDataContainer data, Node markChangedNode, ChosenPath chosenPath = ChosenPath.UnknownPath,
            Dictionary<string, Dictionary<string, FeatureState>> alreadyInstalledFeatures = null)
        {
            data?.AddData(typeof(IDependenciesValidationData).Name, nameof(IDependenciesValidationData.MarkChangedNode), markChangedNode);
            data?.AddData(typeof(IDependenciesValidationData).Name, nameof(IDependenciesValidationData.InstallChosenPath), chosenPath);
            data?.AddData(typeof(IDependenciesValidationData).Name, nameof(IDependenciesValidationData.AlreadyInstalledFeatures), alreadyInstalledFeatures);
            return data;
        }
    }
}
