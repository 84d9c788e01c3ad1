namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// The way the user goes through the installer. Names are compared as text ({x:G}) with the
    /// "On" lists of the configuration and the ChosenPath metadata of external options.
    /// </summary>
    public enum ChosenPath
    {
        UnknownPath,
        Default,
        Install,
        Remove,
        Repair,
        Upgrade,
        Edit,
        Restore,
        RecoverPackagesFromReinstall,
        InstallPath,
        Run
    }
}
