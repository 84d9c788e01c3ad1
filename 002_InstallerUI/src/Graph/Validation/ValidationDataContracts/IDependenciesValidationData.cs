/*
 * Validation data for dependency checks: the chosen install path, the already installed features
 * as a two-level FeatureState map, and the node whose mark changed.
 */
using InstallerAPI.Enumeration;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;

namespace InstallerUI.Graph.Validation.ValidationDataContracts
{
    public interface IDependenciesValidationData : IValidationData
    {
        ChosenPath InstallChosenPath { get; }
        
        Dictionary<string, Dictionary<string, FeatureState>> AlreadyInstalledFeatures { get; }

        Node MarkChangedNode { get; }
    }
}
