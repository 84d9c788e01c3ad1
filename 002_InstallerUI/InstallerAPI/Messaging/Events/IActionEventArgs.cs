namespace InstallerAPI.Messaging.Events
{
    /// <summary>
    /// Event data that names the engine action it belongs to.
    /// </summary>
    public interface IActionEventArgs
    {
        string Action { get; }
    }
}
