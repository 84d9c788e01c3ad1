using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace InstallerUI.src.ConfigActions
{
    public class ConfigActionsCommon
    {
        private readonly Engine _engine;

        /// <summary>
        /// Leaves _engine null, so only GetTest can be used from this constructor; Get needs the
        /// engine one.
        /// </summary>
        public ConfigActionsCommon()
        {
        }

        public ConfigActionsCommon(Engine engine)
        {
            _engine = engine;
        }

        protected virtual object GetTest(string param, Type type)
        {
            var jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject(param, type);
            return jsonObject;
        }

        /// <summary>
        /// Returns null when the engine has no such string variable, or when the JSON fails to
        /// deserialize. The exception is logged, not rethrown.
        /// </summary>
        protected virtual object Get(string param, Type type)
        {
            _engine.Log(LogLevel.Verbose, String.Format("Checking {0}", param));
            if (!_engine.StringVariables.Contains(param))
            {
                _engine.Log(LogLevel.Verbose, String.Format("No such configuration value: {0}", param));
                return null;
            }
            object obj = null;
            // The raw variable value is written to the log at verbose level.
            _engine.Log(LogLevel.Verbose, String.Format("Configuration value: {0}", _engine.StringVariables[param]));
            try
            {
                obj = JsonConvert.DeserializeObject(_engine.StringVariables[param], type);
            }
            catch (Exception ex)
            {
                _engine.Log(LogLevel.Verbose, String.Format("Error occured while deserialize - {0}. Message:{1}", _engine.StringVariables[param], ex.Message));
            }

            return obj;
        }
    }

    public class CmdLineAddData
    {
        [JsonProperty("flags")]
        public Dictionary<string,string> Flags { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    }

    public class CmdLineAdd : ConfigActionsCommon
    {
        private Engine _engine;
        public CmdLineAddData Data = new CmdLineAddData();

        public CmdLineAdd(string str)
        {
            // The initial Data exists only to supply the type. After the assignment, Data can be
            // null.
            var type = Data.GetType();
            Data = GetTest(str, type) as CmdLineAddData;
        }

        public CmdLineAdd(Engine engine) : base(engine)
        {
            _engine = engine;
            var type = Data.GetType();
            // Reads the engine string variable "Cmdline_add" as JSON. Data is null if it is
            // missing or invalid.
            Data = Get("Cmdline_add", type) as CmdLineAddData;
        }
    }
}
