namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// Whether the installer was started from its distributive (setup.exe passes -productPath) or
    /// from the installed copy (no -productPath).
    /// </summary>
    public enum InstallerStates
    {
        First,
        Installed
    }
}
