/*
 * Reads configuration values through an engine wrapper and turns their JSON text into typed
 * objects. Get checks that the key exists, logs the raw text and then deserializes it, returning
 * default(T) both for a missing key and for text that fails to parse. GetTest deserializes a
 * string passed in directly and needs no engine.
 */
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using Newtonsoft.Json;
using System;

namespace InstallerUI.ConfigActions
{
    public class ConfigActionsCommon
    {
        protected IEngineWrapper Engine { get; }

        /// <summary>
        /// Leaves Engine null, so only GetTest can be used from this constructor; Get needs the
        /// engine one.
        /// </summary>
        public ConfigActionsCommon()
        {
        }

        public ConfigActionsCommon(IEngineWrapper engine)
        {
            Engine = engine;
        }

        /// <summary>
        /// There is no logging or exception handling here, so invalid JSON throws from
        /// DeserializeObject straight to the caller.
        /// </summary>
        protected virtual T GetTest<T>(string param)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(param);
        }

        protected virtual T Get<T>(string param)
        {
            Engine.LogVerbose(String.Format("Checking {0}", param));
            if (!Engine.Contains(param))
            {
                Engine.LogVerbose(String.Format("No such configuration value: {0}", param));
                return default(T);
            }
            T obj = default(T);
            Engine.LogVerbose(String.Format("Configuration value: {0}", Engine[param]));
            // Parse errors are caught and logged with the raw text, so a bad value and a missing
            // key both come back as default(T), such as null for a list.
            try
            {
                obj = JsonConvert.DeserializeObject<T>(Engine[param]);
            }
            catch (Exception ex)
            {
                Engine.LogVerbose(String.Format("Error occured while deserialize - {0}. Message:{1}", Engine[param], ex.Message));
            }

            return obj;
        }
    }
}
