/*
 * Turns the bootstrapper's command-line arguments into a case-insensitive flag dictionary, then
 * pushes selected flags into engine string variables and public properties. The engine constructor
 * first checks for an extract request (-x:path). If it finds one, it extracts the bundle's
 * component installers and skips all other parsing, so Cmdline stays unset. Otherwise it loads
 * flags from the Cmdline_add engine variable, layers the real arguments over them, and runs each
 * Check* step against the merged dictionary. A missing -productPath then marks the run as coming
 * from the wrong distributive. The string[] constructor parses without an engine, so logging and
 * engine-variable writes are skipped.
 */
using System;
using System.Collections.Generic;
using InstallerUI.src.ConfigActions;
using System.Globalization;
using System.Linq;
using InstallerUI.src.InstallerTools;
using InstallerUI.src.Msi;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

using System.IO;

namespace InstallerUI.src.InstallPrepare
{
    public class CommandLine
    {
        private readonly Engine _engine;
        private readonly BootstrapperApplicationData _bootstrapperData;

        public Dictionary<string, string> Cmdline { get; private set; }
        public bool Autoreboot { get; set; }
        public bool DowngradeApproved { get; set; }
        /// <summary>
        /// Set by a failed extraction or a failed flag check and never cleared here, so callers
        /// read it after construction.
        /// </summary>
        public bool ValidateError { get; private set; }
        /// <summary>
        /// Becomes true once the first argument starts with -x:, whether or not extraction
        /// succeeded; Cmdline is then never built.
        /// </summary>
        public bool ExractDetected { get; private set; }
        /// <summary>
        /// Stays true unless -deleteuserdata carries the value yes.
        /// </summary>
        public bool SaveUserData { get; set; } = true;
        /// <summary>
        /// A public field rather than a property so that Enum.TryParse can write into it as an out
        /// argument; after a failed parse it holds the enum's default value.
        /// </summary>
        public DstUnpacker DstUnpacker;
        /// <summary>
        /// Set only by FixWrongSituations, to RanFromWrongDistributive when -productPath is absent;
        /// otherwise it keeps its default.
        /// </summary>
        public InstallerStates InstallerState { get; private set; }

        /// <summary>
        /// Parsed Cmdline_add engine variable; null when that variable is absent and in the
        /// string[] constructor.
        /// </summary>
        private CmdLineAdd _cmdLineAdd;

        public CommandLine(Engine engine, BootstrapperApplication bootstrapperApplication, BootstrapperApplicationData bootstrapperData)
        {
            _engine = engine;
            _bootstrapperData = bootstrapperData;
            var args = bootstrapperApplication.Command.GetCommandLineArgs();
            WriteLog(LogLevel.Verbose, $"Command.GetCommandLineArgs - {JsonConvert.SerializeObject(args)}");

            // Extraction is checked before anything else because a -x: run skips the normal flag
            // parsing entirely.
            TryingToExtract(args);

            if (!ExractDetected)
            {
                // Must run before ParseCommandLine, which merges the flags read here.
                ParseEngineCommandLineAdd();
                ParseCommandLine(args);
                // Needs the finished Cmdline and the launch action, so it runs last.
                FixWrongSituations(bootstrapperApplication);
            }
        }

        /// <summary>
        /// Engine-less parse: WriteLog and SetEngineVariable do nothing, but the fail-flag checks
        /// still read bootstrapperData's package list.
        /// </summary>
        public CommandLine(string[] cmdline, BootstrapperApplicationData bootstrapperData = null)
        {
            _bootstrapperData = bootstrapperData;
            ParseCommandLine(cmdline);
        }

        public bool ContainsKey(string key)
        {
            return Cmdline.ContainsKey(key);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an absent key, so check ContainsKey first; lookups
        /// ignore case.
        /// </summary>
        public string this[string key]
        {
            get { return Cmdline[key]; }
        }

        public void SetProductPath(string productPath)
        {
            // Adds or replaces the flag; because of the case-insensitive comparer, it also
            // replaces a -PRODUCTPATH typed in another case.
            Cmdline["-productPath"] = productPath;
        }

        /// <summary>
        /// Fills both dictionaries from -p and -f: the i-th package gets the i-th ';' group of -f,
        /// split on ','. For -p=A,B and -f=x,y;z, A gets {x:true, y:true} and B gets {z:true}.
        /// Existing entries for those packages are replaced, and nothing changes unless both flags
        /// are present.
        /// </summary>
        public void CheckCmdLineForPackageAndFeatures(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage)
        {
            if (Cmdline.ContainsKey("-p") && Cmdline.ContainsKey("-f"))
            {
                var packages = Cmdline["-p"].Split(',');
                var features = Cmdline["-f"].Split(';');
                // Indexes features[i], so fewer ';' groups than packages would throw
                // IndexOutOfRangeException; CheckCmdFlagsValid reports that case as a
                // ValidateError.
                for (int i = 0; i < packages.Length; i++)
                {
                    Dictionary<string, bool> components = new Dictionary<string, bool>();
                    foreach (var featuri in features[i].Split(','))
                    {
                        components[featuri] = true;
                    }
                    usedComponents[packages[i]] = components;
                    somethingInstallInPackage[packages[i]] = true;
                }
                WriteLog(LogLevel.Verbose,
                    $"Set of components for silent install - {JsonConvert.SerializeObject(usedComponents)}");
            }
        }

        private void ParseEngineCommandLineAdd()
        {
            if (_engine.StringVariables.Contains("Cmdline_add"))
            {
                _cmdLineAdd = new CmdLineAdd(_engine.StringVariables["Cmdline_add"]);
            }
        }

        private void ParseCommandLine(string[] cmdline)
        {
            WriteLog(LogLevel.Verbose, "Start parsing cmdline");
            // Keys compare case-insensitively, so -XML and -xml are the same flag.
            Cmdline = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            if(_cmdLineAdd is { } cmdlAdd
               && cmdlAdd.Data is { } data
               && data.Flags is { } flags)
            {
                // Cmdline_add flags go in first, so a real argument with the same key overwrites
                // them.
                foreach (var flag in flags)
                {
                    Cmdline[flag.Key] = flag.Value;
                }
            }

            foreach (var commandFlag in cmdline)
            {
                // Only the text between the first and second '=' is kept: -a=b=c gives key -a and
                // value b. A bare flag such as -downgrade gets an empty value, and a repeated flag
                // keeps its last value.
                var splitedCommandFlag = commandFlag.Split('=');
                Cmdline[splitedCommandFlag[0]] = splitedCommandFlag.Length == 1 ? "" : splitedCommandFlag[1];
            }
            CheckCmdLineForAutorestart();
            CheckCmdLineForSkipStarting();
            // CheckCmdLineForInstallFolder, unlike the other checks, writes its engine variable
            // even when its flag is absent.
            CheckCmdLineForXml();
            CheckCmdLineForDeleteuserdata();
            CheckCmdLineForInstallFolder();
            CheckCmdLineForDowngrade();
            CheckCmdLineForFailInstallation();
            CheckCmdFlagsValid();
            CheckCmdLineForDstUnpacker();

            if(Cmdline.Count != 0)
            {
                WriteLog(LogLevel.Verbose, $"Parsed commandLine - {JsonConvert.SerializeObject(Cmdline)}");
            }
        }
       

        private void CheckCmdLineForAutorestart()
        {
            if (Cmdline.ContainsKey("-autorestart"))
            {
                WriteLog(LogLevel.Verbose, "Autorestart ON");
                Autoreboot = true;
            }
        }

        private void CheckCmdLineForSkipStarting()
        {
            if (Cmdline.ContainsKey("-SkipStartingMonitorAfterInstall"))
            {
                WriteLog(LogLevel.Verbose, "Transfer SkipStartingMonitorAfterInstall to packages");
                // The raw flag value, possibly empty, goes into an engine variable of the same
                // name without the dash.
                SetEngineVariable("SkipStartingMonitorAfterInstall", Cmdline["-SkipStartingMonitorAfterInstall"]);
            }
        }

        private void CheckCmdLineForXml()
        {
            if (Cmdline.ContainsKey("-xml"))
            {
                SetEngineVariable("XmlPath", Cmdline["-xml"]);
            }
        }

        private void CheckCmdLineForDeleteuserdata()
        {
            if (Cmdline.ContainsKey("-deleteuserdata"))
            {
                // Only yes, in any letter case, turns SaveUserData off; an empty or any other
                // value leaves it true.
                SaveUserData = String.Compare(Cmdline["-deleteuserdata"], "yes", true, CultureInfo.InvariantCulture) != 0;
            }
        }

        private void CheckCmdLineForDowngrade()
        {
            if (Cmdline.ContainsKey("-downgrade"))
            {
                WriteLog(LogLevel.Verbose, "Downgrade Approved");
                DowngradeApproved = true;
            }
        }

        private void CheckCmdLineForFailInstallation()
        {
            // The two prefixes are checked independently, so one run can carry both a FailAtEnd
            // and a FailAfter flag.
            CheckCmdLineForFail(FailPatterns.Failatend);
            CheckCmdLineForFail(FailPatterns.Failafter);
        }

        private void CheckCmdLineForFail(string pattern)
        {
            // Only the first key with this prefix is used; any further fail flags with the same
            // prefix are ignored.
            var failKey = Cmdline.Keys.FirstOrDefault(x => x.StartsWith(pattern, StringComparison.InvariantCultureIgnoreCase));
            if (!String.IsNullOrEmpty(failKey))
            {
                WriteLog(LogLevel.Verbose, $"Fail flag Detected - {failKey}");
                // The rest of the key is a package id prefix: -FailAfter_Core selects every bundle
                // package whose Id starts with Core, ignoring case.
                var id = failKey.Substring(pattern.Length);
                foreach (var package in _bootstrapperData.Data.Packages.Where(x => x.Id.StartsWith(id, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Id).ToList())
                {
                    // The variable is the pattern without its dash plus the full package id, e.g.
                    // FailAfter_CorePkg. FailAtEnd variables are set only when the engine already
                    // defines them; FailAfter ones are always set.
                    var variable = string.Format("{0}{1}", pattern.Substring(1), package);
                    if (pattern.Equals(FailPatterns.Failatend) &&
                        _engine != null && _engine.StringVariables.Contains(variable))
                    {
                        SetEngineVariable(variable, "1");
                    }
                    if (pattern.Equals(FailPatterns.Failafter))
                    {
                        SetEngineVariable(variable, "1");
                    }
                }
                // The literal id all also sets FailAtEnd_all or FailAfter_all. This comes on top
                // of any packages whose Id starts with all.
                if (id.Equals("all", StringComparison.InvariantCultureIgnoreCase))
                {
                    var variable = $"{pattern.Substring(1)}{id.ToLower()}";
                    SetEngineVariable(variable, "1");
                }
            }
        }

        /// <summary>
        /// InstallFolder is always set. It takes the argument's full path when that is writable,
        /// and Defines.DefaultPathText otherwise, including for a malformed path.
        /// </summary>
        private void CheckCmdLineForInstallFolder()
        {
            if (!Cmdline.ContainsKey("-InstallFolder"))
            {
                SetEngineVariable("InstallFolder", Defines.DefaultPathText);
                return;
            }

            WriteLog(LogLevel.Verbose, "Got install folder path. Checking if path is valid");
            try
            {
                // GetFullPath resolves a relative path against the current directory and throws on
                // a malformed one; the catch then falls through to the default path.
                var path = Path.GetFullPath(Cmdline["-InstallFolder"]);
                if (Tools.HasWritePermissionOnDir(path))
                {
                    WriteLog(LogLevel.Verbose, $"Path is correct - {path}");
                    SetEngineVariable("InstallFolder", path);
                    return;
                }
                WriteLog(LogLevel.Error, $"No permissions for writing to {path}");
            }
            catch (Exception e)
            {
                WriteLog(LogLevel.Error, $"Incorrect path: {e.Message}");
            }

            SetEngineVariable("InstallFolder", Defines.DefaultPathText);
        }

        private void CheckCmdLineForDstUnpacker()
        {
            const string dstUnpackingProgram = "-DstUnpackingProgram";
            if (!Cmdline.ContainsKey(dstUnpackingProgram))
            {
                return;
            }

            // Enum.TryParse ignores case here. A failed parse is only logged and does not set
            // ValidateError.
            var message = Enum.TryParse(Cmdline[dstUnpackingProgram], true, out DstUnpacker)
                ? $"{dstUnpackingProgram} was set to {DstUnpacker}"
                : $"{dstUnpackingProgram} parse failed";

            WriteLog(LogLevel.Verbose, message);
        }

        private void TryingToExtract(string[] args)
        {
            // Only the first argument is examined, so a -x: appearing later on the line is treated
            // as an ordinary flag.
            if (args.Length != 0 &&
                args[0].StartsWith("-x:", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    var path = args[0].Substring(3);
                    int i;
                    // A path containing spaces arrives split over several arguments, which are
                    // rejoined with single spaces until one starts with '-'. For example, -x:C:\My
                    // Out -q yields the path C:\My Out.
                    for (i = 1; i < args.Length &&
                           !args[i].StartsWith("-"); i++)
                    {
                        path = path + " " + args[i];
                    }

                    WriteLog(LogLevel.Verbose, $"Extract path - {path}");
                    var absolutePath = Path.GetFullPath(path);
                    WriteLog(LogLevel.Verbose, $"Absolute path - {absolutePath}");
                    path = absolutePath;
                    Extract(path);
                }
                catch (Exception e)
                {
                    WriteLog(LogLevel.Verbose, $"Something wrong with path: {e.Message}");
                    ValidateError = true;
                }
                // Set even after a failure, so the constructor skips normal parsing in both cases.
                ExractDetected = true;
            }
        }

        private void Extract(string extractPath)
        {
            var extractor = new MsiExtractor(_engine);
            WriteLog(LogLevel.Verbose, $"Extracting files to {extractPath}");
            // Reads from the bundle file named by the WixBundleOriginalSource engine variable; any
            // throw here is caught in TryingToExtract.
            extractor.ExtractComponentInstallersFromBundle(_engine.StringVariables["WixBundleOriginalSource"], extractPath);
            WriteLog(LogLevel.Verbose, "Extracted succesfully!");
        }

        /// <summary>
        /// -pc needs a non-empty -f with at least as many ';' groups as packages, and -p with -f
        /// as many groups as packages. The first failed check sets ValidateError and stops.
        /// </summary>
        private void CheckCmdFlagsValid()
        {
            WriteLog(LogLevel.Verbose, "Validate command line");
            // Runs first, so when both -p and -pc are present, a -p group mismatch is the only
            // error reported.
            if (Cmdline.ContainsKey("-p") && Cmdline.ContainsKey("-f") && Cmdline["-f"].Split(';').Length < Cmdline["-p"].Split(',').Length)
            {
                WriteLog(LogLevel.Error, "-f length can't be less then -p length");
                ValidateError = true;
                return;
            }
            if (Cmdline.ContainsKey("-pc"))
            {
                if (!Cmdline.ContainsKey("-f"))
                {
                    WriteLog(LogLevel.Error, "command line must contain -f flag with -pc");
                    ValidateError = true;
                    return;
                }
                WriteLog(LogLevel.Verbose, "Checking pc and f flags from command line");
                if (Cmdline["-pc"].Length == 0)
                {
                    WriteLog(LogLevel.Error, "-pc can't be empty");
                    ValidateError = true;
                    return;
                }
                if (Cmdline["-f"].Length == 0)
                {
                    WriteLog(LogLevel.Error, "-f can't be empty");
                    ValidateError = true;
                    return;
                }
                var packages = Cmdline["-pc"].Split(',');
                var allFeatures = Cmdline["-f"].Split(';');
                if (allFeatures.Length < packages.Length)
                {
                    WriteLog(LogLevel.Error, "-f length can't be less then -pc length");
                    ValidateError = true;
                    return;
                }
                CheckFvalid(packages, allFeatures);
            }
        }

        /// <summary>
        /// Matches each -pc id to the first bundle package whose Id contains it anywhere, ignoring
        /// case. It then checks that every feature in that package's ';' group is declared by the
        /// package, with a leading '+' stripped first. For -pc=Core -f=+A,B, the package matched by
        /// Core must declare features A and B. The first unknown package or feature sets
        /// ValidateError and stops.
        /// </summary>
        private void CheckFvalid(string[] packages, string[] allFeatures)
        {
            int i = 0;
            foreach(var packageId in packages)
            {
                var package = _bootstrapperData.Data.Packages.FirstOrDefault(x => x.Id.IndexOf(packageId, StringComparison.InvariantCultureIgnoreCase) != -1);
                if(package == null)
                {
                    WriteLog(LogLevel.Error, $"Unknown package id - {packageId}");
                    ValidateError = true;
                    return;
                }
                // An empty group, such as the second one in -f=A;, means nothing to check; i still
                // advances so that groups stay aligned with packages.
                if(allFeatures[i].Length == 0)
                {
                    i++;
                    continue;
                }
                foreach(var featureId in allFeatures[i].Split(',').Select(x => (x.StartsWith("+") ? x.Substring(1) : x)))
                {
                    if(package.PackageFeatures.FirstOrDefault(x => x.Feature.Equals(featureId, StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        WriteLog(LogLevel.Error, $"Unknown feture id - {featureId} in package - {package.Id}. All features: {JsonConvert.SerializeObject(package.PackageFeatures)}");
                        ValidateError = true;
                        return;
                    }
                }
                i++;
            }
            return;
        }

        private void FixWrongSituations(BootstrapperApplication bootstrapperApplication)
        {
            if (!Cmdline.ContainsKey("-productPath"))
            {
                WriteLog(LogLevel.Error, "WARNING!!! No -productPath in cmdLine");
                InstallerState = InstallerStates.RanFromWrongDistributive;
                // For an embedded uninstall that lacks -productPath, an empty -burnsilentuninstall
                // flag is added so that later ContainsKey checks see it.
                if (bootstrapperApplication.Command.Action == LaunchAction.Uninstall &&
                    bootstrapperApplication.Command.Display == Display.Embedded)
                {
                    Cmdline["-burnsilentuninstall"] = "";
                }
            }
        }

        private void WriteLog(LogLevel level, string message)
        {
            // Logging is skipped entirely when the object was built without an engine.
            _engine?.Log(level, message);
        }

        private void SetEngineVariable(string variable, string value)
        {
            if (_engine != null) _engine.StringVariables[variable] = value;
        }

        /// <summary>
        /// Maps the parsed DstUnpacker to its executable file name; any other value logs an error
        /// and yields an empty string.
        /// </summary>
        internal string GetDstUnpackerName()
        {
            switch (DstUnpacker)
            {
                case DstUnpacker.KeySetup: return "KeySetup.exe";
                case DstUnpacker.RolloutClient: return "Lantevan.RolloutClient.exe";
                default:
                    WriteLog(LogLevel.Error, $"Unexpected switch case: {DstUnpacker}");
                    return string.Empty;
            }
        }
    }
}
