/*
 * Replaces the displayed title and description of package nodes with values from the
 * "Rename_Packages" configuration entry. Each entry names a package by Id, and RenameNodes applies
 * it to the matching top-level nodes it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InstallerAPI.Common;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions
{
    public class RenamePackagesData
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }

    public class RenamePackages : ConfigActionsCommon, IRenamePackages
    {
        public List<RenamePackagesData> Data { get; set; } = new List<RenamePackagesData>();

        public RenamePackages(string str)
        {
            Data = GetTest<List<RenamePackagesData>>(str);
        }

        public RenamePackages(IEngineWrapper engine)
            : base(engine)
        {
            Data = Get<List<RenamePackagesData>>("Rename_Packages");
        }

        /// <summary>
        /// Only the first rename entry whose Id matches a package node's package, case-sensitively,
        /// is applied. It replaces both title and description.
        /// </summary>
        public void RenameNodes(IReadOnlyCollection<Node> nodes)
        {
            // No configuration means every node keeps its text.
            if (Data == null)
            {
                return;
            }
            foreach (var highLevelItem in nodes)
            {
                // Example: an entry with Id "Core" matches PackageId "Core" but not "core".
                var item = Data.FirstOrDefault(r => r.Id.Equals(highLevelItem.FeatureData.PackageId, StringComparison.InvariantCulture));
                if (item == null)
                {
                    continue;
                }
                Engine.Log(LogLevel.Standard, string.Format("Renaming title {0} to {1}. And description {2} to {3} ", highLevelItem.Text, item.Title, highLevelItem.Description, item.Description));
                // Both values are replaced even when the entry leaves one of them null or empty.
                highLevelItem.Text = item.Title;
                highLevelItem.Description = item.Description;
            }
        }
    }
}
