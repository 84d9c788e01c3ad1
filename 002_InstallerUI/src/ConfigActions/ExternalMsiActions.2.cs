/*
 * Loads a list of external MSI action records from configuration JSON; each record has an id, an
 * upgrade code, a path, an action and a rollback value. One constructor reads a literal string and
 * the other looks up the key External_msi_actions through the engine. Both replace the initial
 * empty list through an as-cast, so Data is null when the lookup yields no list.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;

namespace InstallerUI.src.ConfigActions
{
    public class ExternalMsiActionsData
    {
        public string Id { get; set; }
        public string UpgradeCode { get; set; }
        public string Path { get; set; }
        public string Action { get; set; }
        public string Rollback { get; set; }
    }

    public class ExternalMsiActions : ConfigActionsCommon
    {
        private Engine _engine;
        public List<ExternalMsiActionsData> Data = new List<ExternalMsiActionsData>();

        public ExternalMsiActions(string str)
        {
            var type = Data.GetType();
            Data = GetTest(str, type) as List<ExternalMsiActionsData>;
        }

        public ExternalMsiActions(Engine engine) : base(engine)
        {
            _engine = engine;
            var type = Data.GetType();
            Data = Get("External_msi_actions", type) as List<ExternalMsiActionsData>;
        }
    }
}
