/*
 * Validator, exported to MEF as a shared IValidator with its own order priority, that checks
 * whether the install drive has room for the selected features. Validate first pulls install path,
 * scenario and graph nodes out of the data container, and returns an empty result when any is
 * missing. It then computes drive free space, the size difference and setup sizes, and returns an
 * error or success result. The results live in public properties that the validator also exposes
 * as IFreeSpaceValidationData. Since the instance is shared, each Validate call overwrites what
 * the previous one left.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;
using InstallerUI.Graph.NodeData;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.InstallerTools;
using Tools = InstallerUI.InstallerTools.Tools;

namespace InstallerUI.Graph.Validation.Implementation
{
    [Export(typeof(IValidator)), PartCreationPolicy(CreationPolicy.Shared), ExportMetadata("OrderPriority", (byte)ValidationOrderPriority.FreeSpaceAvailable)]
    public class FreeSpaceValidator:IValidator,IFreeSpaceValidationData
    {
        private readonly IEngineWrapper _engine;

        [ImportingConstructor]
        public FreeSpaceValidator([Import(typeof(IEngineWrapper))] IEngineWrapper engine)
        {
            _engine = engine;
        }

        public override string ToString()
        {
            const string strFormat = "{0}   = {1:G}";
            var str = new StringBuilder();
            str.AppendLine("FreeSpaceValidator");
            // The G format prints the ChosenPath value by its name.
            str.AppendLine(string.Format(strFormat, nameof(InstallChosenPath), InstallChosenPath));
            str.AppendLine("InstallPath         = " + InstallPath);
            str.AppendLine("FeaturesSetupSize   = " + Tools.SizeSuffix(FeaturesSetupSize));
            str.AppendLine("TotalSetupSize      = " + Tools.SizeSuffix(TotalSetupSize));
            str.AppendLine("FreeSpace           = " + Tools.SizeSuffix(FreeSpace));
            str.AppendLine("FreeSpaceDifference = " + Tools.SizeSuffix(FreeSpaceDifference));
            return str.ToString();
        }

        public IValidationResult Validate(IValidationDataContainer data)
        {
            var extractStatus = ExtractData(data);
            if (extractStatus != null)
            {
                _engine.LogVerbose("IFreeSpaceValidationData: No data - validation is skipped...");
                return extractStatus;
            }
            if (Graph == null)
            {
                _engine.LogVerbose("IFreeSpaceValidationData: Graph is empty - validation is skipped...");
                return ValidationResultFactory.CreateEmpty(this);
            }
            // Nodes marked IsAlwaysInstall are left out of the difference and the setup sizes
            // below.
            var features = Graph.Where(node => !node.FeatureData.IsAlwaysInstall).ToList();
            FreeSpace = GetFreeSpace(out bool errorFreeSpace);
            FreeSpaceDifference = GetSizeDifference(features, out bool errorDifference);

            FeaturesSetupSize = features.CountNodesSize(InstallChosenPath);
            TotalSetupSize = features.GetTotalNeededSize(InstallChosenPath);
            // On either error the install path is reset to the default text and an Error result is
            // returned; the sizes above are already stored by then.
            if (errorFreeSpace || errorDifference)
            {
                _engine.LogVerbose("IFreeSpaceValidationData: Check Error - validation is skipped...");
                InstallPath = InstallerTools.DefaultInstallPath.Text;
                return ValidationResultFactory.CreateError(this);
            }
            var message = "IFreeSpaceValidationData: validation success.";
            // Only at Debug log level does the message also carry the ToString output and the
            // graph text.
            if (_engine.GetEngineLogLevel(out SeverityLevel level) && level == SeverityLevel.Debug)
            {
                message += $" {this}";
                message += "\n" + Graph.ToText(0) + "\n";
            }
            _engine.LogVerbose(message);
            return ValidationResultFactory.CreateSuccess(this);
        }

        private IValidationResult ExtractData(IValidationDataContainer data)
        {
            // Values are read under the key "IFreeSpaceValidationData" and the property names, so
            // whoever fills the container must use the same names.
            InstallPath = data.GetData<string>(nameof(IFreeSpaceValidationData), nameof(InstallPath));
            var chosenPath = data.GetData<ChosenPath?>(nameof(IFreeSpaceValidationData), nameof(InstallChosenPath));
            Graph = data.Graph?.NodeCollection?.ToList();
            // An empty path falls back to the engine's install folder, which can itself be null.
            if (string.IsNullOrEmpty(InstallPath))
            {
                InstallPath = _engine?.GetInstallFolder();
            }
            if ((InstallPath == null) || (chosenPath == null) || (Graph == null) || !Graph.Any())
            {
                return ValidationResultFactory.CreateEmpty(this);
            }
            // The scenario is read as nullable so that a missing entry shows as null rather than
            // as the enum's default value.
            InstallChosenPath = (ChosenPath)chosenPath;
            return null;
        }

        private long GetFreeSpace(out bool error)
        {
            // Only the drive root is queried, so C:\Program Files\App becomes C:\ in upper case.
            var freeSpace =
                Tools.GetFreeSpace(Path.GetPathRoot(InstallPath)?.ToUpper(CultureInfo.InvariantCulture));
            error = NoFreeSpace(freeSpace);
            // A zero or negative reading is an error and is stored as -1.
            return error ? -1 : freeSpace;
        }

        private long GetSizeDifference(IEnumerable<Node> items, out bool error)
        {
            var difference = items.GetFreeSpaceDifference(InstallPath, InstallChosenPath);
            // A result of long.MinValue from GetFreeSpaceDifference marks a failed calculation.
            error = difference == long.MinValue;
            return difference;
        }

        private ICollection<Node> Graph { get; set; }

        private static bool NoFreeSpace(long freeSpace)
        {
            return (freeSpace <= 0);
        }

        public string InstallPath { get; private set; }

        public ChosenPath InstallChosenPath { get; private set; }

        public long FeaturesSetupSize { get; private set; }

        public long TotalSetupSize { get; private set; }

        public long FreeSpace { get; private set; }

        public long FreeSpaceDifference { get; private set; }

        /// <summary>
        /// This is true only for a positive difference; 0 counts as not enough.
        /// </summary>
        public bool IsEnoughFreeSpace => !NoFreeSpace(FreeSpaceDifference);

        IEnumerable IValidationData.Nodes => Graph;
        public bool RepeatableValidation => true;
    }
}
