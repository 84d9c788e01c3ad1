/*
 * Loads per-package lists of programs to launch from JSON held in engine variables, and runs an
 * entry when the chosen install path and start mode match its settings. LoadDictionary fills the
 * shared static Storage, keyed by package, and later callers read it to pick entries and call
 * Start on each. Start finds the executable by a recursive directory search, then launches it
 * either with desktop user rights or as a hidden child process that it waits for. InstallFlag
 * separately writes configured values into existing engine variables unless the command line
 * already set them.
 */
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace InstallerUI.ConfigActions
{
    public class ExecOnInstall
    {
        /// <summary>
        /// Shared by every caller and filled only by LoadDictionary; nothing here removes entries.
        /// </summary>
        public static Dictionary<string, List<ExecOnInstall>> Storage { get; set; } = new Dictionary<string, List<ExecOnInstall>>();

        [JsonProperty("f")]
        public string FeatureId { get; set; }

        /// <summary>
        /// Path names compared case-insensitively against ChosenPath.ToString() in Start, e.g.
        /// "upgrade" matches Upgrade.
        /// </summary>
        public string[] On { get; set; }
        [JsonProperty("mode")]
        public StartMode[] Mode { get; set; }
        /// <summary>
        /// Either the name of an engine variable holding a directory or, when the engine has no
        /// such variable, a directory path used as is.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Used as the Directory.GetFiles search pattern, so wildcards such as *.exe work and the
        /// first file returned is taken.
        /// </summary>
        [JsonProperty("name")]
        public string FileName { get; set; }
        public string Args { get; set; }
        public string AddTo { get; set; } = "";
        public bool NeedReboot { get; set; }
        [JsonProperty("dis")]
        public Dictionary<string, string> DisablingFlags { get; set; }
        [JsonProperty("condition")]
        public Condition Condition { get; set; }
        /// <summary>
        /// When omitted in JSON this stays at the enum default User, so the program starts with
        /// desktop user rights.
        /// </summary>
        [JsonProperty("permissions")]
        public Permissions Permissions { get; set; }

        /// <summary>
        /// Reads the variable "{package}_exec" for each package, e.g. "Core_exec" for package Core;
        /// packages without that variable are skipped.
        /// </summary>
        public static void LoadDictionary(IEnumerable<string> packages, IEngineWrapper engine)
        {
            foreach (var package in packages)
            {
                var variableName = $"{package}_exec";
                if (engine.Contains(variableName))
                {
                    try
                    {
                        // A package already in Storage makes Add throw; like malformed JSON, that
                        // lands in the catch, is only logged, and the earlier list stays.
                        Storage.Add(package, JsonConvert.DeserializeObject<List<ExecOnInstall>>(engine[variableName]));
                    }
                    catch (Exception ex)
                    {
                        engine.Log(LogLevel.Verbose, $"Deserializing error on {variableName}: {ex.Message}");
                    }
                }
            }

            // Logs the whole dictionary, including entries added by earlier calls.
            engine.Log(LogLevel.Verbose, $"Exec dictionary: {JsonConvert.SerializeObject(Storage)}");
        }

        /// <summary>
        /// Returns false when the path isn't listed, no file matches or the mode isn't listed;
        /// otherwise true, even if launching threw, since that exception is logged and swallowed.
        /// </summary>
        public bool Start(IEngineWrapper engine, ChosenPath currentPath, StartMode mode)
        {
            if (!On.Any(x => x.Equals(currentPath.ToString(), System.StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            var cmdFile = string.Empty;

            try
            {
                // Example: Path "INSTALLDIR" known to the engine searches the directory held in
                // that variable; an unknown name is searched as a literal path. A missing
                // directory throws and is caught below.
                cmdFile = engine.Contains(Path) ?
                    Directory.GetFiles(engine[Path], FileName, SearchOption.AllDirectories).FirstOrDefault() :
                    Directory.GetFiles(Path, FileName, SearchOption.AllDirectories).FirstOrDefault();

                if (string.IsNullOrEmpty(cmdFile))
                {
                    engine.Log(LogLevel.Verbose, $"Fail to find application path...");
                    return false;
                }

                // The mode test comes after the search, so a failed search is logged even when the
                // mode would have ruled the entry out.
                if (!Mode.Contains(mode))
                {
                    return false;
                }

                engine.Log(LogLevel.Verbose, $"Starting application. CmdLine: {cmdFile} {Args}");
                if (Permissions == Permissions.User)
                {
                    StartAsUser(engine, cmdFile);
                }
                else
                {
                    // Admin launches always wait for exit, so Start blocks until that program
                    // ends.
                    StartAsAdmin(engine, cmdFile, true);
                }
            }
            catch (Exception ex)
            {
                engine.Log(LogLevel.Verbose, $"Error starting '{cmdFile}': {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Tries the engine's desktop-user launch first and falls back to starting as the current
        /// user; failures are logged, not thrown.
        /// </summary>
        private void StartAsUser(IEngineWrapper engine, string filePath)
        {
            engine.Log(LogLevel.Verbose, $"Starting process with desktop user rights");
            if (!engine.RunAsDesktopUser(filePath, Args))
            {

                engine.Log(LogLevel.Verbose, $"Starting process with desktop user rights failed. Trying to start as current user.");
                // Filled by StartProcessAsCurrentUser and logged only when that call reports
                // failure.
                uint returnValue = 0;
                if (!engine.StartProcessAsCurrentUser(filePath, Args, true, ref returnValue, false))
                {
                    engine.Log(LogLevel.Verbose, $"Starting process with current user failed. Return code - {returnValue}");
                }
            }
        }

        /// <summary>
        /// Starts the file directly from this process with no window and redirected standard
        /// output; with wait set it blocks and logs the exit code.
        /// </summary>
        private void StartAsAdmin(IEngineWrapper engine, string filePath, bool wait = false)
        {
            engine.Log(LogLevel.Verbose, $"Starting process with administrator rights");
            var newProc = new Process();
            newProc.StartInfo.RedirectStandardOutput = true;
            newProc.StartInfo.UseShellExecute = false;
            newProc.StartInfo.CreateNoWindow = true;
            newProc.StartInfo.FileName = filePath;
            newProc.StartInfo.Arguments = Args;
            newProc.Start();
            // The output is read off as it comes, so a full pipe never stops the program.
            newProc.BeginOutputReadLine();

            if (wait)
            {
                newProc.WaitForExit();
                engine.Log(LogLevel.Verbose, $"Return code - {newProc.ExitCode}");
            }
            // Disposing releases only this Process object; without wait the launched program keeps
            // running.
            newProc.Dispose();
        }
    }

    /// <summary>
    /// A set of engine variable values applied only on the listed install paths.
    /// </summary>
    public class InstallFlag
    {
        public Dictionary<string, string> Flags { get; set; }

        [JsonProperty("on")]
        public string[] OnPath { get; set; }

        /// <summary>
        /// Example: Flags {"X":"1"} on a listed path sets engine variable X to "1" only if X
        /// already exists and the command line has no "-X" key, so values given by the user win.
        /// </summary>
        public void Apply(IEngineWrapper engine, ChosenPath chosenPath, ICommandLine cmd)
        {
            if (!OnPath.Any(x => x.Equals(chosenPath.ToString(), StringComparison.InvariantCultureIgnoreCase)))
            {
                return;
            }

            engine.Log(LogLevel.Verbose, $"Applying flag: {JsonConvert.SerializeObject(Flags)}");
            foreach (var flag in Flags)
            {
                if (engine.Contains(flag.Key) && !cmd.ContainsKey($"-{flag.Key}"))
                {
                    engine[flag.Key] = flag.Value;
                }
            }
        }
    }

    public enum StartMode { None, Silent, Gui, End }

    public enum Condition { OnInstall, Any, OnRemove, ChangeArgs }

    public enum ServiceActions { Stop, Start}

    public enum Permissions { User, Admin }
}
