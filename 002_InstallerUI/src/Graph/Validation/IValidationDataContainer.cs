/*
 * Validation input that adds the graph and a bag of values, keyed by a type name and a property
 * name, to IValidationData.
 */
using InstallerUI.Graph.Interfaces;

namespace InstallerUI.Graph.Validation
{
    public interface IValidationDataContainer : IValidationData
    {
        IMsiGraph Graph { get; }

        object this[string typeName, string propertyName] { get; }

        void AddData(string typeName, string propertyName, object value);

        /// <summary>
        /// Typed counterpart of the indexer.
        /// </summary>
        T GetData<T>(string typeName, string propertyName);
    }
}
