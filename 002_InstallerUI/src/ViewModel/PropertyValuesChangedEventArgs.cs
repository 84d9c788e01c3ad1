using System;

namespace InstallerUI.ViewModel
{
    /// <summary>
    /// A property that changed, with its new value.
    /// </summary>
    public class PropertyValuesChangedEventArgs<T> : EventArgs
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
