using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerUI.ViewModel.Tree
{
    /// <summary>
    /// A tree node with a check mark. Checking or unchecking a node passes the mark down to the
    /// children that accept it (ValidateChildNodeChangingValue); every change updates the parents:
    /// checked when all their children are, null (partly checked) when some are, and a parent
    /// keeps its own mark as long as it is not unchecked itself. Once IsInitialized is set, the
    /// changes of each property are tracked against its value at that moment (IAlterableObject).
    /// </summary>
    public abstract class BaseMarkGraphNodeViewModel<T> : BaseGenericGraphNodeViewModel<T>, IMarkedNode, IAlterableObject
        where T : BaseMarkGraphNodeViewModel<T>
    {
        private readonly Dictionary<string, object> _initialValues = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _currentValues = new Dictionary<string, object>();
        private bool? _isChecked;
        private bool _isInitialized;

        protected BaseMarkGraphNodeViewModel(bool? defaultChecked)
        {
            DefaultChecked = defaultChecked;
            _isChecked = defaultChecked;
        }

        public bool? DefaultChecked { get; }

        /// <summary>
        /// Only a node with children can be partly checked.
        /// </summary>
        public bool IsThreeState => HasChildren;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetMark(value, true); }
        }

        /// <summary>
        /// Setting it to true takes the current values as the initial ones for IsChanged.
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
            set
            {
                SetProperty(() => IsInitialized, ref _isInitialized, value);
                if (value)
                {
                    _initialValues.Clear();
                    _currentValues.Clear();
                }
            }
        }

        public DateTime LastUpdated { get; private set; }

        public bool WasChanged => ChangedProperties.Count > 0;

        public IReadOnlyCollection<string> ChangedProperties => _initialValues.Keys.Where(IsChanged).ToList();

        public bool IsChanged(string propertyName)
        {
            return propertyName != null && _initialValues.TryGetValue(propertyName, out var initialValue)
                && !Equals(initialValue, _currentValues[propertyName]);
        }

        /// <summary>
        /// Sets the mark and updates the parents; with updateChildren, a checked or unchecked mark
        /// also goes down to the children that accept it.
        /// </summary>
        internal void SetMark(bool? value, bool updateChildren)
        {
            if (!ChangeMark(value))
            {
                return;
            }
            if (updateChildren)
            {
                PassMarkToChildren(value);
            }
            foreach (var parent in Parent)
            {
                parent.UpdateMarkFromChildren();
            }
        }

        /// <summary>
        /// True when this node takes the new mark of its parent: it is enabled and its mark
        /// differs.
        /// </summary>
        protected virtual bool ValidateChildNodeChangingValue<TNode>(bool? newValue, TNode parentNode) where TNode : IGraphNode
        {
            return IsEnabled && IsChecked != newValue;
        }

        protected override void OnPropertyChanged<TValue>(TValue oldValue, TValue newValue, string propertyName = null, bool handled = false)
        {
            if (_isInitialized && propertyName != null)
            {
                if (!_initialValues.ContainsKey(propertyName))
                {
                    _initialValues[propertyName] = oldValue;
                }
                _currentValues[propertyName] = newValue;
                LastUpdated = DateTime.Now;
            }
            base.OnPropertyChanged(oldValue, newValue, propertyName, handled);
        }

        private bool ChangeMark(bool? value)
        {
            if (_isChecked == value)
            {
                return false;
            }
            var oldValue = _isChecked;
            _isChecked = value;
            OnPropertyChanged(oldValue, value, nameof(IsChecked));
            return true;
        }

        private void PassMarkToChildren(bool? value)
        {
            if (value == null)
            {
                return;
            }
            foreach (var child in Children.ToList())
            {
                if (child.ValidateChildNodeChangingValue(value, (T)this) && child.ChangeMark(value))
                {
                    child.PassMarkToChildren(value);
                }
            }
        }

        private void UpdateMarkFromChildren()
        {
            var marks = Children.Select(c => c.IsChecked).ToList();
            bool? value;
            if (marks.All(m => m == true))
            {
                value = true;
            }
            else if (marks.All(m => m == false) && _isChecked == false)
            {
                value = false;
            }
            else
            {
                value = null;
            }
            SetMark(value, false);
        }
    }
}
