namespace InstallerUI.src.InstallerTools
{
    using System.Collections.Generic;

    /// <summary>
    /// Class for DataConvert info from .msi json
    /// </summary>
    public class MsiPropertyInformation
    {
        /// <summary>
        /// String containing InstallLocation property from .msi
        /// </summary>
        public string InstallLocation = string.Empty;

        /// <summary>
        /// String containing MainlineInstallationMode property from .msi
        /// </summary>
        public string MainlineInstallationMode = string.Empty;

        /// <summary>
        /// String containing DeleteUdata property from .msi
        /// </summary>
        public string DeleteUdata = string.Empty;

        /// <summary>
        /// String containing CreateShortCut property from .msi
        /// </summary>
        public string CreateShortCut = string.Empty;
    }

    /// <summary>
    /// Class for DataConvert info from .msi json
    /// </summary>
    public class Dependencies
    {
        /// <summary>
        /// These are settable properties so Json.NET can fill them. A member absent from the JSON
        /// stays null, lists included.
        /// </summary>
        public string F { get; set; }

        public List<string> Dp { get; set; }

        public List<List<string>> Df { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// Class for DataConvert info from .msi json
    /// </summary>
    public class PackagesGroup
    {
        /// <summary>
        /// A missing "Include" member leaves Include null rather than empty, so check it before
        /// enumerating.
        /// </summary>
        public string Id { get; set; }

        public string Feature { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public List<string> Include { get; set; }
    }
}
