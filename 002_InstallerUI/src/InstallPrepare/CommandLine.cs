/*
 * Turns the bootstrapper's argument array into a case-insensitive flag dictionary, derives
 * installer switches from it, validates package and feature selections, and copies selected values
 * into engine variables. The full Initialize first looks for a -x: extract request. If it finds
 * one, it unpacks the bundle's component installers and stops; otherwise it merges flags from the
 * Cmdline_add engine variable, parses the arguments and handles a missing -productPath. The
 * shorter Initialize only parses. Afterwards callers pass their component maps to the two
 * CheckCmdLineFor...Features methods, which index -f groups on the assumption that parsing-time
 * validation has already run. The export is shared, so every importer sees the same parsed state.
 */
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using JetBrains.Annotations;
using InstallerUI.ConfigActions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.Msi;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace InstallerUI.InstallPrepare
{
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Export(typeof(ICommandLine))]
	public class CommandLine : ICommandLine
	{

		//--------------------------------------------------------------------------------------------

		public CommandLine()
		{
			// Keys ignore case, so -Quiet and -quiet are one flag, and a flag given twice keeps
			// the last value written.
			Cmdline = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		}
		
		//--------------------------------------------------------------------------------------------

		public Dictionary<string, string> Cmdline { get; }
		/// <summary>
		/// Stays true unless -deleteuserdata is given with a value other than yes; see
		/// CheckCmdLineForDeleteuserdata.
		/// </summary>
		public bool SaveUserData { get; set; } = true;
		public bool Autoreboot { get; set; }
		public bool DowngradeApproved { get; set; }
		public bool SkipCheckingInCompability { get; set; }
		public bool TechnicallySilentFlag { get; set; }
		public bool InstallerSilentFlag { get; set; }
		/// <summary>
		/// Set by a failed extraction or by the -p/-pc/-f checks. No parsing step resets it to
		/// false, so callers read it after Initialize.
		/// </summary>
		public bool ValidateError { get; private set; }
		/// <summary>
		/// When true, the full Initialize returns before any flag parsing, so Cmdline stays empty.
		/// </summary>
		public bool ExtractDetected { get; private set; }
		public InstallerStates InstallerState { get; private set; }
		/// <summary>
		/// A field rather than a property because CheckCmdLineForDstUnpacker passes it directly as
		/// the out argument of Enum.TryParse.
		/// </summary>
		public DstUnpacker DstUnpacker;

		//--------------------------------------------------------------------------------------------

		public CommandLine Initialize(IEngineWrapper engine, string[] cmdline, Display display, LaunchAction action, IBootstrapperApplicationData bootstrapperData)
		{
			// Both fields are stored first because every later step logs through _engine, and the
			// fail-flag handling reads _bootstrapperData.
			_engine = engine;
			_bootstrapperData = bootstrapperData;
			_engine.Log(LogLevel.Verbose,"Command.GetCommandLineArgs - "+JsonConvert.SerializeObject(cmdline));
			TryingToExtract(cmdline);
			if (DetectInterruptedProcessFlag()) {
				return this;
			}
			// Must run before ParseCommandLine, which merges _cmdLineAdd's flags ahead of the real
			// arguments.
			ParseEngineCommandLineAdd();
			ParseCommandLine(cmdline);
			FixWrongSituations(display, action);
			return this;
		}

		//--------------------------------------------------------------------------------------------

		public CommandLine Initialize(IEngineWrapper engine, string[] cmdline, IBootstrapperApplicationData bootstrapperData = null)
		{
			// Parses only: there is no extract check and no -productPath handling, and _cmdLineAdd
			// is not reloaded, so flags loaded by an earlier full Initialize are merged again.
			_engine = engine;
			_bootstrapperData = bootstrapperData;
			ParseCommandLine(cmdline);
			return this;
		}
		
		//--------------------------------------------------------------------------------------------
		
		public bool ContainsKey(string key)
		{
			return Cmdline.ContainsKey(key);
		}
	
		//--------------------------------------------------------------------------------------------
		
		public string this[string key] => Cmdline[key];
	
		//--------------------------------------------------------------------------------------------
		
		public void SetProductPath(string productPath)
		{
			// Overwrites any parsed value. InstallerState is not recomputed, because that only
			// happens inside the full Initialize.
			Cmdline["-productPath"] = productPath;
		}
	
		//--------------------------------------------------------------------------------------------

		public void CheckCmdLineForPackageAndFeatures(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage)
		{
			// -p lists packages separated by commas, and -f holds one comma-separated feature
			// group per package, with groups separated by semicolons. For example -p=A,B -f=x,y;z
			// gives A:{x:true,y:true} and B:{z:true}, replacing any earlier map for A or B.
			if (Cmdline.ContainsKey("-p") && Cmdline.ContainsKey("-f"))
			{
				string[] packages = Cmdline["-p"].Split(',');
				string[] features = Cmdline["-f"].Split(';');

				for (int i = 0; i < packages.Length; i++)
				{
					var resultDict = new Dictionary<string, bool>();
					// Pairs -p and -f by position; CheckCmdFlagsValid rejects more packages than
					// feature groups.
					foreach (string x in features[i].Split(','))
					{
						resultDict[x] = true;
					}
					usedComponents[packages[i]] = resultDict;
					somethingInstallInPackage[packages[i]] = true;
				}
				_engine.Log(LogLevel.Verbose, "Set of components for silent install - " + JsonConvert.SerializeObject(usedComponents));
			}
		}

		//--------------------------------------------------------------------------------------------

		public void CheckCmdLineForPackageChangesAndFeatures(Dictionary<string, Dictionary<string, bool>> usedComponents, Dictionary<string, bool> somethingInstallInPackage, Dictionary<string, bool> actualPackages, ChosenPath chosenPath)
		{
			// -pc changes the features of packages already in usedComponents rather than building
			// a new set, and it needs -f for its groups.
			if (!ContainsKey("-pc") || !ContainsKey("-f"))
			{
				return;
			}
			if (chosenPath != ChosenPath.Install)
			{
				_engine.Log(LogLevel.Verbose, $"WARNING!!! Final path is {chosenPath} (not Install). -pc and -f flags will be ignored!");
				return;
			}
			_engine.Log(LogLevel.Verbose, "Parsing pc and f flags from command line");
			string[] partPackages = this["-pc"]?.Split(',');
			string[] features = this["-f"]?.Split(';');
			if (partPackages == null)
			{
				return;
			}
			for (int i = 0; i < partPackages.Length; i++)
			{
				// A JSON round trip gives a deep copy, so the loops below enumerate the copy while
				// writing into usedComponents and its inner dictionaries.
				Dictionary<string, Dictionary<string, bool>> backupDictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, bool>>>(JsonConvert.SerializeObject(usedComponents));

				if (backupDictionary != null && features != null)
				{
					string[] partFeatures = features[i].Split(',');
					foreach (string partPackage in backupDictionary.Keys)
					{
						// A -pc entry matches any usedComponents key that contains it (ignoring
						// case) and is marked true in actualPackages. Only the first such key is
						// changed, because both branches break.
						if (partPackage.IndexOf(partPackages[i], StringComparison.OrdinalIgnoreCase) != -1 && actualPackages.ContainsKey(partPackage) && actualPackages[partPackage])
						{
							// An empty group, as in -pc=A,B -f=;x, switches off every feature of
							// the matched package and marks the package as having nothing to
							// install.
							if (partFeatures.Length == 0 || partFeatures[0] == "")
							{
								somethingInstallInPackage[partPackage] = false;
								foreach (var userComponents in backupDictionary[partPackage])
								{
									usedComponents[partPackage][userComponents.Key] = false;
								}
								break;
							}
							foreach (string partFeature in partFeatures)
							{
								// A leading + switches the feature on, and a bare name switches it
								// off. For -f=+a,b, feature a becomes true and b false, so the
								// package still installs because one value is true.
								bool featureOn = partFeature[0] == '+';
								string featureId = featureOn ? partFeature.Substring(1) : partFeature;
								string keyToSetForUsedComponents = usedComponents[partPackage].Keys.FirstOrDefault(x => x.Equals(featureId, StringComparison.InvariantCultureIgnoreCase));
								if (keyToSetForUsedComponents != null)
								{
									usedComponents[partPackage][keyToSetForUsedComponents] = featureOn;
								}
								else
								{
									_engine.Log(LogLevel.Error, $"WARNING!!! Strange, but {partPackage} doesn't contain feature: {featureId}");
								}
							}
							somethingInstallInPackage[partPackage] = usedComponents[partPackage].Values.Contains(true);
							break;
						}
					}
				}
			}
			_engine.Log(LogLevel.Verbose, "Set of components for silent install with components - " + JsonConvert.SerializeObject(usedComponents));
		}
	
		//--------------------------------------------------------------------------------------------

		public string GetDstUnpackerName()
		{
			string result;
			// Maps the chosen unpacker to its executable name. Any other value logs at severity
			// level and yields an empty string.
			switch (DstUnpacker)
			{
				case DstUnpacker.KeySetup:
					result = "KeySetup.exe";
					break;
				case DstUnpacker.RolloutClient:
					result = "Lantevan.RolloutClient.exe";
					break;
				default:
					_engine.LogSeverity(string.Format("[{0}]: unsupported value {1}.", "GetDstUnpackerName", DstUnpacker), null, SeverityLevel.Severity);
					result = string.Empty;
					break;
			}
			return result;
		}

//////////////////////////////////////////////////////////////////////////////////////////////

		#region Command Line Parsing


		private void ParseEngineCommandLineAdd()
		{
			// _cmdLineAdd is created only when the engine has a Cmdline_add variable; otherwise it
			// stays null and CheckAddFlags receives null.
			if (_engine.Contains("Cmdline_add"))
			{
				_cmdLineAdd = new CmdLineAdd(_engine);
			}
		}


		public static bool ParseKeyValueEqualityForm(string input, out string key, out string value)
		{
			int indexOfEquality = input.IndexOf("=", StringComparison.OrdinalIgnoreCase);
			// The equals sign must come after at least one character. "-p=A,B" gives key -p and
			// value A,B and returns true; "-quiet" and "=x" keep the whole text as the key with an
			// empty value and return false; "-f=" gives key -f with an empty value.
			bool inputContainsEquality = indexOfEquality > 0;
			key = inputContainsEquality ? input.Substring(0, indexOfEquality) : input;
			value = (inputContainsEquality && indexOfEquality + 1 < input.Length) ? input.Substring(indexOfEquality + 1) : string.Empty;
			return inputContainsEquality;
		}

		private void ParseCommandLine(string[] cmdline)
		{
			_engine.Log(LogLevel.Verbose, "Start parsing cmdline");
			// Clearing first means a second Initialize does not keep flags from the first.
			Cmdline.Clear();
			// Added flags go in before the real arguments, so an argument with the same key
			// replaces them.
			CheckAddFlags(_cmdLineAdd?.Data);

			// populate cmdline dictionary
			foreach (var item in cmdline)
			{
				ParseKeyValueEqualityForm(item, out string key, out string value);
				Cmdline[key] = value;
			}

			// The order matters: CheckCmdFlagsValid must precede any use of -p/-pc/-f, and
			// ProcessCmdProperties sees the whole dictionary, including added flags.
			CheckCmdLineForInstallerSilent();
			CheckCmdLineForTechnicallySilent();
			CheckCmdLineForAutorestart();
			CheckCmdLineForSkipStarting();
			CheckCmdLineForXml();
			CheckCmdLineForDeleteuserdata();
			CheckCmdLineForInstallFolder();
			CheckCmdLineForDowngrade();
			CheckCmdLineForFailInstallation();
			CheckCmdFlagsValid();
			CheckCmdLineForDstUnpacker();
			ProcessCmdProperties();
			CheckCmdLineForSkipIncompatibility();
			if (Cmdline.Count != 0)
			{
				_engine.Log(LogLevel.Verbose, "Parsed commandLine - " + JsonConvert.SerializeObject(Cmdline));
			}
		}


		private void CheckAddFlags(CmdLineAddData data)
		{
			var flags = data?.Flags;
			if (flags == null)
			{
				return;
			}

			foreach (var flag in flags)
			{
				Cmdline[flag.Key] = flag.Value;
			}
		}

		private void CheckCmdLineForTechnicallySilent()
		{
			// These three keys also turn on InstallerSilentFlag, so this flag always implies the
			// other.
			if (!(Cmdline.ContainsKey("-silentrepair") || Cmdline.ContainsKey("-silentuninstall") || Cmdline.ContainsKey("-burnsilentuninstall")))
			{
				return;
			}
			_engine.Log(LogLevel.Verbose, "Technical flag of silent detected.");
			TechnicallySilentFlag = true;
		}


		private void CheckCmdLineForInstallerSilent()
		{
			if (!(Cmdline.ContainsKey("-silentrepair") || Cmdline.ContainsKey("-silentuninstall") ||
				Cmdline.ContainsKey("-burnsilentuninstall") || Cmdline.ContainsKey("-quiet") ||
				Cmdline.ContainsKey("-q") || Cmdline.ContainsKey("-silent") ||
				Cmdline.ContainsKey("-s") || Cmdline.ContainsKey("/q") ||
				Cmdline.ContainsKey("/qn") || Cmdline.ContainsKey("-x:")))
			{
				return;
			}
			_engine.Log(LogLevel.Verbose, "Installer flag of silent detected.");
			InstallerSilentFlag = true;
		}


		private void CheckCmdLineForSkipIncompatibility()
		{
			// Only -silentrepair, -burnsilentuninstall or -force skip the compatibility check;
			// -silentuninstall does not.
			if (!(Cmdline.ContainsKey("-silentrepair") || Cmdline.ContainsKey("-burnsilentuninstall") || Cmdline.ContainsKey("-force")))
			{
				return;
			}
			_engine.Log(LogLevel.Verbose, "Ignoring compatibility analyze flag detected.");
			SkipCheckingInCompability = true;
		}


		private void CheckCmdLineForAutorestart()
		{
			if (Cmdline.ContainsKey("-autorestart"))
			{
				_engine.Log(LogLevel.Verbose, "Autorestart ON");
				Autoreboot = true;
			}
		}


		private void CheckCmdLineForSkipStarting()
		{
			if (Cmdline.ContainsKey("-SkipStartingMonitorAfterInstall"))
			{
				_engine.Log(LogLevel.Verbose, "Transfer SkipStartingMonitorAfterInstall to packages");
				// The flag's value, even an empty one, is copied as-is into the engine variable.
				_engine["SkipStartingMonitorAfterInstall"] = Cmdline["-SkipStartingMonitorAfterInstall"];
			}
		}


		private void CheckCmdLineForXml()
		{
			if (Cmdline.ContainsKey("-xml"))
			{
				_engine["XmlPath"] = Cmdline["-xml"];
			}
		}


		private void CheckCmdLineForDeleteuserdata()
		{
			if (Cmdline.ContainsKey("-deleteuserdata"))
			{
				// The comparison ignores case, so YES and Yes also turn SaveUserData off. An empty
				// value leaves it true.
				SaveUserData = string.Compare(Cmdline["-deleteuserdata"], "yes", true, CultureInfo.InvariantCulture) != 0;
			}
		}


		private void CheckCmdLineForDowngrade()
		{
			if (Cmdline.ContainsKey("-downgrade"))
			{
				_engine.Log(LogLevel.Verbose, "Downgrade Approved");
				DowngradeApproved = true;
			}
		}


		private void CheckCmdLineForFailInstallation()
		{
			// The two fail patterns are handled independently, so both may be given at once.
			CheckCmdLineForFail(FailPatterns.Failatend);
			CheckCmdLineForFail(FailPatterns.Failafter);
		}


		private void CheckCmdLineForFail(string pattern)
		{
			// Only the first key that starts with the pattern is used; its remainder is a
			// package-id prefix.
			var foundKey = Cmdline.Keys.FirstOrDefault(x => x.StartsWith(pattern, StringComparison.InvariantCultureIgnoreCase));
			if (string.IsNullOrEmpty(foundKey))
			{
				return;
			}
			_engine.Log(LogLevel.Verbose, "Fail flag Detected - " + foundKey);
			var id = foundKey.Substring(pattern.Length);
			// An empty remainder matches every package, because each Id starts with the empty
			// string.
			var allPackages = _bootstrapperData.Data.Packages.Where(x => x.Id.StartsWith(id, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Id).ToList();
			foreach (var package in allPackages)
			{
				// The variable name is the pattern without its first character, followed by the
				// package Id.
				var variable = pattern.Substring(1) + package;
				// The at-end variant only sets variables the engine already defines, while the
				// after variant creates them.
				if (pattern.Equals(FailPatterns.Failatend) && _engine.Contains(variable))
				{
					_engine[variable] = "1";
				}
				if (pattern.Equals(FailPatterns.Failafter))
				{
					_engine[variable] = "1";
				}
			}
			// A remainder of "all" also sets one extra variable, in addition to any packages whose
			// Id starts with "all".
			if (id.Equals("all", StringComparison.InvariantCultureIgnoreCase))
			{
				_engine[pattern.Substring(1) + "all"] = "1";
			}
		}


		private void CheckCmdLineForInstallFolder()
		{
			// Receives this instance so it can read the already parsed dictionary.
			DefaultInstallPath.ExtractDefaultInstallPath(_engine, this);
		}


		private void CheckCmdLineForDstUnpacker()
		{
			string flagName = "-DstUnpackingProgram";
			if (!Cmdline.ContainsKey(flagName))
			{
				return;
			}

			// Parsing ignores case. On failure TryParse leaves the field at the enum's default
			// value, so an earlier setting is lost.
			string message = Enum.TryParse(Cmdline[flagName], true, out DstUnpacker) ? string.Format("{0} was set to {1}", flagName, DstUnpacker) : flagName + " parse failed";
			_engine.Log(LogLevel.Verbose, message);
		}

		private void ProcessCmdProperties()
		{
			// IsMatch searches the whole key, so any key containing one of these punctuation
			// characters (for example - / : = ; @ #) is skipped. Letters, digits, spaces and
			// underscore pass, so MY_PROP=1 becomes an engine variable but -xml=a does not.
			string regExpPattern = "(^[$-/:-?{-~!^_`\\[\\]@#\\\\\"])?[$-/:-?{-~!^`\\[\\]@#\\\\\"]";
			foreach (var param in Cmdline)
			{
				// Keys with empty values are also skipped, so bare switches never reach the
				// engine.
				if (!string.IsNullOrEmpty(param.Value) && !Regex.IsMatch(param.Key, regExpPattern))
				{
					_engine[param.Key] = param.Value;
				}
			}
		}


		#endregion
	
//////////////////////////////////////////////////////////////////////////////////////////////

		#region Try to extract
	
		public bool DetectInterruptedProcessFlag()
		{
			return ExtractDetected;
		}

		private void TryingToExtract([CanBeNull] string[] args)
		{
			try
			{
				string extractPath = GetExtractPath(args);
				ExtractDetected = extractPath.IsNotNullOrWhiteSpace();
				if (!ExtractDetected) {
					return;
				}
				string sourcePath = GetSourcePath(_engine, args);
				// ValidateError is only assigned here when extraction was requested, so a normal
				// run keeps its earlier value.
				ValidateError = !Extract(_engine, sourcePath, extractPath);
			}
			catch (Exception ex) when (ex.IsOverallHandledException())
			{
				// The exception filter means only exceptions matching IsOverallHandledException
				// are caught and turned into ValidateError; others propagate out of Initialize.
				_engine.Log(LogLevel.Verbose, "Something wrong with path: " + ex.Message);
				ValidateError = true;
			}
		}

		[CanBeNull]
		internal static string GetSourcePath(IEngineWrapper engine, [CanBeNull] string[] args)
		{
			// Without this engine variable there is no bundle to extract from, and Extract then
			// returns false.
			if (!engine.Contains("WixBundleOriginalSource"))
			{
				engine.LogVerbose("Warning! No bundle source path. Probably bootstrapper running in a wrong state");
				return null;
			}
			var burnOriginalSource = engine["WixBundleOriginalSource"];
			// A -burnTempPath: argument takes priority over the original source, but only if the
			// file it names exists.
			int tempIndex = args == null ? -1 : Array.FindIndex(args, 0, x => x.StartsWith("-burnTempPath:", StringComparison.InvariantCultureIgnoreCase));
			if (args == null || tempIndex < 0) {
				return burnOriginalSource;
			}

			// Surrounding quotes are trimmed before GetFullPath resolves the path against the
			// current directory.
			var burnTempPath = Path.GetFullPath(args[tempIndex].Substring("-burnTempPath:".Length).Trim(new[] { '"' }));
			engine.Log(LogLevel.Verbose, "Absolute source path - " + burnTempPath);
			var finalSource = File.Exists(burnTempPath) ? burnTempPath : burnOriginalSource;
			engine.Log(LogLevel.Verbose, "Burn path - " + finalSource);
			return finalSource;
		}

		[CanBeNull]
		private string GetExtractPath([CanBeNull] string[] args)
		{
			// Only the first -x: argument is used.
			int index = args == null ? -1 : Array.FindIndex(args, 0, x => x.StartsWith("-x:", StringComparison.InvariantCultureIgnoreCase));
			if (args == null || index < 0) {
				return null;
			}

			var joinedPath = new StringBuilder(args[index].Substring("-x:".Length));
			var i = index + 1;
			// A path with spaces can arrive split into several arguments. Following arguments are
			// joined back with single spaces until one starts with -, or contains = or :. For
			// example "-x:C:\My", "Files", "-quiet" gives C:\My Files.
			for (; i < args.Length && !(args[i].StartsWith("-", StringComparison.Ordinal) || args[i].Contains("=") || args[i].Contains(":")); i++)
			{
				joinedPath.Append(" ");
				joinedPath.Append(args[i]);
			}
			string extractPath = joinedPath.ToString();
			_engine.Log(LogLevel.Verbose, "Extract path - " + extractPath);
			string absolutePath = Path.GetFullPath(extractPath);
			_engine.Log(LogLevel.Verbose, "Absolute path - " + absolutePath);
			return absolutePath;
		}

		internal static bool Extract(IEngineWrapper engine, [CanBeNull] string sourcePath, [CanBeNull] string extractPath)
		{
			// A missing source or target returns false rather than throwing, so TryingToExtract
			// records it as ValidateError.
			if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(extractPath)) {
				return false;
			}

			MsiExtractor componentExtractor = new MsiExtractor(engine);
			engine.Log(LogLevel.Verbose, "Extracting files to " + extractPath);
			// Exceptions from the extractor are not caught here; they reach the filter in
			// TryingToExtract.
			componentExtractor.ExtractComponentInstallersFromBundle(sourcePath, extractPath);
			engine.Log(LogLevel.Verbose, "Extracted successfully!");
			return true;
		}
	

		#endregion

//////////////////////////////////////////////////////////////////////////////////////////////

		#region Validations


		private void CheckCmdFlagsValid()
		{
			_engine.Log(LogLevel.Verbose, "Validate command line");
			// Checks stop at the first failure. For -p=A,B -f=x there is one group for two
			// packages, so the check fails.
			if (Cmdline.ContainsKey("-p") && Cmdline.ContainsKey("-f") && Cmdline["-f"].Split(';').Length < Cmdline["-p"].Split(',').Length)
			{
				_engine.Log(LogLevel.Error, "-f length can't be less then -p length");
				ValidateError = true;
				return;
			}
			if (Cmdline.ContainsKey("-pc"))
			{
				if (!Cmdline.ContainsKey("-f"))
				{
					_engine.Log(LogLevel.Error, "command line must contain -f flag with -pc");
					ValidateError = true;
					return;
				}

				_engine.Log(LogLevel.Verbose, "Checking pc and f flags from command line");
				// Both -pc and -f must have values here, although an individual group inside -f
				// may still be empty.
				if (Cmdline["-pc"].Length == 0)
				{
					_engine.Log(LogLevel.Error, "-pc can't be empty");
					ValidateError = true;
					return;
				}

				if (Cmdline["-f"].Length == 0)
				{
					_engine.Log(LogLevel.Error, "-f can't be empty");
					ValidateError = true;
					return;
				}

				string[] allPackages = Cmdline["-pc"].Split(',');
				string[] allFeatures = Cmdline["-f"].Split(';');

				if (allFeatures.Length < allPackages.Length)
				{
					_engine.Log(LogLevel.Error, "-f length can't be less then -pc length");
					ValidateError = true;
					return;
				}

				CheckFvalid(allPackages, allFeatures);
			}
		}


		private void CheckFvalid(string[] packages, string[] allFeatures)
		{
			int idxFeatures = 0;
			foreach (var packageId in packages)
			{
				// Package ids are matched by substring, ignoring case, as in
				// CheckCmdLineForPackageChangesAndFeatures, so the first package containing the
				// text is the one checked.
				Package package = _bootstrapperData.Data.Packages.FirstOrDefault(x => x.Id.IndexOf(packageId, StringComparison.InvariantCultureIgnoreCase) != -1);
				if (package == null)
				{
					_engine.Log(LogLevel.Error, "Unknown package id - " + packageId);
					ValidateError = true;
					return;
				}

				// idxFeatures advances once per package in both branches, so package n is always
				// checked against group n.
				if (allFeatures[idxFeatures].Length == 0)
				{
					// Empty feature list - nothing to check, need to increase index counter
					idxFeatures++;
				}
				else
				{
					var features = allFeatures[idxFeatures].Split(',');
					foreach (var feature in features)
					{
						// An empty name from text like "A,,B" is no feature and is refused below.
						string featureId = feature.StartsWith("+", StringComparison.Ordinal) ? feature.Substring(1) : feature;
						PackageFeature pkgFeature = package.PackageFeatures.FirstOrDefault(x => x.Feature.Equals(featureId, StringComparison.InvariantCultureIgnoreCase));
						if (pkgFeature == null)
						{
							_engine.Log(LogLevel.Error, "Unknown feture id - " + featureId + " in package - " + package.Id + ". All features: " + JsonConvert.SerializeObject(package.PackageFeatures));
							ValidateError = true;
							return;
						}
					}
					idxFeatures++;
				}
			}
		}


		#endregion
	
//////////////////////////////////////////////////////////////////////////////////////////////
		private void FixWrongSituations(Display display, LaunchAction action)
		{
			// A missing -productPath is treated as an already installed product.
			if (!Cmdline.ContainsKey("-productPath"))
			{
				_engine.Log(LogLevel.Error, "WARNING!!! No -productPath in cmdLine");
				InstallerState = InstallerStates.Installed;
				if (LaunchAction.Uninstall == action && Display.Embedded == display)
				{
					// An embedded uninstall without -productPath gets the silent uninstall flag.
					// This runs after the silent checks, so it shows up through ContainsKey but
					// does not change TechnicallySilentFlag or InstallerSilentFlag.
					Cmdline["-burnsilentuninstall"] = "";
				}
			}
		}

		#region Injected into this class
		/// <summary>
		/// Set by Initialize. Every parsing and logging step depends on it, so no other member
		/// should be used before Initialize.
		/// </summary>
		private IEngineWrapper _engine;
		private IBootstrapperApplicationData _bootstrapperData;
		/// <summary>
		/// Null unless the full Initialize found a Cmdline_add variable.
		/// </summary>
		private ICmdLineAdd _cmdLineAdd;
		#endregion
	}
}
