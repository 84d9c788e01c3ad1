/*
 * Maps each package id in the final plan to the commands the factory builds for it, and logs the
 * whole map as JSON.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using InstallerAPI.Common;
using InstallerUI.InstallProcess.PackageCommands;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

namespace InstallerUI
{
    public class PackagesStates
    {
        /// <summary>
        /// An unknown key gets a fresh PackageCommands that is not stored, so any change to it is
        /// lost.
        /// </summary>
        public PackageCommands this[string key] =>
            !_state.ContainsKey(key) ? new PackageCommands() : _state[key];

        private readonly Dictionary<string, PackageCommands> _state = new Dictionary<string, PackageCommands>();

        public PackagesStates(
            IEngineWrapper engine,
            IPackageCommandsFactory packageCommandsFactory,
            IDictionary<string, bool> finalPlanedPackages)
        {
            foreach (var kvp in finalPlanedPackages)
            {
                // The factory receives the whole pair, the id and its planned flag.
                _state[kvp.Key] = packageCommandsFactory.GetPackageCommands(kvp);
            }

            engine.Log(LogLevel.Verbose, $"Final analysed states of packages - {JsonConvert.SerializeObject(_state)}");
        }
    }
}
