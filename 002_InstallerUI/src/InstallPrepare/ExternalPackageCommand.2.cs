/*
 * Builds the msiexec command line for one MSI package together with a matching rollback line.
 * Callers set the public value fields, collect feature lists through Addlocal and Addremove, and
 * call CreateCommandLine to write both base strings. GetCommandLine and GetCommandLineRollback
 * then append a BootstrapperMode property and the PropertyValue entries, after replacing [Name]
 * references with engine string variables. The rollback line uses cmdRollback and swaps the
 * ADDLOCAL and REMOVE lists. RestoreCache copies cached package files back into LastUsedSource
 * when Tools.AnalyzeCacheFolder rejects that folder.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Security;
using InstallerUI.src.InstallerTools;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.src.InstallPrepare
{
    public class ExternalPackageCommand
    {
        private readonly Engine _engine;
        public string Id;
        public string ProductCode;
        public string UpgradeCode;
        public string LastUsedSource;
        public string CachedPath;
        public string PackageName; 
        public string FileName;
        /// <summary>
        /// Extra MSI properties keyed by name; values may contain [Name] references, which are
        /// resolved from engine string variables before being appended.
        /// </summary>
        public Dictionary<string, string> PropertyValue = new Dictionary<string, string>();

        private const string ADDLOCAL = "ADDLOCAL=";
        private const string REMOVE = "REMOVE=";
        private const string ARPSYSTEMCOMPONENT= "ARPSYSTEMCOMPONENT=";
        private const string MSIFASTINSTALL = "MSIFASTINSTALL=";
        private const string MAINLINEINSTALLATIONMODE = "MAINLINEINSTALLATIONMODE=";
        private const string REINSTALLMODE = "REINSTALLMODE=";
        private const string REBOOT = "REBOOT=";
        private const string IGNOREDEPENDENCIES = "IGNOREDEPENDENCIES=";
        private const string DELETEUDATA = "DELETEUDATA=";
        private const string INSTALLLOCATION = "INSTALLLOCATION=";
        private const string LOG = "/l*+v ";
        private const string NORESTART = "/norestart ";
        private const string CREATESHORTCUT_DESKTOP = "CREATESHORTCUT_DESKTOP=";
        private const string MSICLIENTUSESEXTERNALUI = "MSICLIENTUSESEXTERNALUI=";

        /// <summary>
        /// Comma-separated feature lists built by Addlocal and Addremove; the forward line installs
        /// _local and removes _remove, and the rollback line does the reverse.
        /// </summary>
        private string _local = "";
        private string _remove = "";
        /// <summary>
        /// Both strings are appended to by CreateCommandLine and by every Get call, and nothing
        /// here resets them.
        /// </summary>
        private string _cmdline = "";
        private string _cmdlinerollback = "";

        public string msicmd = "msiexec";
        public string cmd = "/i";
        public string cmdRollback = "/i";
        /// <summary>
        /// UI-level field used by CreateCommandLine; the mode parameter of the Get methods shadows
        /// it.
        /// </summary>
        public string mode = "/qn";
        public string ARPSYSTEMCOMPONENT_value = "1";
        public string MSIFASTINSTALL_value = "7";
        public string MAINLINEINSTALLATIONMODE_value = "Modify";
        public string REINSTALLMODE_value = "cmuso";
        public string REBOOT_value = "ReallySuppress";
        public string IGNOREDEPENDENCIES_value = "ALL";
        /// <summary>
        /// DELETEUDATA and INSTALLLOCATION are written only when non-empty, and DELETEUDATA appears
        /// only on the forward line.
        /// </summary>
        public string DELETEUDATA_value = "";
        public string INSTALLLOCATION_value = "";
        public string CREATESHORTCUT_DESKTOP_value = "no";
        public string MSICLIENTUSESEXTERNALUI_value = "1";

        public ExternalPackageCommand(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Meant to follow CreateCommandLine. Each call appends to the stored _cmdline, so a second
        /// call adds another BootstrapperMode, while property keys already present are skipped.
        /// With mode None, no BootstrapperMode is written.
        /// </summary>
        public string GetCommandLine(BootstrapperMode mode = BootstrapperMode.None)
        {
            FixExternalProperties();
            if (mode != BootstrapperMode.None)
            {
                AppendCommandLine(mode);
            }
            AppendExternalProperties(ref _cmdline);
            return _cmdline;
        }

        /// <summary>
        /// Same steps for the rollback line; a non-None mode other than InstallInRemoveRollback or
        /// ModifyRollback leaves BootstrapperMode= empty.
        /// </summary>
        public string GetCommandLineRollback(BootstrapperMode mode)
        {
            FixExternalProperties();
            if (mode != BootstrapperMode.None)
            {
                AppendCommandLineRollback(mode);
            }
            AppendExternalProperties(ref _cmdlinerollback);
            return _cmdlinerollback;
        }

        /// <summary>
        /// Replaces each [Name] in a property value with the engine string variable Name, writing
        /// into a copy so PropertyValue is not changed while being enumerated. The search restarts
        /// after each replacement, so brackets inside a substituted value are expanded too. With
        /// InstallFolder = C:\App, [InstallFolder]\bin becomes C:\App\bin. A reference to an
        /// unknown variable drops the whole property.
        /// </summary>
        private void FixExternalProperties()
        {
            if(PropertyValue == null || PropertyValue.Count == 0)
            {
                return;
            }

           var toBeUpdated = PropertyValue.ToDictionary(e => e.Key, e => e.Value);

            foreach (var pair in PropertyValue)
            {
                var value = pair.Value;
                int start = value.IndexOf('[');
                int end = value.IndexOf(']');
                try
                {
                    while (start != -1 && end != -1)
                    {
                        // Uses the first '[' and the first ']' in the string. If ']' comes before
                        // '[', Substring gets a negative length and throws; the exception is
                        // logged and the value stored so far is kept.
                        var variableName = value.Substring(start + 1, end - start - 1);
                        if (_engine.StringVariables.Contains(variableName))
                        {
                            value = value.Remove(start, end - start + 1).Insert(start, _engine.StringVariables[variableName]);
                            toBeUpdated[pair.Key] = value;
                        }
                        else
                        {
                            _engine.Log(LogLevel.Verbose, $"WARNING! No such engine variable - {variableName}");
                            if(toBeUpdated.ContainsKey(pair.Key))
                            {
                                toBeUpdated.Remove(pair.Key);
                            }
                            break;
                        }

                        start = value.IndexOf('[');
                        end = value.IndexOf(']');
                    }
                }
                catch (Exception e)
                {
                    _engine.Log(LogLevel.Verbose, $"WARNING! Unsuspected exception - {e.Message}");
                }

            }

            PropertyValue = toBeUpdated.ToDictionary(e => e.Key, e => e.Value);
        }

        private void AppendExternalProperties(ref string cmdline)
        {
            foreach (var pair in PropertyValue)
            {
                // Skips any key that already occurs anywhere in the line as a substring, so a
                // property named REBOOT is not added because REBOOT= is already present. Added
                // values are quoted and followed by a space.
                if (!cmdline.Contains(pair.Key))
                {
                    cmdline += $"{pair.Key}=\"{pair.Value}\" ";
                }
            }
        }

        private void AppendCommandLine(BootstrapperMode mode)
        {
            _cmdline += "BootstrapperMode=";
            // Only Remove, Install and Modify write a value; any other mode leaves
            // BootstrapperMode= with nothing after it.
            switch (mode)
            {
                case BootstrapperMode.Remove:
                    _cmdline += $"{BootstrapperMode.Remove}";
                    break;
                case BootstrapperMode.Install:
                    _cmdline += $"{BootstrapperMode.Install}";
                    break;
                case BootstrapperMode.Modify:
                    _cmdline += $"{BootstrapperMode.Modify}";
                    break;
            }
            _cmdline += " ";
        }

        private void AppendCommandLineRollback(BootstrapperMode mode)
        {
            _cmdlinerollback += "BootstrapperMode=";
            switch (mode)
            {
                case BootstrapperMode.InstallInRemoveRollback:
                    _cmdlinerollback += $"{BootstrapperMode.InstallInRemoveRollback}";
                    break;
                case BootstrapperMode.ModifyRollback:
                    _cmdlinerollback += $"{BootstrapperMode.ModifyRollback}";
                    break;
            }
            _cmdlinerollback += " ";
        }

        /// <summary>
        /// Writes the fixed parts of both lines onto _cmdline and _cmdlinerollback, using the
        /// engine passed in rather than the stored one. Logs go to a Logs\Bootstrapper folder under
        /// CommonApplicationData named by the FullProductName engine variable, with a timestamp and
        /// the package Id in each file name. Every value is wrapped in double quotes and followed
        /// by a space.
        /// </summary>
        public void CreateCommandLine(Engine engine)
        {
        
                var logfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteVan\\InstallerData\\" + engine.StringVariables["FullProductName"] + "\\Logs\\Bootstrapper\\");

                var logFile = logfolder + "Setup.msi_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_" + Id + ".engine.log";
                var logfileRollback = logfolder + "Setup.msi_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_" + Id + "_rollback.engine.log";

                // The line starts with a space, and mode here is the /qn field.
                _cmdline += " " + msicmd + " ";
                _cmdline += cmd + " ";
                _cmdline += "\"" + FileName + "\"";
                _cmdline += " " + mode + " ";

                if (!String.IsNullOrEmpty(ARPSYSTEMCOMPONENT_value))
                {
                    _cmdline += ARPSYSTEMCOMPONENT + "\"" + ARPSYSTEMCOMPONENT_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(MSIFASTINSTALL_value))
                {
                    _cmdline += MSIFASTINSTALL + "\"" + MSIFASTINSTALL_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(MAINLINEINSTALLATIONMODE_value))
                {
                    _cmdline += MAINLINEINSTALLATIONMODE + "\"" + MAINLINEINSTALLATIONMODE_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(INSTALLLOCATION_value))
                {
                    _cmdline += INSTALLLOCATION + "\"" + INSTALLLOCATION_value + "\"" + " ";
                }

                if (!String.IsNullOrEmpty(DELETEUDATA_value))
                {
                    _cmdline += DELETEUDATA + "\"" + DELETEUDATA_value + "\"" + " ";
                }
                // For an uninstall (/x), no feature lists are passed; otherwise ADDLOCAL and
                // REMOVE are written even when empty.
                if (cmd != "/x")
                {
                    _cmdline += ADDLOCAL + "\"" + _local + "\" ";
                    _cmdline += REMOVE + "\"" + _remove + "\" ";
                }
                _cmdline += REINSTALLMODE + "\"" + REINSTALLMODE_value + "\"" + " ";
                _cmdline += REBOOT + "\"" + REBOOT_value + "\"" + " ";
                _cmdline += IGNOREDEPENDENCIES + "\"" + IGNOREDEPENDENCIES_value + "\"" + " ";
                _cmdline += LOG + "\"" + logFile + "\"" + " ";
                _cmdline += NORESTART;
                _cmdline += CREATESHORTCUT_DESKTOP + "\"" + CREATESHORTCUT_DESKTOP_value + "\"" + " ";
                _cmdline += MSICLIENTUSESEXTERNALUI + "\"" + MSICLIENTUSESEXTERNALUI_value + "\"" + " ";

                _cmdlinerollback += " " + msicmd + " ";
                _cmdlinerollback += cmdRollback + " ";
                _cmdlinerollback += "\"" + FileName + "\"";
                _cmdlinerollback += " " + mode + " ";
                if (!String.IsNullOrEmpty(ARPSYSTEMCOMPONENT_value))
                {
                    _cmdlinerollback += ARPSYSTEMCOMPONENT + "\"" + ARPSYSTEMCOMPONENT_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(MSIFASTINSTALL_value))
                {
                    _cmdlinerollback += MSIFASTINSTALL + "\"" + MSIFASTINSTALL_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(MAINLINEINSTALLATIONMODE_value))
                {
                    _cmdlinerollback += MAINLINEINSTALLATIONMODE + "\"" + MAINLINEINSTALLATIONMODE_value + "\"" + " ";
                }
                if (!String.IsNullOrEmpty(INSTALLLOCATION_value))
                {
                    _cmdlinerollback += INSTALLLOCATION + "\"" + INSTALLLOCATION_value + "\"" + " ";
                }
                if (cmdRollback != "/x")
                {
                    // The lists are swapped: features added by the forward line are removed here,
                    // and those it removed are added back.
                    _cmdlinerollback += ADDLOCAL + "\"" + _remove + "\" ";
                    _cmdlinerollback += REMOVE + "\"" + _local + "\" ";
                }
                _cmdlinerollback += REINSTALLMODE + "\"" + REINSTALLMODE_value + "\"" + " ";
                _cmdlinerollback += REBOOT + "\"" + REBOOT_value + "\"" + " ";
                _cmdlinerollback += IGNOREDEPENDENCIES + "\"" + IGNOREDEPENDENCIES_value + "\"" + " ";
                _cmdlinerollback += LOG + "\"" + logfileRollback + "\"" + " ";
                _cmdlinerollback += NORESTART;
                _cmdlinerollback += CREATESHORTCUT_DESKTOP + "\"" + CREATESHORTCUT_DESKTOP_value + "\"" + " ";
                _cmdlinerollback += MSICLIENTUSESEXTERNALUI + "\"" + MSICLIENTUSESEXTERNALUI_value + "\"" + " ";

        }

        /// <summary>
        /// Appends to a comma-separated list: Addlocal(A) followed by Addlocal(B) gives A,B.
        /// Duplicates are not checked.
        /// </summary>
        public void Addlocal(string str)
        {
            if (!String.IsNullOrEmpty(_local))
                _local += ",";
            _local += str;
        }

        public void Addremove(string str)
        {
            if (!String.IsNullOrEmpty(_remove))
                _remove += ",";
            _remove += str;
        }

        /// <summary>
        /// Runs only when Tools.AnalyzeCacheFolder returns false for LastUsedSource. It creates
        /// that folder if needed and copies in each file from CachedPath, keeping files that
        /// already exist there. The whole loop sits in one try, so the first failing copy stops the
        /// rest and is only logged.
        /// </summary>
        public void RestoreCache()
        {
            _engine.Log(LogLevel.Verbose, $"Restoring cache for {Id}");
            if (!Tools.AnalyzeCacheFolder(LastUsedSource))
            {
                try
                {

                    if (!Directory.Exists(LastUsedSource))
                    {
                        Directory.CreateDirectory(LastUsedSource);
                    }
                    foreach (var file in Directory.GetFiles(CachedPath))
                    {
                        var fileDestination = Path.Combine(LastUsedSource, Path.GetFileName(file));
                        if (!File.Exists(fileDestination))
                        {
                            _engine.Log(LogLevel.Verbose, $"Restroring {file} in {fileDestination}");
                            File.Copy(file, fileDestination, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    _engine.Log(LogLevel.Verbose, $"Unsuspected exception during restoring cache - {e.Message}");
                }

            }
        }

    }
}
