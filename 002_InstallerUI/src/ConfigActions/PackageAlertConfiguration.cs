using System.Collections.Generic;
using InstallerAPI.Common;

using InstallerUI.ModalWindows.Messaging;
using System.Linq;

namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// Configuration for package alert
    /// </summary>
    internal sealed class PackageAlertConfiguration : ConfigActionsCommon
    {
        /// <summary>
        /// The package id only forms the lookup key; nothing is read until GetConfigurations is
        /// called.
        /// </summary>
        public PackageAlertConfiguration(IEngineWrapper engine, string packageId) : base(engine)
        {
            PackageId = packageId;
        }

        /// <summary>
        /// Current package
        /// </summary>
        public string PackageId { get; }

        /// <summary>
        /// Get configurations data
        /// </summary>
        /// <returns>Configurations for this package</returns>
        public IEnumerable<MessageMetaData> GetConfigurations()
        {
            // The key is the package id plus "_Alerts"; when no entry is found or it deserializes
            // to null, an empty sequence is returned, so callers can enumerate without a null
            // check.
            return Get<List<MessageMetaData>>(PackageId + "_Alerts") ?? Enumerable.Empty<MessageMetaData>();
        }
    }
}
