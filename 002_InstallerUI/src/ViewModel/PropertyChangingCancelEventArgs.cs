using System.ComponentModel;

namespace InstallerUI.ViewModel
{
    /// <summary>
    /// A property about to change; setting Cancel keeps its value.
    /// </summary>
    public class PropertyChangingCancelEventArgs<T> : CancelEventArgs
    {
    }
}
