/*
 * Holds a list of RenamePackagesData and applies it to graph nodes through RenameNodes.
 */
using InstallerUI.Graph;
using System.Collections.Generic;

namespace InstallerUI.ConfigActions.Interfaces
{
    public interface IRenamePackages
    {
        List<RenamePackagesData> Data { get; set; }

        void RenameNodes(IReadOnlyCollection<Node> nodes);
    }
}
