using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerResources.Img
{
    /// <summary>
    /// The images the installer shows.
    /// </summary>
    public enum ImageAliases
    {
        Dot,
        Star,
        Compat,
        Error,
        Warning,
        CompatibilityErrorIcon,
        CompatibilityWarningIcon
    }

    /// <summary>
    /// Where each image lies in this assembly: pack URIs of img/&lt;alias&gt;.png.
    /// </summary>
    public static class ImageMap
    {
        public static IReadOnlyDictionary<ImageAliases, string> Absolute { get; } =
            Enum.GetValues(typeof(ImageAliases)).Cast<ImageAliases>().ToDictionary(
                alias => alias,
                alias => $"pack://application:,,,/InstallerResources;component/img/{alias.ToString().ToLowerInvariant()}.png");
    }
}
