using System;
using System.Windows;
using InstallerAPI.Common;

namespace InstallerAPI.Messaging
{
    /// <summary>
    /// Makes a message for an installer event and shows it to the user.
    /// </summary>
    public interface IMessageGenerator
    {
        /// <summary>
        /// False until the generator is configured.
        /// </summary>
        bool IsSet { get; }

        /// <summary>
        /// True when there is a message to show for these args.
        /// </summary>
        bool GenerateMessage(EventArgs args);

        MessageBoxResult ShowMessage(IUIInteractionService service);
    }
}
