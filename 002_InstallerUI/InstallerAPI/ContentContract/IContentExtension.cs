using System;
using InstallerAPI.Events;

namespace InstallerAPI.ContentContract
{
    /// <summary>
    /// An external options page (a MEF export with <see cref="IContentExtensionData"/>) that the
    /// main window shows on the path its metadata names.
    /// </summary>
    public interface IContentExtension
    {
        /// <summary>
        /// The page's view; null while it is still being built (ContentCreated follows).
        /// </summary>
        object Content { get; }

        object ContentViewModel { get; }

        /// <summary>
        /// The user is done with the page: on, back, or cancel.
        /// </summary>
        event ContentProcessingFinishedEventHandler ContentProcessingFinished;

        /// <summary>
        /// The view that was still being built is ready.
        /// </summary>
        event EventHandler<ContentCreatedEventArgs> ContentCreated;
    }
}
