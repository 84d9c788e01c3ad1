/*
 * Holds a list of external package entries, each with string Id, UpgradeCode, Path, Action and
 * Rollback fields. The list is read from a given string through GetTest or, with an engine,
 * through Get under "External_msi_actions".
 */
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions
{
    public class ExternalMsiActionsData
    {
        public string Id { get; set; }
        public string UpgradeCode { get; set; }
        public string Path { get; set; }
        public string Action { get; set; }
        public string Rollback { get; set; }
    }

    public sealed class ExternalMsiActions : ConfigActionsCommon, IExternalMsiActions
    {
        /// <summary>
        /// Filled only in a constructor; nothing here validates the entries.
        /// </summary>
        public List<ExternalMsiActionsData> Data { get; set; }

        public ExternalMsiActions(string str)
        {
            Data = GetTest<List<ExternalMsiActionsData>>(str);
        }

        public ExternalMsiActions(IEngineWrapper engine) : base(engine)
        {
            Data = Get<List<ExternalMsiActionsData>>("External_msi_actions");
        }
    }
}
