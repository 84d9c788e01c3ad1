namespace InstallerAPI.ContentContract
{
    /// <summary>
    /// The metadata of an <see cref="IContentExtension"/> export.
    /// </summary>
    public interface IContentExtensionData
    {
        /// <summary>
        /// The names of the paths (ChosenPath, {x:G}) the page is shown on; the window looks for
        /// its path's name in this text.
        /// </summary>
        string ChosenPath { get; }
    }
}
