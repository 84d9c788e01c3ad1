using System;

namespace InstallerUI.ViewModel
{
    /// <summary>
    /// A property that took a new value: its name and the value.
    /// </summary>
    public sealed class PropertyValuesChangedEventArgs<T> : EventArgs
    {
        public PropertyValuesChangedEventArgs(string propertyName, T newValue)
        {
            PropertyName = propertyName;
            NewValue = newValue;
        }

        public string PropertyName { get; }

        public T NewValue { get; }
    }
}
