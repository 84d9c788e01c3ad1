/*
 * Reads a list of service actions from the "External_service_actions" configuration entry and
 * stops each listed service whose On paths include the current install path. Only Stop is carried
 * out here; Start entries, and the Rollback value, which defaults to Start, are not acted on by
 * Do.
 */
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Various;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace InstallerUI.ConfigActions
{
    public class ExternalServiceActionsData
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("action")]
        public ServiceActions Action { get; set; }
        public string[] On { get; set; }
        [JsonProperty("rollback")]
        public ServiceActions Rollback { get; set; } = ServiceActions.Start;
    }

    public class ExternalServiceActions : ConfigActionsCommon, IExternalServiceActions
    {
        private IEngineWrapper _engine;

        public List<ExternalServiceActionsData> Data = new List<ExternalServiceActionsData>();

        /// <summary>
        /// Builds Data from a given string without an engine, so _engine stays unset.
        /// </summary>
        public ExternalServiceActions(string str)
        {
            Data = GetTest<List<ExternalServiceActionsData>>(str);
        }

        public ExternalServiceActions(IEngineWrapper engine)
            : base(engine)
        {
            _engine = engine;
            Data = Get<List<ExternalServiceActionsData>>("External_service_actions");
        }

        public void Do(ChosenPath currentPath)
        {
            // No configuration, or an empty list, means there is nothing to do.
            if (Data == null || Data.Count == 0)
            {
                return;
            }

            foreach (var serviceAction in Data)
            {
                switch (serviceAction.Action)
                {
                    case ServiceActions.Stop:
                        // Path names match case-insensitively, e.g. "remove" matches
                        // ChosenPath.Remove.
                        if (serviceAction.On.Any(x => x.Equals(currentPath.ToString(), System.StringComparison.InvariantCultureIgnoreCase)))
                        {
                            ServiceTools.TryStopService(_engine, serviceAction.Id);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
