/*
 * Picks a default set of checked components per package and language from configuration entries
 * named "{Lang}_{PackageId}_DefaultSet". The constructor walks the component tree once to load
 * those entries into Data; later calls apply them either to the tree's check boxes or, for silent
 * installs, to a map of package to feature to bool. A "set" entry checks only the listed features
 * and an "exclude" entry checks all but those. In the tree, packages without an entry are left
 * alone; in the silent map, their undecided features are turned on.
 */
using InstallerUI.src.Graph;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InstallerUI.src.ConfigActions
{
    public class LocDefaultSet : ConfigActionsCommon
    {
        private readonly Engine _engine;

        /// <summary>
        /// Keyed by the language-specific name even when the entry was read from a NOTRUS_ name.
        /// </summary>
        public Dictionary<string, LocDefaultSetData> Data = new Dictionary<string, LocDefaultSetData>();

        public LocDefaultSet(Engine engine, ObservableCollection<Node> items)
            : base(engine)
        {
            _engine = engine;
            _engine.Log(LogLevel.Verbose, "Checking default set of components");
            CheckDefaultSetOfComponents(items);
            _engine.Log(LogLevel.Verbose, String.Format("Loc default set - {0}", JsonConvert.SerializeObject(Data)));
        }

        /// <summary>
        /// usedComponents is changed in place: each package in currentFeatures gets an entry,
        /// created empty if missing.
        /// </summary>
        public void SetDefaultSetOfComponentsSilentInstall(Dictionary<string, Dictionary<string, FeatureState>> currentFeatures, Dictionary<string, Dictionary<string, bool>> usedComponents)
        {
            _engine.Log(LogLevel.Verbose, "Set default set of components for silent install");

            foreach (var package in currentFeatures)
            {
                if (!usedComponents.ContainsKey(package.Key))
                {
                    usedComponents[package.Key] = new Dictionary<string, bool>();
                }

                var packageDependenciesName = String.Format("{0}_{1}_DefaultSet", _engine.StringVariables["Lang"], package.Key);
                if (Data.ContainsKey(packageDependenciesName))
                {
                    _engine.Log(LogLevel.Verbose, String.Format("packageDependenciesName: {0} found.", packageDependenciesName));
                    var locDefaultSetData = Data[packageDependenciesName];

                    // Example: F ["A"] with features A and B gives A true and B false here, and
                    // the reverse under "exclude"; existing values are overwritten. Any other Type
                    // leaves the package's map as it was.
                    if (locDefaultSetData.Type.Equals("set", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var feature in package.Value)
                        {
                            usedComponents[package.Key][feature.Key] = locDefaultSetData.F.Contains(feature.Key);
                        }
                    }
                    else if (locDefaultSetData.Type.Equals("exclude", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var feature in package.Value)
                        {
                            usedComponents[package.Key][feature.Key] = !locDefaultSetData.F.Contains(feature.Key);
                        }
                    }
                }
                else
                {
                    // Without a default set, only features not yet decided are turned on, so
                    // earlier choices survive.
                    foreach (var feature in package.Value)
                    {
                        if (!usedComponents[package.Key].ContainsKey(feature.Key))
                        {
                            usedComponents[package.Key][feature.Key] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recurses through package groups; for each main, non-external feature with a loaded entry
        /// it sets that feature and, through SetType or ExcludeType, every node below it.
        /// </summary>
        public void SetDefaultSetOfComponents(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (item.PackageGroup)
                {
                    SetDefaultSetOfComponents(item.Children);
                }
                else if (item.MainFeature && !item.IsExternal)
                {
                    var packageDependenciesName = String.Format("{0}_{1}_DefaultSet", _engine.StringVariables["Lang"], item.PackageId);

                    if (Data.ContainsKey(packageDependenciesName))
                    {
                        _engine.Log(LogLevel.Verbose, String.Format("Package default set: {0} found.", packageDependenciesName));

                        var locDefaultSetData = Data[packageDependenciesName];

                        if (locDefaultSetData.Type.Equals("set", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Under "set" a node is checked only if its own FeatureId is listed.
                            item.IsChecked = locDefaultSetData.F.Contains(item.FeatureId);
                            SetType(item.Children, locDefaultSetData);
                        }
                        else if (locDefaultSetData.Type.Equals("exclude", StringComparison.InvariantCultureIgnoreCase))
                        {
                            item.IsChecked = !locDefaultSetData.F.Contains(item.FeatureId);
                            ExcludeType(item.Children, locDefaultSetData);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Runs once from the constructor and fills Data; package groups are searched recursively,
        /// while external packages and nodes that aren't main features are skipped.
        /// </summary>
        private void CheckDefaultSetOfComponents(ObservableCollection<Node> items)
        {
            foreach (var item in items)
            {
                if (item.PackageGroup)
                {
                    CheckDefaultSetOfComponents(item.Children);
                }
                else if (item.MainFeature && !item.IsExternal)
                {
                    var packageDependenciesName = String.Format("{0}_{1}_DefaultSet", _engine.StringVariables["Lang"], item.PackageId);

                    string value = "";
                    // Example with Lang "ENG" and package "Core": if the variable
                    // "ENG_Core_DefaultSet" exists it is read; otherwise "NOTRUS_Core_DefaultSet"
                    // is read but stored under "ENG_Core_DefaultSet".
                    if (_engine.StringVariables.Contains(packageDependenciesName))
                    {
                        value = packageDependenciesName;
                    }
                    else
                    {
                        // For RUS, without a language-specific variable the package gets no
                        // default set at all.
                        if (_engine.StringVariables["Lang"].Equals("RUS", StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }
                        else
                        {
                            value = String.Format("NOTRUS_{0}_DefaultSet", item.PackageId);
                        }
                    }

                    var locDefaultSetData = new LocDefaultSetData();

                    var type = locDefaultSetData.GetType();
                    // A null result, which the as cast also yields for any other type, adds
                    // nothing to Data.
                    locDefaultSetData = Get(value, type) as LocDefaultSetData;

                    if (locDefaultSetData != null)
                    {
                        Data[packageDependenciesName] = locDefaultSetData;
                    }
                }
            }
        }

        private void SetType(ObservableCollection<Node> items, LocDefaultSetData locDefaultSetData)
        {
            foreach (var item in items)
            {
                item.IsChecked = locDefaultSetData.F.Contains(item.FeatureId);
                if (item.Children.Count != 0)
                {
                    SetType(item.Children, locDefaultSetData);
                }
            }
        }

        private void ExcludeType(ObservableCollection<Node> items, LocDefaultSetData locDefaultSetData)
        {
            foreach (var item in items)
            {
                // Under "exclude", a node is also unchecked when its PackageId, not just its
                // FeatureId, is listed in F.
                item.IsChecked = !locDefaultSetData.F.Contains(item.FeatureId) && !locDefaultSetData.F.Contains(item.PackageId);
                if (item.Children.Count != 0)
                {
                    ExcludeType(item.Children, locDefaultSetData);
                }
            }
        }
    }
}
