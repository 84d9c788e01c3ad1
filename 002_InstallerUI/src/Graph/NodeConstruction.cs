namespace InstallerUI.Graph
{
    using System;
    using NodeData;

    /// <summary>
    /// The constructor the others chain to: the default mark, the feature data, and the mark
    /// handler that refreshes the size tips.
    /// </summary>
    public sealed partial class Node
    {
        internal Node(bool? defaultChecked)
            : base(defaultChecked)
        {
            FeatureData = new FeatureDataContext(this);
            PropertyChanged += (sender, args) =>
            {
                if (StringComparer.Ordinal.Equals(args.PropertyName, nameof(IsChecked)))
                {
                    OnMarkPropertyChanged(sender, args);
                }
            };
        }
    }
}
