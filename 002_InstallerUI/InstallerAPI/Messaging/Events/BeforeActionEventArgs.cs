using System.ComponentModel;

namespace InstallerAPI.Messaging.Events
{
    /// <summary>
    /// Raised before an engine action; a handler sets Cancel to stop the action.
    /// </summary>
    public abstract class BeforeActionEventArgs : CancelEventArgs, IActionEventArgs
    {
        public abstract string Action { get; }
    }
}
