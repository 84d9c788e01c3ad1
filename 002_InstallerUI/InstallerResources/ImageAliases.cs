namespace InstallerResources.Img
{
    /// <summary>
    /// The images the installer shows.
    /// </summary>
    public enum ImageAliases
    {
        Compat,
        Dot,
        Star,
        Error,
        Warning,
        CompatibilityErrorIcon,
        CompatibilityWarningIcon
    }
}
