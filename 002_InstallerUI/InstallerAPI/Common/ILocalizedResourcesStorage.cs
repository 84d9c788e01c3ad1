namespace InstallerAPI.Common
{
    /// <summary>
    /// The installer's texts in the loaded language.
    /// </summary>
    public interface ILocalizedResourcesStorage
    {
        /// <summary>
        /// The text with the key in the loaded language.
        /// </summary>
        string this[string key] { get; }

        /// <summary>
        /// Loads the texts of a culture given by its three-letter Windows language code (e.g. RUS).
        /// </summary>
        void LoadCultureResources(string culture);

        ILocalizedInfo CurrentLanguageInfo { get; }

        ILocalizedInfo DefaultLanguageInfo { get; }
    }
}
