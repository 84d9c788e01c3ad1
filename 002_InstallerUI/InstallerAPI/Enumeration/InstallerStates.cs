namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// Whether the installer runs for the first time (no -productPath) or from an installed product.
    /// </summary>
    public enum InstallerStates
    {
        First,
        Installed
    }
}
