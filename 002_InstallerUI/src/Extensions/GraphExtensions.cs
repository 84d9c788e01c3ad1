/*
 * Extension entry points on IMsiGraph for selection queries and validation. The two Validate
 * methods create a container for the graph through ValidationDataFactory and chain Import calls
 * that fill it from a data object. They then pass the container with the callbacks to
 * graph.Validate. The nested data classes build on each other: BaseValidationData carries install
 * path and scenario. StandardValidationData adds related operations and installed feature states,
 * and DependencyValidationData adds the component being checked.
 */
using InstallerUI.Graph;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.InstallProcess.RestrictionsRules;
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using InstallerAPI.Enumeration;

namespace InstallerUI.Extensions
{
    internal static class GraphExtensions
    {
        /// <summary>
        /// A null graph reports nothing checked; otherwise the answer comes from IsCheckedTree over
        /// the graph's Nodes.
        /// </summary>
        public static bool AnyChecked(this IMsiGraph graph)
        {
            if (graph == null)
            {
                return false;
            }
            return graph.IsCheckedTree(graph.Nodes);
        }

        public static bool HasMultiplePackages(this IMsiGraph graph)
        {
            if (graph == null)
            {
                return false;
            }
            // Only the Nodes collection is counted, so a null graph or a single entry gives false.
            return graph.Nodes.Count > 1;
        }

        /// <summary>
        /// Install always counts as a change; Edit counts only if the tree differs from its
        /// initial state; other scenarios never do.
        /// </summary>
        public static bool UserMadeChanges(this IMsiGraph graph, ChosenPath scenario)
        {
            return ((scenario == ChosenPath.Edit) && graph.IsNotEqualInitialState(graph.Nodes)) || (scenario == ChosenPath.Install);
        }

        public static void ValidateStandard(this IMsiGraph graph, StandardValidationData data, params Action<IValidationResult>[] callBack)
        {
            // Dependency data is imported with null as the component, whereas ValidateDependencies
            // passes data.Component.
            var graphData = ValidationDataFactory
                .CreateContainer(graph)
                .ImportDependenciesValidationData(null, data.Scenario, data.InstalledComponents)
                .ImportFreeSpaceValidationData(data.InstallPath, data.Scenario)
                .ImportWindowsRestrictionsValidationData(data.RelatedOperations, data.InstalledComponents)
                .ImportFeatureIncompatibleValidationData(data.Scenario);

            graph.Validate(graphData, callBack);
        }

        public static void ValidateDependencies(this IMsiGraph graph, DependencyValidationData data, params Action<IValidationResult>[] callBack)
        {
            // This differs from ValidateStandard by passing data.Component, importing no Windows
            // restrictions data, and passing repeatableFlow: false for feature incompatibility.
            var graphData = ValidationDataFactory
                .CreateContainer(graph)
                .ImportDependenciesValidationData(data.Component, data.Scenario, data.InstalledComponents)
                .ImportFreeSpaceValidationData(data.InstallPath, data.Scenario)
                .ImportFeatureIncompatibleValidationData(data.Scenario, repeatableFlow: false);
            graph.Validate(graphData, callBack);
        }

        internal sealed class DependencyValidationData : StandardValidationData
        {
            public Node Component { get; set; }
        }

        internal class StandardValidationData : BaseValidationData
        {
            public Dictionary<string, RelatedOperation> RelatedOperations { get; set; }
            public Dictionary<string, Dictionary<string, FeatureState>> InstalledComponents { get; set; }
        }

        internal abstract class BaseValidationData
        {
            public string InstallPath { get; set; }
            public ChosenPath Scenario { get; set; }
        }
    }
}
