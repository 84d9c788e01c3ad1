using InstallerAPI.Enumeration;

namespace InstallerAPI.Messaging
{
    /// <summary>
    /// A button of a custom message dialog.
    /// </summary>
    public interface IMessageBoxButton
    {
        MessageBoxButtonType Pattern { get; }

        string Text { get; set; }

        string ToolTip { get; set; }
    }
}
