using InstallerAPI.Enumeration;

namespace InstallerAPI.ContentContract
{
    /// <summary>
    /// What an external options page is told about the installer's path when it is shown.
    /// </summary>
    public class ContentImportData
    {
        public InitialPath InitialPath { get; set; }

        public ChosenPath ChosenPath { get; set; }

        public ChosenPath? CalculatedChosenPath { get; set; }
    }
}
