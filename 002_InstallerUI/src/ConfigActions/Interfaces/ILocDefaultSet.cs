/*
 * Sets default component choices from LocDefaultSetData kept per string key. The interactive
 * method works on nodes for a chosen path with the preinstalled package ids. The silent method
 * works on the graph with current feature states and used-component flags.
 */
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerAPI.Enumeration;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions.Interfaces
{
    public interface ILocDefaultSet
   {
        Dictionary<string, LocDefaultSetData> Data { get; }

        void SetComponents(IEnumerable<Node> items, IEnumerable<string> preInstalledPackages, ChosenPath scenario);

        void SetComponentsSilentInstall(IMsiGraph graph, Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents);
   }
}
