using System;

namespace InstallerAPI.Events
{
    /// <summary>
    /// An external options page has built its view.
    /// </summary>
    public class ContentCreatedEventArgs : EventArgs
    {
    }
}
