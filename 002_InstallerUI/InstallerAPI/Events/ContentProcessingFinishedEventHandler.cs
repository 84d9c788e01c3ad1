using System;

namespace InstallerAPI.Events
{
    public delegate void ContentProcessingFinishedEventHandler(object sender, ContentProcessingFinishedEventArgs e);

    /// <summary>
    /// How the user left an external options page: Cancel ends the installer, ReturnBack goes
    /// back, neither goes on.
    /// </summary>
    public class ContentProcessingFinishedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }

        public bool ReturnBack { get; set; }
    }
}
