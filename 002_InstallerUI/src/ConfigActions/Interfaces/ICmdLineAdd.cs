namespace InstallerUI.ConfigActions.Interfaces
{
    /// <summary>
    /// Contract for the extra command-line flags of the bundle (bundle variable Cmdline_add).
    /// </summary>
    public interface ICmdLineAdd
    {
        CmdLineAddData Data { get; }
    }
}
