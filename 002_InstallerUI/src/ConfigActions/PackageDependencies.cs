using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.Graph.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// Dependencies meta
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DependenciesData
    {
        /// <summary>
        /// Single dependency type
        /// </summary>
        public const string SingleDependency = "single";

        /// <summary>
        /// Double dependency type
        /// </summary>
        public const string DoubleDependency = "double";


        /// <summary>
        /// The id of feature
        /// </summary>
        [JsonProperty]
        public string F { get; set; }

        /// <summary>
        /// The id of packages where the feature exist
        /// </summary>
        [JsonProperty]
        public List<string> Dp { get; set; }

        /// <summary>
        /// The list of features wrapped in package ids
        /// </summary>
        [JsonProperty] 
        public List<List<string>> Df { get; set; }

        /// <summary>
        /// The type of dependency
        /// </summary>
        [JsonProperty]
        public string Type { get; set; }
    }

    /// <summary>
    /// Configuration package dependencies
    /// </summary>
    public sealed class PackageDependencies : ConfigActionsCommon
    {
        /// <summary>
        /// Dependencies data
        /// </summary>
        public List<DependenciesData> Data { get; }

        public PackageDependencies(IEngineWrapper engine, string packageId) : base(engine)
        {
            // Read once at construction under the key package id plus "_Dependencies"; Data may be
            // null when no entry exists, and CheckDependency enumerates it without a null check.
            Data = Get<List<DependenciesData>>(packageId + "_Dependencies");
        }

        /// <summary>
        /// Check package dependency
        /// </summary>
        /// <param name="engine">The wrapper to provide communication with Bootstrapper engine</param>
        /// <param name="packageId">The ID of the package.</param>
        /// <param name="usefulData">The current useful data</param>
        /// <returns>true if does not have dependency issue</returns>
        internal bool CheckDependency(IEngineWrapper engine, String packageId, IUsefulData usefulData)
        {
            // Fails fast: the first entry that breaks any rule makes the whole package count as
            // unsatisfied, and an empty list passes.
            foreach (var packageDep in Data)
            {
                // Both types get the same checks below; the type is only validated, and any other
                // value, including null, fails the package.
                if (!packageDep.IsSingleDependencyType() && !packageDep.IsDoubleDependencyType())
                {
                    engine.LogVerbose($"Check dependencies. Unexpected type found: '{packageDep.Type}'");
                    return false;
                }

                // The entry's own feature F must be present in the package being checked itself.
                if (!FeatureExist(engine, packageId, packageDep.F, usefulData))
                {
                    return false;
                }

                // Every feature in every inner list of Df must exist in at least one package
                // listed in Dp; an empty Df or empty inner list passes, while an empty Dp fails
                // any feature.
                if (packageDep.Df.Any(
                    features => features.Any(
                        featureId => !FeatureExist(engine, featureId, packageDep.Dp, usefulData)
                        )
                    ))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool FeatureExist(IEngineWrapper engine, string featureId, IEnumerable<String> packages, IUsefulData usefulData)
        {
            // Overload with packages as the third argument; it returns true as soon as one package
            // contains the feature.
            return packages.Any(packageId => FeatureExist(engine, packageId, featureId, usefulData));
        }

        private static bool FeatureExist(IEngineWrapper engine, string packageId, string featureId, IUsefulData usefulData)
        {
            // A package absent from PackageFeaturesList counts as lacking every feature, rather
            // than throwing on the indexer below.
            if (!usefulData.PackageFeaturesList.ContainsKey(packageId))
            {
                engine.LogVerbose($"Check feature. Package '{packageId}' doesn't found");
                return false;
            }

            // Feature ids match case-insensitively, so "FeatA" equals "feata".
            if (usefulData.PackageFeaturesList[packageId].Exists(item => StringComparer.InvariantCultureIgnoreCase.Equals(item, featureId)))
            {
                return true;
            }

            engine.LogVerbose($"Check dependencies. Feature '{featureId}' doesn't found");
            return false;
        }
    }

    /// <summary>
    /// Extension methods for dependency type
    /// </summary>
    internal static class PackageDependencyExtensions
    {
        /// <summary>
        /// Check if the specified dependency object is of 'single' type
        /// </summary>
        /// <param name="dependency">The dependency object to check</param>
        /// <returns>True when the dependency object is of 'single' type</returns>
        public static bool IsSingleDependencyType(this DependenciesData dependency)
        {
            // The null-conditional lets a null entry return false instead of throwing; the type
            // name matches case-insensitively, so "Single" counts.
            return !string.IsNullOrWhiteSpace(dependency?.Type) && StringComparer.InvariantCultureIgnoreCase.Equals(dependency.Type, DependenciesData.SingleDependency);
        }

        /// <summary>
        /// Check if the specified dependency object is of 'double' type
        /// </summary>
        /// <param name="dependency">The dependency object to check</param>
        /// <returns>True when the dependency object is of 'double' type</returns>
        public static bool IsDoubleDependencyType(this DependenciesData dependency)
        {
            return !string.IsNullOrWhiteSpace(dependency?.Type) && StringComparer.InvariantCultureIgnoreCase.Equals(dependency.Type, DependenciesData.DoubleDependency);
        }
    }
}
