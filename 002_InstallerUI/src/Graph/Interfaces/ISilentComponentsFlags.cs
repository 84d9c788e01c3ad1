/*
 * Builds a single string from the given nodes through GenerateDiff.
 */
using System.Collections.Generic;

namespace InstallerUI.Graph.Interfaces
{
    internal interface ISilentComponentsFlags
    {
        string GenerateDiff(IEnumerable<Node> nodes);
    }
}
