/*
 * Holds a map of flag names to string values. The map is read from a given string through GetTest
 * or, when built with an engine, through Get under the name "Cmdline_add", with JSON key "flags".
 */
using System;
using System.Collections.Generic;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Extensions;
using InstallerUI.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI.ConfigActions
{
    public sealed class CmdLineAddData
    {
        [JsonProperty("flags")]
        public Dictionary<string, string> Flags { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    }

    public sealed class CmdLineAdd : ConfigActionsCommon, ICmdLineAdd
    {
        public CmdLineAddData Data { get; set; }

        public CmdLineAdd(string str)
        {
            Data = GetTest<CmdLineAddData>(str);
        }

        public CmdLineAdd(IEngineWrapper engine) : base(engine)
        {
            Data = Get<CmdLineAddData>("Cmdline_add");
        }
    }
}
