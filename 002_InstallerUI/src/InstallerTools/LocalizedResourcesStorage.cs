using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using InstallerAPI.Common;
using InstallerUI.InstallerTools.Definitions;
using InstallerUI.Properties;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// The installer's texts (Properties/Resources) in the language chosen by its three-letter
    /// Windows code; a text the language lacks comes from the default (invariant) set.
    /// </summary>
    [Export(typeof(ILocalizedResourcesStorage))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class LocalizedResourcesStorage : ILocalizedResourcesStorage
    {
        /// <summary>
        /// The languages the installer knows, by three-letter Windows code; any other code gets
        /// the default one.
        /// </summary>
        private static readonly Dictionary<string, string> Cultures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"RUS", "ru-RU"},
            {"ENU", "en-US"},
            {"ENG", "en-US"},
            {"DEU", "de-DE"},
            {"ESN", "es-ES"},
            {"PTB", "pt-BR"},
            {"FRA", "fr-FR"}
        };

        private const string DefaultCulture = "en-US";

        private Dictionary<string, string> _texts;

        public LocalizedResourcesStorage()
        {
            // The default texts serve until a language is loaded.
            _texts = ReadTexts(CultureInfo.InvariantCulture, new Dictionary<string, string>());
        }

        /// <summary>
        /// The default language.
        /// </summary>
        public static ILocalizedInfo DefaultCultureInfo { get; } = CreateInfo(CultureInfo.GetCultureInfo(DefaultCulture));

        /// <summary>
        /// The text with the key; empty when no set has it.
        /// </summary>
        public string this[string key] => key != null && _texts.TryGetValue(key, out var text) ? text : string.Empty;

        public void LoadCultureResources(string culture)
        {
            var cultureInfo = CultureInfo.GetCultureInfo(culture != null && Cultures.TryGetValue(culture, out var name) ? name : DefaultCulture);
            // Invariant texts first, so every key has a value; the language's own set overwrites
            // the keys it has.
            var texts = ReadTexts(CultureInfo.InvariantCulture, new Dictionary<string, string>());
            _texts = ReadTexts(cultureInfo, texts);
            CurrentLanguageInfo = CreateInfo(cultureInfo);
        }

        /// <summary>
        /// The loaded language; null until one is loaded.
        /// </summary>
        public ILocalizedInfo CurrentLanguageInfo { get; private set; }

        public ILocalizedInfo DefaultLanguageInfo => DefaultCultureInfo;

        /// <summary>
        /// The product's titles by language code. The resources hold no product title, so there
        /// is none and the main package keeps its display name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ProductTitles()
        {
            return Enumerable.Empty<KeyValuePair<string, string>>();
        }

        private static Dictionary<string, string> ReadTexts(CultureInfo culture, Dictionary<string, string> texts)
        {
            var set = Resources.ResourceManager.GetResourceSet(culture, true, true);
            if (set == null)
            {
                return texts;
            }
            foreach (DictionaryEntry entry in set)
            {
                texts[entry.Key.ToString()] = entry.Value?.ToString();
            }
            return texts;
        }

        internal static ILocalizedInfo CreateInfo(CultureInfo culture)
        {
            // The language's own name, without the country: "English" for en-US.
            return new CultureItem(culture.ThreeLetterISOLanguageName, culture.Parent.NativeName, culture);
        }
    }
}
