/*
 * Holds HiddenPackagesData and applies it to a read-only collection of graph nodes through
 * HideNodes.
 */
using InstallerUI.Graph;
using System.Collections.Generic;

namespace InstallerUI.ConfigActions.Interfaces
{
    public interface IHiddenPackages
    {
        HiddenPackagesData Data { get; set; }

        void HideNodes(IReadOnlyCollection<Node> nodes);
    }
}
