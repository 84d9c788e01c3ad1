using System.Globalization;

namespace InstallerAPI.Common
{
    /// <summary>
    /// A language the installer can show.
    /// </summary>
    public interface ILocalizedInfo
    {
        /// <summary>
        /// Code of the language according to ISO 639-2.
        /// </summary>
        string LanguageCode { get; }

        /// <summary>
        /// Name of the language in that language.
        /// </summary>
        string LanguageNatureName { get; }

        CultureInfo CultureReference { get; }
    }
}
