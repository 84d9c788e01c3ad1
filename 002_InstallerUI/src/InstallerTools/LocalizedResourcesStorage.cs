using System.Collections.Generic;
using System.Linq;

namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// The installer's texts per language (brought in whole with the localized texts; here only
    /// what the feature tree reads).
    /// </summary>
    public class LocalizedResourcesStorage
    {
        /// <summary>
        /// The product's title in each language, by language code.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ProductTitles()
        {
            return Enumerable.Empty<KeyValuePair<string, string>>();
        }
    }
}
