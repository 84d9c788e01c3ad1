using InstallerAPI.Common;
using InstallerAPI.MefImpl;

namespace InstallerUI.InstallerTools.Definitions
{
    /// <summary>
    /// Represents info about culture
    /// </summary>
    public sealed class CultureItem : ILocalizedInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        internal CultureItem()
        {
            // Falls back to the static default culture when no localized resources storage is
            // registered with MEF, so the item is never built from a null source.
            ILocalizedInfo initLanguage = Mef.GetService<ILocalizedResourcesStorage>()?.DefaultLanguageInfo ?? LocalizedResourcesStorage.DefaultCultureInfo;
            // Copies the three fields rather than keeping the source object, so later edits to
            // this item leave the default language info untouched.
            LanguageCode = initLanguage.LanguageCode;
            LanguageNatureName = initLanguage.LanguageNatureName;
            CultureReference = initLanguage.CultureReference;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public CultureItem(string languageCode, string natureName, System.Globalization.CultureInfo culture)
        {
            LanguageCode = languageCode;
            LanguageNatureName = natureName;
            CultureReference = culture;
        }

        #region ILocalizedInfo

        /// <summary>
        /// Name of culture on natural language
        /// </summary>
        public string LanguageNatureName { get; set; }
        /// <summary>
        /// Code of culture according to the second version of ISO 639 standard
        /// </summary>
        public string LanguageCode { get; set; }
        /// <summary>
        /// Cashed link to reference to culture info
        /// </summary>
        public System.Globalization.CultureInfo CultureReference { get; set; }

        #endregion

        /// <summary>
        /// Get string like "LanguageNatureName" of language for combobox
        /// </summary>
        public override string ToString()
        {
            // Never returns null, so a combobox shows an empty entry instead of the type name when
            // no natural name is set.
            return LanguageNatureName ?? string.Empty;
        }
    }
}
