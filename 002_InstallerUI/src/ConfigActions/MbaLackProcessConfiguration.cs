using InstallerAPI.Extensions;
using Newtonsoft.Json;
using System.Linq;
using System.Security.Cryptography;

namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// Configuration for MbaLack check within installation
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class MbaLackProcessConfiguration
    {

        /// <summary>
        /// The maximum version that needs to be checked and MbaLack can be showed
        /// </summary>
        [JsonProperty]
        public string MaxVersion { get; set; }

        /// <summary>
        /// The name of process used instead of getting it from current account data
        /// </summary>
        public string AlternativeProcessName { get; set; }

        /// <summary>
        /// Check if configuration exists
        /// </summary>
        /// <returns>True if configuration is set</returns>
        public bool IsSet()
        {
            // Only MaxVersion is opted in to JSON, so AlternativeProcessName is never read from
            // configuration; a null, empty or whitespace MaxVersion means the check is not
            // configured.
            return MaxVersion.IsNotNullOrWhiteSpace();
        }
    }
}
