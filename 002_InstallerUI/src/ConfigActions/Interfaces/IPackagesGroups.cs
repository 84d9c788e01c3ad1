/*
 * Rebuilds node groups over an ICollection, so implementations may add or remove nodes.
 */
using InstallerUI.Graph;
using System.Collections.Generic;

namespace InstallerUI.ConfigActions.Interfaces
{
    public interface IPackagesGroups
    {
        void RecreateNodesInGroups(ICollection<Node> nodes);
    }
}
