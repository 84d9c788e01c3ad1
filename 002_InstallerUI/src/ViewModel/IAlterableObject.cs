/*
 * Change tracking on top of INotifyPropertyChanged: a last-update time, a changed flag, the
 * changed property names and a per-name check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace InstallerUI.ViewModel
{
    public interface IAlterableObject : INotifyPropertyChanged
    {
        DateTime LastUpdated { get; }

        bool WasChanged { get; }

        IReadOnlyCollection<string> ChangedProperties { get; }

        bool IsChanged(string propertyName);
    }
}
