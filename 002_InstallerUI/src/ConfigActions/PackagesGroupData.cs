using System.Collections.Generic;

namespace InstallerUI.ConfigActions {
    /// <summary>
    /// Describes a package group as shown in the tree; Include lists the member packages and may be
    /// null.
    /// </summary>
    public class PackagesGroupData {
        /// <summary>
        /// Id of the Title (MultiLangs)
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Feature id
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// Packages group title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Packages group description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Packages include list
        /// </summary>
        public List<string> Include { get; set; }
    }
}
