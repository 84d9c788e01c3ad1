/*
 * Checks features for incompatibility, once against an IMsiGraph with a two-level map of
 * IncompatibleFeatureAction values and once, for silent install, against plain package and
 * component flags.
 */
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation.Implementation;
using System.Collections.Generic;

namespace InstallerUI.ConfigActions.Interfaces
{
    internal interface IFeatureIncompatibleConfiguration
    {
        /// <summary>
        /// Keyed by string at both levels, giving one IncompatibleFeatureAction per inner key.
        /// </summary>
        Dictionary<string, Dictionary<string, IncompatibleFeatureAction>> ActionInfo { get; }

        void CheckGraph(IMsiGraph graph, Dictionary<string, Dictionary<string, IncompatibleFeatureAction>> actionInfo);

        void CheckSilentGraph(Dictionary<string, bool> actualPackages, Dictionary<string, Dictionary<string, bool>> usedComponents);
    }
}
