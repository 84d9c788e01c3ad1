namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// The state of the installation the bootstrapper application is in.
    /// </summary>
    public enum InstallationState
    {
        Detected,
        Install,
        Modify,
        Applying
    }
}
