using System.Collections.Generic;
using System.Collections.ObjectModel;
using InstallerUI.Graph;

namespace InstallerUI.ConfigActions.Interfaces
{
    /// <summary>
    /// The packages' feature dependencies (engine variables &lt;PackageId&gt;_Dependencies).
    /// </summary>
    public interface IDependencies
    {
        Dictionary<string, PackageDependencies> Data { get; }

        /// <summary>
        /// True when every dependency names features that exist.
        /// </summary>
        bool CheckValid();

        /// <summary>
        /// Silent install: marks the features that checked features need, in the states keyed by
        /// "PackageId_FeatureId".
        /// </summary>
        void CheckSilent(Dictionary<string, FeatureInformation> featureStates);

        /// <summary>
        /// Marks in the tree what the checked features need; node is the one the user changed.
        /// </summary>
        void Check(ObservableCollection<Node> items, Node node = null);
    }
}
