/*
 * Holds one node of a bindable tree: display texts and flags set through SetProperty, a fixed
 * random id, and links to parent and child nodes of the same derived type T. Children live in one
 * observable collection that is changed in place, while parents live in a list that each link
 * change replaces with a new one. The typed AddParent, AddChild, RemoveParent and RemoveChild
 * calls do the work. The IGraphNode<T> overloads only cast and forward, and InputLinks and
 * OutputLinks hand out copies of the links as plain graph nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace InstallerUI.ViewModel.Tree
{
    /// <summary>
    /// A node of a tree shown in the view: id, texts, view state, image, and its links to parent
    /// and child nodes. Links are one-sided: AddParent and AddChild are called in pairs.
    /// </summary>
    public abstract class BaseGenericGraphNodeViewModel<T> : ViewModelBase, IGraphNode<T>
        where T : BaseGenericGraphNodeViewModel<T>
    {
        private readonly ObservableCollection<T> _children = new ObservableCollection<T>();
        // Replaced, not changed, on each link change, so a loop over Parent may unlink parents.
        private List<T> _parent = new List<T>();
        private string _text;
        private string _description;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isEnabled = true;
        private bool _isVisible = true;
        private string _imagePath;
        private bool _imageIsVisible;

        /// <summary>
        /// Set once per instance. The "N" format gives 32 hex digits with no hyphens, so two nodes
        /// with equal texts still differ by id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");

        public string Text
        {
            get { return _text; }
            set { SetProperty(() => Text, ref _text, value); }
        }

        public string Description
        {
            get { return _description; }
            set { SetProperty(() => Description, ref _description, value); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetProperty(() => IsExpanded, ref _isExpanded, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(() => IsSelected, ref _isSelected, value); }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(() => IsEnabled, ref _isEnabled, value); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(() => IsVisible, ref _isVisible, value); }
        }

        public string ImagePath
        {
            get { return _imagePath; }
            set { SetProperty(() => ImagePath, ref _imagePath, value); }
        }

        public bool ImageIsVisible
        {
            get { return _imageIsVisible; }
            set { SetProperty(() => ImageIsVisible, ref _imageIsVisible, value); }
        }

        public IEnumerable<T> Parent => _parent;

        /// <summary>
        /// An observable collection, so a bound tree follows the changes.
        /// </summary>
        public IEnumerable<T> Children => _children;

        /// <summary>
        /// Builds a new list on each read, so adding to or removing from the result leaves the
        /// node's links unchanged.
        /// </summary>
        public IList<IGraphNode> InputLinks => _parent.Cast<IGraphNode>().ToList();

        public IList<IGraphNode> OutputLinks => _children.Cast<IGraphNode>().ToList();

        /// <summary>
        /// Depends only on this node's own parent list, so it follows AddParent and RemoveParent
        /// calls on this node and never AddChild on another.
        /// </summary>
        public bool IsRoot => !HasParent;

        public bool IsLeaf => !HasChildren;

        public bool HasParent => _parent.Count > 0;

        public bool HasChildren => _children.Count > 0;

        public void AddParent(T node)
        {
            // Adding the same node twice leaves it in the list twice; nothing checks for
            // duplicates.
            _parent = new List<T>(_parent) { node };
        }

        public void AddChild(T node)
        {
            _children.Add(node);
        }

        public void RemoveParent(T node)
        {
            // Drops every entry that is this exact instance, duplicates included, and ignores any
            // Equals override; a node that is not present yields an equal new list.
            _parent = _parent.Where(p => !ReferenceEquals(p, node)).ToList();
        }

        public void RemoveChild(T node)
        {
            // Unlike RemoveParent, this removes only the first entry equal to node, and does
            // nothing when there is none.
            _children.Remove(node);
        }

        public void AddParent(IGraphNode<T> node)
        {
            // A node that is not a T makes the cast throw InvalidCastException before any link
            // changes; null passes the cast unchanged.
            AddParent((T)node);
        }

        public void AddChild(IGraphNode<T> node)
        {
            AddChild((T)node);
        }

        public void RemoveParent(IGraphNode<T> node)
        {
            RemoveParent((T)node);
        }

        public void RemoveChild(IGraphNode<T> node)
        {
            RemoveChild((T)node);
        }
    }
}
