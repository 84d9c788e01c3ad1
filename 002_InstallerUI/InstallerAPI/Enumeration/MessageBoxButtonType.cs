namespace InstallerAPI.Enumeration
{
    /// <summary>
    /// The buttons of a custom message dialog.
    /// </summary>
    public enum MessageBoxButtonType
    {
        DialogYesButton,
        DialogNoButton,
        DialogCancelButton
    }
}
