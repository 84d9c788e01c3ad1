namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// The way the installer was started with, before the user chose one.
    /// </summary>
    public enum InitialPath
    {
        Install,
        Upgrade,
        Modify
    }
}
