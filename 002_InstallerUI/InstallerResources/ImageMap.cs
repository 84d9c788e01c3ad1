/*
 * Maps each ImageAliases value to the pack URI of its PNG under img/ in the InstallerResources
 * assembly. The map is built once when the type loads and exposed read-only.
 */
using System.Collections.Generic;

namespace InstallerResources.Img
{
    /// <summary>
    /// Where each image lies in this assembly.
    /// </summary>
    public static class ImageMap
    {
        /// <summary>
        /// The ",,," pack form addresses a resource compiled into the named assembly; each entry
        /// appends a file name, so Dot becomes Root + "dot.png".
        /// </summary>
        private const string Root = "pack://application:,,,/InstallerResources;component/img/";

        /// <summary>
        /// Absolute pack URIs of the images.
        /// </summary>
        public static IReadOnlyDictionary<ImageAliases, string> Absolute { get; } = new Dictionary<ImageAliases, string>
        {
            [ImageAliases.Compat] = Root + "compat.png",
            [ImageAliases.Dot] = Root + "dot.png",
            [ImageAliases.Star] = Root + "star.png",
            [ImageAliases.Error] = Root + "temp-error.png",
            [ImageAliases.Warning] = Root + "temp-warning.png",
            [ImageAliases.CompatibilityErrorIcon] = Root + "compatibility-error.png",
            [ImageAliases.CompatibilityWarningIcon] = Root + "compatibility-warning.png"
        };
    }
}
