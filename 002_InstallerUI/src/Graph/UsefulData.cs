/*
 * Builds lookup tables about the installer's packages: ids to upgrade codes, product codes and
 * versions; product codes to upgrade codes; per-package feature name lists; localized titles per
 * language; and a reverse map from known titles to package ids. SetData fills these from package
 * descriptions and writes most of them to the verbose log. FillPackagesDictionary separately
 * indexes feature texts from a built node tree, and GetFeatureTextByIdAndPackage needs it to run
 * first. GetLocalValue reads a localized table through a language fallback chain, and since the
 * tables are never cleared, later SetData calls add to or overwrite earlier entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.Extensions;
using InstallerUI.Graph.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using Newtonsoft.Json;

namespace InstallerUI.Graph
{
    /// <summary>
    /// Exported with a shared creation policy, so each import of IUsefulData sees the same tables.
    /// </summary>
    [Export(typeof(IUsefulData))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class UsefulData : IUsefulData
    {
        private readonly IEngineWrapper _engine;
        private readonly ILocalizedResourcesStorage _storage;
        public Dictionary<string, Dictionary<string, string>> IdToTitle { get; } // p,lang,title
        public Dictionary<string, string> TitleToId { get; } // title,id
        public Dictionary<string, string> IdToUpgradeCode { get; }
        public Dictionary<string, string> IdToProductCode { get; }
        public Dictionary<string, string> ProductCodeToUpgradeCode { get; }
        public Dictionary<string, string> IdToVersion { get; }
        public Dictionary<string, List<string>> PackageFeaturesList { get; }
        /// <summary>
        /// Stays null until FillPackagesDictionary runs, and each call replaces the whole map.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<string, string>>> PackagesDictionary { get; private set; }


        [ImportingConstructor]
        public UsefulData([Import(typeof(IEngineWrapper))] IEngineWrapper engine, ILocalizedResourcesStorage storage)
        {
            _engine = engine;
            _storage = storage;
            IdToUpgradeCode = new Dictionary<string, string>();
            IdToProductCode = new Dictionary<string, string>();
            ProductCodeToUpgradeCode = new Dictionary<string, string>();
            TitleToId = new Dictionary<string, string>();
            IdToTitle = new Dictionary<string, Dictionary<string, string>>();
            IdToVersion = new Dictionary<string, string>();
            PackageFeaturesList = new Dictionary<string, List<string>>();
        }

        public void SetData(IEnumerable<Package> packages, List<Package> externalPackages)
        {
            CreateUsefulData(packages, externalPackages);
            LogData();
        }

        public void FillPackagesDictionary(IEnumerable<Node> nodes)
        {
            PackagesDictionary = GetPackagesDictionary(nodes);
        }

        /// <summary>
        /// Returns the text of the first node whose lowercased feature id matches id ignoring case.
        /// It returns empty when the map is unset, the package is unknown or no feature matches,
        /// and the package key itself must match exactly.
        /// </summary>
        public string GetFeatureTextByIdAndPackage(string id, string package)
        {
            if (PackagesDictionary == null)
            {
                Mef.GetService<IEngineWrapper>().LogError("Error: 'PackagesDictionary' does not set");
                return string.Empty;
            }
            if (!PackagesDictionary.ContainsKey(package))
            {
                Mef.GetService<IEngineWrapper>().LogError("Error: 'PackagesDictionary' does not contain '" + package + "'");
                return string.Empty;
            }
            // When nothing matches, FirstOrDefault on a list of pairs yields a default pair with a
            // null Value, which the ?? turns into empty.
            return PackagesDictionary[package].FirstOrDefault(
                pair =>
                    pair.Key.Equals(id, StringComparison.InvariantCultureIgnoreCase)).Value ?? string.Empty;
        }

        /// <summary>
        /// The fallback order is the requested language, then the current UI language, then the
        /// first language stored for the key. For example, with {"P1": {"en": "Tool"}}, key "P1",
        /// langCode "de" and current language "fr", the lookup ends at "en" and returns "Tool". A
        /// blank stored value is logged and returned as empty.
        /// </summary>
        public string GetLocalValue(Dictionary<string, Dictionary<string, string>> dictionary, string key, string langCode = null)
        {
            if (string.IsNullOrWhiteSpace(key) || dictionary == null)
            {
                _engine.LogError("[GetLocalValue]: input data are undefined.");
                return string.Empty;
            }

            if (!dictionary.ContainsKey(key))
            {
                _engine.LogError("[GetLocalValue]: key " + key + " is not found.");
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(langCode) || !dictionary[key].ContainsKey(langCode))
            {
                langCode = _storage.CurrentLanguageInfo?.LanguageCode;
            }

            if (string.IsNullOrWhiteSpace(langCode) || !dictionary[key].ContainsKey(langCode))
            {
                langCode = dictionary[key].Keys.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(langCode))
            {
                _engine.LogError("[GetLocalValue]: language code is undefined. " + key + ".");
                return string.Empty;
            }

            var value = !dictionary[key].ContainsKey(langCode) ? string.Empty : dictionary[key][langCode] ?? string.Empty;
            if (value.IsNotNullOrWhiteSpace())
            {
                return value;
            }

            _engine.LogError("[GetLocalValue]: value not found for " + key + " and " + langCode + ".");
            return string.Empty;
        }

        /// <summary>
        /// Null packages leave the tables untouched. The code, version and product-code maps are
        /// filled for every package, but packages without features stop there and get no titles.
        /// </summary>
        private void CreateUsefulData(IEnumerable<Package> packages, List<Package> externalPackages)
        {
            if (packages == null)
            {
                return;
            }
            // Product titles come only from the concrete LocalizedResourcesStorage. With another
            // storage type, the main package falls back to its display name.
            var storage = _storage as LocalizedResourcesStorage;
            foreach (Package package in packages)
            {
                IdToUpgradeCode[package.Id] = package.UpgradeCode;
                IdToProductCode[package.Id] = package.ProductCode;
                IdToVersion[package.Id] = package.Version;

                if (package.ProductCode != null)
                {
                    ProductCodeToUpgradeCode[package.ProductCode] = package.UpgradeCode;
                }
                if (package.PackageFeatures == null || package.PackageFeatures.Length == 0)
                {
                    continue;
                }

                var featureList = package.PackageFeatures.Select(feature => feature.Feature).ToList();
                PackageFeaturesList[package.Id] = featureList;

                bool productTitleContainsGlobalProductName = false;
                bool productTitleContainsDisplayName = false;

                bool hasProductTitles = false;
                // For the main package, each language's product title is stored and mapped back to
                // the id. The two flags record whether DefGlobalProductName or DisplayName already
                // appears among those titles.
                if (_engine.IsMainPackage(package.Id) && storage != null)
                {
                    var productTitles = storage.ProductTitles().ToList();
                    hasProductTitles = productTitles.Any();
                    foreach (var keyValuePair in productTitles)
                    {
                        AddLocalizableValue(IdToTitle, package.Id, keyValuePair.Value, keyValuePair.Key);
                        productTitleContainsGlobalProductName |= package.DefGlobalProductName.IsNotNullOrWhiteSpace() && StringComparer.InvariantCulture.Equals(package.DefGlobalProductName, keyValuePair.Value);
                        productTitleContainsDisplayName |= StringComparer.InvariantCulture.Equals(package.DisplayName, keyValuePair.Value);
                    }

                    foreach (var keyValuePair in productTitles)
                    {
                        TitleToId[keyValuePair.Value] = package.Id;
                    }
                }
                // Without product titles, DisplayName is stored under the current language.
                if (!hasProductTitles)
                {
                    AddLocalizableValue(IdToTitle, package.Id, package.DisplayName);
                }

                // DefGlobalProductName is mapped to the id only when it is not blank, is not
                // already a product title and differs from DisplayName. DisplayName is mapped
                // unless it equals a product title.
                var definedDispaleNameEqualsDisplayName = StringComparer.InvariantCulture.Equals(package.DefGlobalProductName, package.DisplayName);
                if (!productTitleContainsGlobalProductName && !definedDispaleNameEqualsDisplayName && package.DefGlobalProductName.IsNotNullOrWhiteSpace())
                {
                    TitleToId[package.DefGlobalProductName] = package.Id;
                }
                if (!productTitleContainsDisplayName)
                {
                    TitleToId[package.DisplayName] = package.Id;
                }

                if (externalPackages == null)
                {
                    continue;
                }

                // Each external package with the same id adds its DisplayName under the current
                // language, replacing any title already stored there for that id. It also takes
                // over this package's ExternalMsiPropertyValue.
                foreach (var extPack in externalPackages.Where(extPack => extPack.Id == package.Id))
                {
                    AddLocalizableValue(IdToTitle, extPack.Id, extPack.DisplayName);
                    extPack.ExternalMsiPropertyValue = package.ExternalMsiPropertyValue;
                }
            }
        }
        /// <summary>
        /// A blank key or value, or a language that cannot be resolved, is logged and ignored, and
        /// a missing language defaults to the current UI language. An existing entry for the same
        /// key and language is overwritten, and the old value is logged.
        /// </summary>
        private void AddLocalizableValue(IDictionary<string, Dictionary<string, string>> dictionary, string key, string value, string langCode = null)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                _engine.LogError("[AddLocalizableValue]: input data are undefined.");
                return;
            }
            if (string.IsNullOrWhiteSpace(langCode))
            {
                langCode = _storage.CurrentLanguageInfo?.LanguageCode;
            }

            if (string.IsNullOrWhiteSpace(langCode))
            {
                _engine.LogError("[AddLocalizableValue]: language code is undefined. " + key + ":" + value + ".");
                return;
            }
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, new Dictionary<string, string>());
            }

            if (dictionary[key].ContainsKey(langCode))
            {
                _engine.LogVerbose("[AddLocalizableValue]: package [" + key + "] overwrite " + langCode + " value " + dictionary[key][langCode] + " with " + value + ".");
                dictionary[key][langCode] = value;
                return;
            }

            dictionary[key].Add(langCode, value);
        }
        /// <summary>
        /// Groups each node reached from each root by package id into a list of (lowercased feature
        /// id, node text) pairs, in visit order. Duplicates are kept, and lookups take the first.
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<string, string>>> GetPackagesDictionary(IEnumerable<Node> nodes)
        {
            var resultDictionary = new Dictionary<string, List<KeyValuePair<string, string>>>();
            nodes?.ForEach(n => n.TunnelRecursiveExecute(node =>
            {
                if (resultDictionary.ContainsKey(node.FeatureData.PackageId))
                {
                    resultDictionary[node.FeatureData.PackageId].Add(new KeyValuePair<string, string>(node.FeatureData.FeatureId.ToLowerInvariant(), node.Text));
                }
                else
                {
                    resultDictionary.Add(node.FeatureData.PackageId, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(node.FeatureData.FeatureId.ToLowerInvariant(), node.Text) });
                }
            }));
            return resultDictionary;
        }

        /// <summary>
        /// PackageFeaturesList and PackagesDictionary are not logged.
        /// </summary>
        private void LogData()
        {
            _engine.LogVerbose("Useful data:");
            _engine.LogVerbose("IdToUpgradeCode: " + JsonConvert.SerializeObject(IdToUpgradeCode));
            _engine.LogVerbose("IdToProductCode: " + JsonConvert.SerializeObject(IdToProductCode));
            _engine.LogVerbose("ProductCodeToUpgradeCode: " + JsonConvert.SerializeObject(ProductCodeToUpgradeCode));
            _engine.LogVerbose("TitleToId: " + JsonConvert.SerializeObject(TitleToId));
            _engine.LogVerbose("IdToTitle: " + JsonConvert.SerializeObject(IdToTitle));
            _engine.LogVerbose("IdToVersion: " + JsonConvert.SerializeObject(IdToVersion));
        }
    }
}
