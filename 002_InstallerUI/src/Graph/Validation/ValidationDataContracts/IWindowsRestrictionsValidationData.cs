/*
 * Validation data for Windows restriction checks: the already installed features as a two-level
 * FeatureState map, plus a RelatedOperation per string key.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;

namespace InstallerUI.Graph.Validation.ValidationDataContracts
{
    public interface IWindowsRestrictionsValidationData : IValidationData
    {
        Dictionary<string, Dictionary<string, FeatureState>> AlreadyInstalledFeatures { get; }

        Dictionary<string, RelatedOperation> RelatedPackageOperations { get; }
    }
}
