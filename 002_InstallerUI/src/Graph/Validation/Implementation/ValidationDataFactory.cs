/*
 * Builds the data container that validators read from. Values are stored under a type name, then a
 * property name, next to the graph being validated. Producers call AddData and validators call
 * GetData with the same pair of names. Looking up an unknown pair returns null from the indexer,
 * or default from GetData.
 */
using InstallerUI.Graph.Interfaces;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace InstallerUI.Graph.Validation.Implementation
{
    static class ValidationDataFactory
    {
        public static IValidationDataContainer CreateContainer(IMsiGraph graph)
        {
            return new ValidationDataContainer(graph);
        }

        private sealed class ValidationDataContainer : IValidationDataContainer
        {
            private readonly IDictionary<string, IDictionary<string, object>> _data;

            public ValidationDataContainer(IMsiGraph graph)
            {
                // Both dictionary levels are ConcurrentDictionary instances, used through
                // IDictionary.
                _data = new ConcurrentDictionary<string, IDictionary<string, object>>();
                Graph = graph;
                RepeatableValidation = true;
            }

            /// <summary>
            /// Nodes come from the graph's NodeCollection, and RepeatableValidation is fixed to
            /// true.
            /// </summary>
            public IEnumerable Nodes => Graph.NodeCollection;
            public bool RepeatableValidation { get; }

            public IMsiGraph Graph { get; }

            public object this[string typeName, string propertyName] => GetValue(GetProperties(typeName), propertyName);

            public void AddData(string typeName, string propertyName, object value) => SetValue(GetProperties(typeName), propertyName, value);

            public T GetData<T>(string typeName, string propertyName)
            {
                // A missing entry and a value of another type both give default(T), so callers
                // can't tell them apart.
                return this[typeName, propertyName] is T data ? data : default;
            }

            private IDictionary<string, object> GetProperties(string typeName)
            {
                // Any access, reads included, creates an empty property table for an unseen type
                // name and keeps it.
                if (!_data.ContainsKey(typeName))
                {
                    IDictionary<string, object> properties = new ConcurrentDictionary<string, object>();
                    _data.Add(typeName, properties);
                    return properties;
                }
                _data.TryGetValue(typeName, out IDictionary<string, object> values);
                return values;
            }

            private static void SetValue(IDictionary<string, object> properties, string propertyName, object value)
            {
                // Writing a name again replaces its value.
                if (properties.ContainsKey(propertyName))
                {
                    properties[propertyName] = value;
                    return;
                }
                properties.Add(propertyName, value);
            }

            private static object GetValue(IDictionary<string, object> properties, string propertyName)
            {
                return properties.ContainsKey(propertyName) ? properties[propertyName] : null;
            }
        }
    }
}
