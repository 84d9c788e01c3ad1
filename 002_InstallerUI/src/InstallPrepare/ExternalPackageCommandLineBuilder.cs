/*
 * Turns the feature changes of an already installed package into two msiexec command lines: a
 * forward line and a rollback line that undoes it. One of the three Initialize methods picks the
 * operation and its property values, collects feature names into the add and remove lists, and
 * calls CreateCommandLine, which appends both lines to the instance's strings.
 * BuildForwardCommandLine and BuildRollbackCommandLine then resolve bracketed engine variables in
 * the command's extra properties, add the bootstrapper mode and append those properties. The
 * rollback line swaps the add and remove lists, so it removes what the forward line adds and adds
 * back what it removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess.PackageCommands;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare
{
    /// <summary>
    /// Builds one msiexec command line for an already installed (external) package and a rollback
    /// line that reverses its feature changes. One of the Initialize methods fills both for its
    /// mode; the Build methods add the bootstrapper mode and the package's extra properties.
    /// </summary>
    internal sealed class ExternalPackageCommandLineBuilder
    {
        /// <summary>
        /// Property names with their '=' attached; CreateCommandLine writes each value after them
        /// in double quotes.
        /// </summary>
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
        /// <summary>
        /// msiexec logging switch: logs all messages verbosely and appends to the file if it
        /// already exists.
        /// </summary>
        private const string LOG = "/l*+v ";
        private const string NORESTART = "/norestart ";
        private const string CREATESHORTCUT_DESKTOP = "CREATESHORTCUT_DESKTOP=";
        private const string MSICLIENTUSESEXTERNALUI = "MSICLIENTUSESEXTERNALUI=";

        /// <summary>
        /// Used to resolve and log the extra properties; the Initialize methods get their own
        /// engine for the log folder and the shortcut state.
        /// </summary>
        private readonly IEngineWrapper _engine;
        private readonly ExternalPackageCommand _command;

        /// <summary>
        /// Comma-separated feature names to add and to remove, filled by Addlocal and Addremove
        /// before CreateCommandLine reads them.
        /// </summary>
        private string _local = "";
        private string _remove = "";
        /// <summary>
        /// CreateCommandLine appends to both lines, so a builder gets one Initialize call; a Build
        /// call before any Initialize returns only the mode and the extra properties.
        /// </summary>
        private string _cmdline = "";
        private string _cmdlinerollback = "";

        /// <summary>
        /// Defaults for an in-place modify with /i; each Initialize method overwrites the values
        /// that differ for its mode before CreateCommandLine reads them.
        /// </summary>
        private string msicmd = "msiexec";
        private string cmd = "/i";
        private string cmdRollback = "/i";
        private string mode = "/qn";
        /// <summary>
        /// Windows Installer hides a product whose ARPSYSTEMCOMPONENT is 1 from Programs and
        /// Features; an empty value leaves the property off both lines.
        /// </summary>
        private string ARPSYSTEMCOMPONENT_value = "1";
        private string MSIFASTINSTALL_value = "7";
        private string MAINLINEINSTALLATIONMODE_value = "Modify";
        private string REINSTALLMODE_value = "cmuso";
        private string REBOOT_value = "ReallySuppress";
        private string IGNOREDEPENDENCIES_value = "ALL";
        private string DELETEUDATA_value = "";
        private string INSTALLLOCATION_value = "";
        private string CREATESHORTCUT_DESKTOP_value = "no";
        private string MSICLIENTUSESEXTERNALUI_value = "1";

        public ExternalPackageCommandLineBuilder(IEngineWrapper engine, ExternalPackageCommand command)
        {
            _engine = engine;
            _command = command;
        }

        /// <summary>
        /// Install: the features in the Local state are requested, in the package's own install
        /// folder, with its desktop shortcut choice, and the package shows in Programs and
        /// Features.
        /// </summary>
        public void InitializeInstallCommandLine(IEngineWrapper engine, Package package, MsiPropertyInformation msiPropertyInformation)
        {
            // Both are cleared, so neither property is written to either line.
            MAINLINEINSTALLATIONMODE_value = "";
            ARPSYSTEMCOMPONENT_value = "";
            INSTALLLOCATION_value = msiPropertyInformation.InstallLocation;
            CREATESHORTCUT_DESKTOP_value = package.ShortcutValue;

            // Features in any state other than Local are left out; _remove stays empty, so the
            // forward line writes REMOVE="" and the rollback removes exactly the features added
            // here.
            foreach (var feature in package.PackageFeatures)
            {
                if (feature.State == FeatureState.Local)
                {
                    Addlocal(feature.Feature);
                }
            }

            CreateCommandLine(engine);
        }

        /// <summary>
        /// Remove: the product is uninstalled (/x) and the rollback installs it again with the
        /// features that were Local.
        /// </summary>
        public void InitializeRemoveCommandLine(IEngineWrapper engine, Package package, MsiPropertyInformation msiPropertyInformation)
        {
            MAINLINEINSTALLATIONMODE_value = "";
            ARPSYSTEMCOMPONENT_value = "1";
            // /x uninstalls the whole product, and the forward line then carries no ADDLOCAL or
            // REMOVE; the rollback keeps /i to install it again.
            cmd = "/x";
            cmdRollback = "/i";
            DELETEUDATA_value = msiPropertyInformation.DeleteUdata;
            INSTALLLOCATION_value = msiPropertyInformation.InstallLocation;
            // The shortcut choice is read from the installed product's registry entry, so both
            // lines carry the state the product has now.
            CREATESHORTCUT_DESKTOP_value = Tools.GetPackageShortcutsState(engine, package.ProductRegistryEntry);

            foreach (var feature in package.PackageFeatures)
            {
                if (feature.State == FeatureState.Local)
                {
                    // Local features go into the remove list: the /x line ignores it, and the
                    // rollback line writes it as ADDLOCAL, restoring exactly those features.
                    Addremove(feature.Feature);
                }
            }

            CreateCommandLine(engine);
        }

        /// <summary>
        /// Modify: the changed features are added or removed. With nothing left local, the whole
        /// product is uninstalled and the rollback installs it again.
        /// </summary>
        public void InitializeModifyCommandLine(
            IEngineWrapper engine,
            Package package,
            IReadOnlyDictionary<string, Dictionary<string, bool>> usedComponents,
            List<KeyValuePair<string, bool>> differenceBetweenSelectedAndUsedComponents)
        {
            CREATESHORTCUT_DESKTOP_value = Tools.GetPackageShortcutsState(engine, package.ProductRegistryEntry);

            // Throws when usedComponents has no entry for package.Id; local is true when any
            // feature of the package stays selected after the change.
            var local = usedComponents[package.Id].Any(component => component.Value);

            // Differences {A:true, B:false, C:false} give _local "A" and _remove "B,C": forward
            // ADDLOCAL="A" REMOVE="B,C", rollback ADDLOCAL="B,C" REMOVE="A".
            foreach (var component in differenceBetweenSelectedAndUsedComponents)
            {
                if (component.Value)
                {
                    Addlocal(component.Key);
                }
                else
                {
                    Addremove(component.Key);
                }
            }

            // With nothing selected the product is uninstalled instead, and the /i rollback adds
            // the removed features back through ADDLOCAL.
            if (!local)
            {
                cmd = "/x";
                cmdRollback = "/i";
            }

            CreateCommandLine(engine);
        }

        /// <summary>
        /// The forward line, then "BootstrapperMode=" with the mode's name for Remove, Install and
        /// Modify (empty for any other mode but None, which adds nothing), then the package's extra
        /// properties.
        /// </summary>
        public string BuildForwardCommandLine(BootstrapperMode bootMode)
        {
            // Resolves bracketed variables in the command's extra properties and stores the result
            // back in _command, so a later Build sees the resolved values.
            FixExternalProperties();
            var cmdline = _cmdline;
            if (bootMode != BootstrapperMode.None)
            {
                AppendCommandLine(ref cmdline, bootMode);
            }
            AppendExternalProperties(ref cmdline);
            return cmdline;
        }

        /// <summary>
        /// The rollback line; its mode is written for InstallInRemoveRollback and ModifyRollback.
        /// </summary>
        public string BuildRollbackCommandLine(BootstrapperMode bootMode)
        {
            FixExternalProperties();
            var cmdline = _cmdlinerollback;
            if (bootMode != BootstrapperMode.None)
            {
                AppendCommandLineRollback(ref cmdline, bootMode);
            }
            AppendExternalProperties(ref cmdline);
            return cmdline;
        }

        private void FixExternalProperties()
        {
            // With no extra properties there is nothing to resolve and _command is left as it is.
            if(_command.PropertyValue == null || _command.PropertyValue.Count == 0)
            {
                return;
            }

           // A copy is edited so that _command.PropertyValue can be enumerated while properties
           // are rewritten or dropped.
           var toBeUpdated = _command.PropertyValue.ToDictionary(e => e.Key, e => e.Value);

            foreach (var pair in _command.PropertyValue)
            {
                var value = pair.Value;
                // Only the first '[' and the first ']' are read each round; the loop rescans the
                // value after every replacement, so several tokens are resolved one after another.
                int start = value.IndexOf('[');
                int end = value.IndexOf(']');
                try
                {
                    while (start != -1 && end != -1)
                    {
                        // For "[InstallFolder]\sub" with InstallFolder = "C:\App": start 0, end
                        // 14, the name is "InstallFolder" and the value becomes "C:\App\sub".
                        var variableName = value.Substring(start + 1, end - start - 1);
                        if (_engine.Contains(variableName))
                        {
                            value = value.Remove(start, end - start + 1).Insert(start, _engine[variableName]);
                            toBeUpdated[pair.Key] = value;
                        }
                        else
                        {
                            // An unknown variable drops the whole property from the result, even
                            // when earlier tokens in it were resolved.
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
                    // An exception, as when ']' comes before '[' and the length turns negative, is
                    // logged; the property keeps the value it had reached, or its original one.
                    _engine.Log(LogLevel.Verbose, $"WARNING! Unsuspected exception - {e.Message}");
                }

            }

            _command.PropertyValue = toBeUpdated.ToDictionary(e => e.Key, e => e.Value);
        }

        private void AppendExternalProperties(ref string cmdline)
        {
            foreach (var pair in _command.PropertyValue)
            {
                // Containment is a plain substring test on the whole line: a key such as REBOOT,
                // already written by CreateCommandLine, is skipped, and so is any key whose text
                // appears elsewhere in the line.
                if (!cmdline.Contains(pair.Key))
                {
                    // Each property goes out as Key="Value" with a trailing space; the value is
                    // inserted as it is, without escaping quotes.
                    cmdline += $"{pair.Key}=\"{pair.Value}\" ";
                }
            }
        }

        private static void AppendCommandLine(ref string cmdline, BootstrapperMode bootMode)
        {
            // Modes the switch does not name still write BootstrapperMode= with an empty value
            // before the space.
            cmdline += "BootstrapperMode=";
            switch (bootMode)
            {
                case BootstrapperMode.Remove:
                    cmdline += $"{BootstrapperMode.Remove}";
                    break;
                case BootstrapperMode.Install:
                    cmdline += $"{BootstrapperMode.Install}";
                    break;
                case BootstrapperMode.Modify:
                    cmdline += $"{BootstrapperMode.Modify}";
                    break;
            }
            cmdline += " ";
        }

        private static void AppendCommandLineRollback(ref string cmdline, BootstrapperMode bootMode)
        {
            cmdline += "BootstrapperMode=";
            switch (bootMode)
            {
                case BootstrapperMode.InstallInRemoveRollback:
                    cmdline += $"{BootstrapperMode.InstallInRemoveRollback}";
                    break;
                case BootstrapperMode.ModifyRollback:
                    cmdline += $"{BootstrapperMode.ModifyRollback}";
                    break;
            }
            cmdline += " ";
        }

        /// <summary>
        /// Every value is quoted so paths with spaces stay one argument. Logs go under
        /// CommonApplicationData in a folder named after the FullProductName engine variable, as
        /// Setup.msi_&lt;yyyy.MM.dd_HH.mm.ss&gt;_&lt;Id&gt;.engine.log, with _rollback added for
        /// the rollback line.
        /// </summary>
        private void CreateCommandLine(IEngineWrapper engine)
        {
                // engine["FullProductName"] becomes a folder name in the path; the folder itself
                // is not created here.
                var logfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteVan\\InstallerData\\" + engine["FullProductName"] + "\\Logs\\Bootstrapper\\");

                // The forward and rollback names come from separate DateTime.Now calls, so their
                // time stamps can differ by a second.
                var logFile = logfolder + "Setup.msi_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_" + _command.Id + ".engine.log";
                var logfileRollback = logfolder + "Setup.msi_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss") + "_" + _command.Id + "_rollback.engine.log";

                _cmdline += " " + msicmd + " ";
                _cmdline += cmd + " ";
                _cmdline += "\"" + _command.FileName + "\"";
                _cmdline += " " + mode + " ";

                // Optional properties are written only when non-empty.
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
                // An uninstall line has no feature lists; every other line writes both, even when
                // empty, as ADDLOCAL="".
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

                // The rollback line repeats the forward one with cmdRollback, without DELETEUDATA,
                // with the two feature lists swapped and with its own log file.
                _cmdlinerollback += " " + msicmd + " ";
                _cmdlinerollback += cmdRollback + " ";
                _cmdlinerollback += "\"" + _command.FileName + "\"";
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
                    // Swapped lists: features the forward line removes are added back, and those
                    // it adds are removed.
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
        /// Collects feature names separated by commas: Addlocal("A") then Addlocal("B") gives
        /// "A,B".
        /// </summary>
        private void Addlocal(string str)
        {
            // The comma goes in only after the first name, so no list starts with a separator.
            if (!String.IsNullOrEmpty(_local))
                _local += ",";
            _local += str;
        }

        private void Addremove(string str)
        {
            if (!String.IsNullOrEmpty(_remove))
                _remove += ",";
            _remove += str;
        }
    }
}
