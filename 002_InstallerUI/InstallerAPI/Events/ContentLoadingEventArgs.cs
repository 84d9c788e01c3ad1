using System.ComponentModel;
using InstallerAPI.ContentContract;

namespace InstallerAPI.Events
{
    /// <summary>
    /// An external options page is about to be shown; Cancel keeps it from being shown.
    /// </summary>
    public class ContentLoadingEventArgs : CancelEventArgs
    {
        public ContentLoadingEventArgs(object viewModel, ContentImportData data)
        {
            ViewModel = viewModel;
            Data = data;
        }

        public object ViewModel { get; }

        public ContentImportData Data { get; }
    }
}
