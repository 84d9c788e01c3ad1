namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// The way the user goes through the installer. Names are compared as text ({x:G}) with the
    /// "On" lists of the configuration and the ChosenPath metadata of external options. Install is
    /// first: a path that nothing has chosen yet is Install.
    /// </summary>
    public enum ChosenPath
    {
        Install,
        UnknownPath,
        Default,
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
