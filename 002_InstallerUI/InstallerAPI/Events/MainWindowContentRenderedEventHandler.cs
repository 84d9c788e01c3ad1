using System;
using System.Windows;

namespace InstallerAPI.Events
{
    public delegate void MainWindowContentRenderedEventHandler(object sender, MainWindowContentRenderedEventArgs e);

    /// <summary>
    /// The main window has rendered its content; carries the window's resources.
    /// </summary>
    public class MainWindowContentRenderedEventArgs : EventArgs
    {
        public MainWindowContentRenderedEventArgs(ResourceDictionary resources)
        {
            Resources = resources;
        }

        public ResourceDictionary Resources { get; }
    }
}
