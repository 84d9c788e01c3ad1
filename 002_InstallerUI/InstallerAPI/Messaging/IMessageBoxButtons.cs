using System.Collections.Generic;
using System.Windows;
using InstallerAPI.Enumeration;

namespace InstallerAPI.Messaging
{
    /// <summary>
    /// The buttons of a custom message dialog, made from a <see cref="MessageBoxButton"/> pattern.
    /// </summary>
    public interface IMessageBoxButtons
    {
        MessageBoxButton Pattern { get; }

        IEnumerable<IMessageBoxButton> Buttons { get; }

        IMessageBoxButton this[MessageBoxButtonType type] { get; }
    }
}
