using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.ViewModel;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// The licence agreement texts (RTF) from the bundle's licence file (Bundle.LicenseFile) among
    /// the files of the bootstrapper application: the file beside the assembly is the text in the
    /// default language, a copy in a folder named by a language's LCID (1049\license.rtf, as WiX
    /// lays out localized payloads) the text in that language.
    /// </summary>
    [Export(typeof(IEndUserAgreementLicense))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class EndUserAgreementLicense : ViewModelBase, IEndUserAgreementLicense
    {
        private readonly IEngineWrapper _engine;
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _defaultLanguageCode;
        private ILocalizedInfo _displayLicenseTextCulture;
        private ObservableCollection<ILocalizedInfo> _existLicenseTextLanguages = new ObservableCollection<ILocalizedInfo>();

        [ImportingConstructor]
        public EndUserAgreementLicense(IEngineWrapper engine, IBootstrapperApplicationData bootstrapperApplicationData,
            [Import(AllowDefault = true)] ILocalizedResourcesStorage resourcesStorage)
        {
            _engine = engine;
            var defaultLanguage = resourcesStorage?.DefaultLanguageInfo ?? LocalizedResourcesStorage.DefaultCultureInfo;
            _defaultLanguageCode = defaultLanguage.LanguageCode;

            var fileName = bootstrapperApplicationData?.Data?.LicenseFile;
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (fileName.IsNotNullOrWhiteSpace() && folder != null)
            {
                AddLanguage(defaultLanguage, Path.Combine(folder, fileName));
                foreach (var languageFolder in Directory.GetDirectories(folder))
                {
                    if (int.TryParse(Path.GetFileName(languageFolder), out var lcid))
                    {
                        AddLanguage(GetLanguage(lcid), Path.Combine(languageFolder, fileName));
                    }
                }
            }
            _engine.LogVerbose($"[{nameof(EndUserAgreementLicense)}]: licence '{fileName}' in [{string.Join(", ", _files.Keys)}].");

            // The licence is shown first in the installer's language, else in the default one.
            var current = resourcesStorage?.CurrentLanguageInfo;
            _displayLicenseTextCulture = Find(current) ?? Find(defaultLanguage) ?? _existLicenseTextLanguages.FirstOrDefault();
        }

        public event EventHandler<string> DisplayLicenseTextChanged;

        /// <summary>
        /// The language of the shown text; a new one raises DisplayLicenseTextChanged with its text.
        /// </summary>
        public ILocalizedInfo DisplayLicenseTextCulture
        {
            get => _displayLicenseTextCulture;
            set
            {
                if (value == null || string.Equals(value.LanguageCode, _displayLicenseTextCulture?.LanguageCode, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                SetProperty(() => DisplayLicenseTextCulture, ref _displayLicenseTextCulture, value);
                DisplayLicenseTextChanged?.Invoke(this, GetText(value.LanguageCode, null));
            }
        }

        public ObservableCollection<ILocalizedInfo> ExistLicenseTextLanguages
        {
            get => _existLicenseTextLanguages;
            set => SetProperty(() => ExistLicenseTextLanguages, ref _existLicenseTextLanguages, value);
        }

        /// <summary>
        /// The text in the language (the shown one when languageCode is null); without a text in
        /// it, the text in the default language; without that, defaultText.
        /// </summary>
        public string GetText(string languageCode, string defaultText)
        {
            languageCode = languageCode ?? _displayLicenseTextCulture?.LanguageCode;
            return Read(languageCode) ?? Read(_defaultLanguageCode) ?? defaultText;
        }

        /// <summary>
        /// Shows the text in the language; false when there is no text in it.
        /// </summary>
        public bool TrySetDisplayLanguage(ILocalizedInfo info)
        {
            var language = Find(info);
            if (language == null)
            {
                return false;
            }
            DisplayLicenseTextCulture = language;
            return true;
        }

        private void AddLanguage(ILocalizedInfo language, string file)
        {
            if (language == null || !File.Exists(file) || _files.ContainsKey(language.LanguageCode))
            {
                return;
            }
            _files[language.LanguageCode] = file;
            _existLicenseTextLanguages.Add(language);
        }

        private ILocalizedInfo GetLanguage(int lcid)
        {
            try
            {
                return LocalizedResourcesStorage.CreateInfo(CultureInfo.GetCultureInfo(lcid));
            }
            catch (CultureNotFoundException)
            {
                _engine.LogVerbose($"[{nameof(EndUserAgreementLicense)}]: no language {lcid}.");
                return null;
            }
        }

        private ILocalizedInfo Find(ILocalizedInfo info)
        {
            return info == null
                ? null
                : _existLicenseTextLanguages.FirstOrDefault(l => string.Equals(l.LanguageCode, info.LanguageCode, StringComparison.OrdinalIgnoreCase));
        }

        private string Read(string languageCode)
        {
            if (languageCode == null || !_files.TryGetValue(languageCode, out var file))
            {
                return null;
            }
            try
            {
                // RTF is ANSI text: read in the code page RichExtension.SetRtf writes it back in.
                return File.ReadAllText(file, Encoding.Default);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                e.HandleException(_engine, $"[{nameof(EndUserAgreementLicense)}]: cannot read {file}.");
                return null;
            }
        }
    }
}
