/*
 * A validator that MEF exports as one shared instance, ordered by the WindowsRestrictions
 * priority. Validate pulls the installed features and the related package operations from the data
 * container, takes the graph's nodes, and passes all three to IWindowsRestrictions.Check. If any
 * of them is missing, it logs and returns an empty result instead. The pulled values stay in
 * properties, so the validator also serves as the IWindowsRestrictionsValidationData for that run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using InstallerAPI.Common;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.Graph;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallProcess.RestrictionsRules
{
    /// <summary>
    /// Runs the Windows restrictions on the interactive tree with the data ValidateStandard puts
    /// into the container; ValidateDependencies puts none, so a click on a node is not undone.
    /// </summary>
    [Export(typeof(IValidator)), PartCreationPolicy(CreationPolicy.Shared), ExportMetadata("OrderPriority", (byte)ValidationOrderPriority.WindowsRestrictions)]
    public class WindowsRestrictionsValidator : IValidator, IWindowsRestrictionsValidationData
    {
        private readonly IEngineWrapper _engine;
        private readonly IWindowsRestrictions _windowsRestrictions;

        [ImportingConstructor]
        public WindowsRestrictionsValidator([Import(typeof(IEngineWrapper))] IEngineWrapper engine, [Import(typeof(IWindowsRestrictions))] IWindowsRestrictions windowsRestrictions)
        {
            _engine = engine;
            _windowsRestrictions = windowsRestrictions;
        }

        public IValidationResult Validate(IValidationDataContainer data)
        {
            // Entries are found by this interface's name plus the property name, so whatever
            // stores them must use exactly those keys.
            AlreadyInstalledFeatures = data.GetData<Dictionary<string, Dictionary<string, FeatureState>>>(nameof(IWindowsRestrictionsValidationData), nameof(AlreadyInstalledFeatures));
            RelatedPackageOperations = data.GetData<Dictionary<string, RelatedOperation>>(nameof(IWindowsRestrictionsValidationData), nameof(RelatedPackageOperations));
            // A container without a graph also gives null here.
            Graph = data.Graph?.Nodes;
            // Missing data is not treated as a failure: the result is empty, not an error.
            if (AlreadyInstalledFeatures == null || RelatedPackageOperations == null || Graph == null)
            {
                _engine.LogVerbose("IWindowsRestrictionsValidationData: No data - validation is skipped...");
                return ValidationResultFactory.CreateEmpty(this);
            }
            // Check returns nothing, so the result is success whenever Check returns.
            _windowsRestrictions.Check(Graph, AlreadyInstalledFeatures, RelatedPackageOperations);
            return ValidationResultFactory.CreateSuccess(this);
        }

        /// <summary>
        /// Reassigned on every Validate call, null included, so these properties hold only the
        /// latest run's data.
        /// </summary>
        public Dictionary<string, Dictionary<string, FeatureState>> AlreadyInstalledFeatures { get; private set; }

        public Dictionary<string, RelatedOperation> RelatedPackageOperations { get; private set; }

        private ObservableCollection<Node> Graph { get; set; }

        IEnumerable IValidationData.Nodes => Graph;
        public bool RepeatableValidation => true;
    }
}
