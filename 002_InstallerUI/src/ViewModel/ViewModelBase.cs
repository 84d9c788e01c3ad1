using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace InstallerUI.ViewModel
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the properties set through SetProperty.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and reports the change; false, with nothing raised, when the value is
        /// the same. The property is named by an expression, e.g. () => Size.
        /// </summary>
        protected bool SetProperty<T>(Expression<Func<T>> property, ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            var oldValue = field;
            field = value;
            OnPropertyChanged(oldValue, value, ((MemberExpression)property.Body).Member.Name);
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged, unless handled says the change was already announced.
        /// </summary>
        protected virtual void OnPropertyChanged<TValue>(TValue oldValue, TValue newValue, string propertyName = null, bool handled = false)
        {
            if (!handled)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
