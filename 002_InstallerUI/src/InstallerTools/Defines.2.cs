namespace InstallerUI.src.InstallerTools
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Resources;

    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    using InstallerUI.Properties;

    /// <summary>
    /// Class contain value of the language.
    /// </summary>
    public static class Defines
    {
        #region Cultures

        /// <summary>
        /// List of supported languages 
        /// </summary>
        private static Dictionary<string, string> _cultures = new Dictionary<string, string>()
        {
            {"Default", "en-Us"},
            {"RUS", "ru-Ru"},
            {"ENU", "en-Us"},
            {"ENG", "en-Us"},
            {"DEU", "de-De"},
            {"ESN", "es-Es"},
            {"PTB", "pt-Pt"},
            {"FRA", "fr-Fr" }
        };

        /// <summary>
        /// This value contains formatted strings from resource
        /// </summary>
        private static Dictionary<string, string> _defines;
        #endregion

        /// <summary>
        /// Path to install program
        /// </summary>
        public static string DefaultPathText = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\LanteVan";

        /// <summary>
        /// Measures of file sizes
        /// </summary>
        public static string[] SizeSuffixes = {
            Resources.SizeSuffixes_byte,
            Resources.SizeSuffixes_kb,
            Resources.SizeSuffixes_mb,
            Resources.SizeSuffixes_gb,
            Resources.SizeSuffixes_tb
        };

        /// <summary>
        /// Path to find reboot before installation files 
        /// </summary>
        public static readonly string RebootFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LanteVan.Admin\InstallerData\RebootRequired";

        /// <summary>
        /// Return localized string by key
        /// </summary>
        /// <param name="parameter">variable name</param>
        /// <returns>localized variable</returns>
        public static string GetLocalizedString(string parameter)
        {
            // Unknown keys yield an empty string. Before Init has run, _defines is null and this
            // throws.
            return _defines.ContainsKey(parameter) ? _defines[parameter] : string.Empty;
        }

        /// <summary>
        /// Initialization of the value
        /// </summary>
        /// <param name="engine">DI engine</param>
        /// <param name="culture">Culture from UI</param>
        public static void Init(Engine engine, string culture)
        {
            // Invariant resources go in first so every key has a fallback. The culture-specific
            // set read later overwrites only the keys it contains.
            ResourceSet rs = Resources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            _defines = new Dictionary<string, string>();

            engine.Log(LogLevel.Verbose, "Getting default culture values");

            foreach (DictionaryEntry de in rs)
            {
                _defines[de.Key.ToString()] = de.Value.ToString();
            }

            // The code is matched upper-cased, so "enu" works, and any unlisted code falls back to
            // en-Us. A null culture throws here.
            string currentCulture = _cultures.ContainsKey(culture.ToUpper()) ? _cultures[culture.ToUpper()] : _cultures["Default"];

            // changes culture of current thread
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo(currentCulture);
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(currentCulture);

            // magic appears here. this method get the names of the elements, and then comparse the needs culture with locale elements from resources
            ResourceSet res = Resources.ResourceManager.GetResourceSet(
                CultureInfo.DefaultThreadCurrentUICulture,
                true,
                true);

            engine.Log(LogLevel.Verbose, "Getting localized culture values");

            foreach (DictionaryEntry res_element in res)
            {
                _defines[res_element.Key.ToString()] = res_element.Value.ToString();
            }

            // This must run after both resource passes because it reads the merged values.
            LocalizeText();
            GetDefaultInstallPath(engine);
        }

        /// <summary>
        /// Get variables from resource
        /// </summary>
        private static void LocalizeText()
        {
            // SizeSuffixes was filled at type load in whatever UI culture was current then. These
            // writes replace it with the selected culture's text, and the indexer throws if a key
            // is absent.
            SizeSuffixes[0] = _defines["SizeSuffixes_byte"];
            SizeSuffixes[1] = _defines["SizeSuffixes_kb"];
            SizeSuffixes[2] = _defines["SizeSuffixes_mb"];
            SizeSuffixes[3] = _defines["SizeSuffixes_gb"];
            SizeSuffixes[4] = _defines["SizeSuffixes_tb"];
        }

        /// <summary>
        /// Get default install path from DefaultPathText variable in Bundle.wxs
        /// </summary>
        /// <param name="engine">DI engine</param>
        private static void GetDefaultInstallPath(Engine engine)
        {
            // Only the bundle value "ProgramFiles", in any case, changes the folder, to
            // %ProgramW6432%. Any other value, or no variable, keeps the ProgramFilesX86 path.
            if (engine.StringVariables.Contains("DefaultPathText"))
            {
                var defaultPathText = engine.StringVariables["DefaultPathText"];

                engine.Log(LogLevel.Verbose, $"DefaultPathText - {defaultPathText}.");

                if (defaultPathText.ToLowerInvariant() == "programfiles")
                {
                    DefaultPathText = Environment.ExpandEnvironmentVariables("%ProgramW6432%") + @"\LanteVan";
                }
                else
                {
                    engine.Log(LogLevel.Verbose, @"Wrong DefaultPathText! DefaultPathText need to be ProgramFilesX86 or ProgramFiles. We use default EI Path - ProgramFilesX86");
                }

                engine.Log(LogLevel.Verbose, $@"Defines.DefaultPathText = {DefaultPathText}");
            }
            else
            {
                engine.Log(LogLevel.Verbose, @"DefaultPathText not exists. We use default EI Path - ProgramFilesX86");
            }
        }
    }
}
