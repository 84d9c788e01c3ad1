using System;
using System.Collections.ObjectModel;

namespace InstallerAPI.Common
{
    /// <summary>
    /// The licence agreement texts (RTF) in the languages they exist in.
    /// </summary>
    public interface IEndUserAgreementLicense
    {
        /// <summary>
        /// Raised with the new text when the language of the shown text changes.
        /// </summary>
        event EventHandler<string> DisplayLicenseTextChanged;

        ILocalizedInfo DisplayLicenseTextCulture { get; set; }

        ObservableCollection<ILocalizedInfo> ExistLicenseTextLanguages { get; set; }

        /// <summary>
        /// The RTF text in the language; the shown language when languageCode is null.
        /// </summary>
        string GetText(string languageCode, string defaultText);

        bool TrySetDisplayLanguage(ILocalizedInfo info);
    }
}
