/*
 * Per-node feature data for the installer tree, with view models that turn it into displayed state
 * and size text. FeatureDataContext ties a Node to its ids and flags and owns both models.
 * FeatureSizeViewModel recomputes its tip whenever a watched state or size property changes, or
 * the node's mark changes. FeatureSizeCalculation rebuilds each node's FullSize from checked nodes
 * and estimates disk space. FeatureStateViewModel rebuilds its "required for" text on every
 * RequiredList change.
 */
namespace InstallerUI.Graph.NodeData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Extensions;
    using InstallPrepare;
    using InstallPrepare.BootstrapperModel;
    using InstallerAPI.Common;
    using InstallerAPI.Enumeration;
    using InstallerAPI.Extensions;
    using InstallerAPI.MefImpl;
    using InstallerTools;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Various;
    using ViewModel.Tree;
    using Path = System.IO.Path;

    public sealed class FeatureDataContext
    {
        /// <summary>
        /// StateModel must be built first, because the FeatureSizeViewModel constructor subscribes
        /// through this context's StateModel, which would still be null in the other order.
        /// </summary>
        public FeatureDataContext(Node node)
        {
            Node = node;
            StateModel = new FeatureStateViewModel(this);
            SizeModel = new FeatureSizeViewModel(this);
        }

        internal Node Node { get; }

        public FeatureStateViewModel StateModel { get; }

        public FeatureSizeViewModel SizeModel { get; }

        public string PackageId { get; set; }

        public string FeatureId { get; set; }

        public int Attribute { get; set; }

        public bool MainFeature { get; set; }

        public bool IsExternal { get; set; }

        public bool PackageGroup { get; set; }

        public bool IsDisallowAbsent { get; set; }

        public bool IsAlwaysInstall { get; set; }

        public string ReorderedPackageId { get; set; }

        internal static KeyValuePair<string, string> IdentificationDataGetter(Node node)
        {
            return IdentificationDataGetter(node.FeatureData.PackageId, node.FeatureData.FeatureId);
        }

        /// <summary>
        /// Asks Cache for the pair under a key such as "[IdentificationDataGetter] pkgA:feat1",
        /// with a factory that builds it from the two ids.
        /// </summary>
        internal static KeyValuePair<string, string> IdentificationDataGetter(string packageId, string featureId)
        {
            // ReSharper disable once ConvertClosureToMethodGroup
            return Cache<KeyValuePair<string, string>>.GetOrCreate(
                $"[{nameof(IdentificationDataGetter)}] {packageId}:{featureId}",
                () => new KeyValuePair<string, string>(packageId, featureId));
        }

        internal void OnMarkPropertyChangedHandler(Node node)
        {
            SizeModel.UpdateTips(node.HasCheckedState());
        }

        /// <summary>
        /// Acts only on a main feature whose package name matches. It disables every node its walk
        /// reaches and marks them external. It then writes one localized upgrade or no-upgrade text
        /// into both WillUpgradeText and FullSizeText and collapses the node.
        /// </summary>
        internal static void SetWillUpgradeState(Node node, Package existPackage)
        {
            if (!node.FeatureData.MainFeature || !node.IsPackageNameMatch(existPackage.Id)) return;
            SetIsEnabledToAllNodesChildren(node, false);
            node.FeatureData.StateModel.WillUpgradeText = node.FeatureData.SizeModel.FullSizeText = existPackage.Upgrade
                ? Defines.GetLocalizedString("AdjustComp_willbeUpgraded")
                : Defines.GetLocalizedString("AdjustComp_willnotbeUpgraded");

            node.FeatureData.StateModel.WillUpgradeVisibility = true;
            node.IsExpanded = false;
        }

        private static void SetIsEnabledToAllNodesChildren(Node root, bool isEnabled)
        {
            root.TunnelRecursiveExecute(node =>
            {
                node.IsEnabled = isEnabled;
                node.FeatureData.IsExternal = !isEnabled;
            }, false);
        }
    }

    internal static class FeatureSizeCalculation
    {
        /// <summary>
        /// Null items give 0. Otherwise the result is node size plus the top-level items'
        /// PayloadSize, plus 150000000 for RecoverPackagesFromReinstall, times 1.5 and truncated.
        /// E.g. 100000000 and 20000000 give 180000000.
        /// </summary>
        public static long GetTotalNeededSize(this IEnumerable<Node> items, ChosenPath chosenPath)
        {
            var nodes = items?.ToList();
            if (nodes == null) return 0;
            var nodesSize = CountNodesSize(nodes, chosenPath);
            var payload = nodes.Sum(item => item.FeatureData.SizeModel.PayloadSize);
            if (chosenPath == ChosenPath.RecoverPackagesFromReinstall)
            {
                nodesSize += 150000000;
            }

            return (long)((nodesSize + payload) * 1.5);
        }

        /// <summary>
        /// A negative result means a shortage, e.g. 500 free and 180 needed give 320. A negative
        /// free-space reading returns long.MinValue, after the needed size has already been
        /// computed.
        /// </summary>
        public static long GetFreeSpaceDifference(this IEnumerable<Node> items, string path, ChosenPath chosenPath)
        {
            var freeSpace = Tools.GetFreeSpace(Path.GetPathRoot(path)?.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
            var neededSize = GetTotalNeededSize(items, chosenPath);
            if (freeSpace < 0) return long.MinValue;
            return freeSpace - neededSize;
        }

        /// <summary>
        /// FullSize is refreshed first, so the sums never use stale totals. InstallPath adds the
        /// FullSize of each checked IsRoot node reached. Other paths are logged and sum the
        /// top-level nodes' FullSize, checked or not.
        /// </summary>
        public static long CountNodesSize(this ICollection<Node> nodes, ChosenPath chosenPath)
        {
            RecalculateNodesFullSize(nodes);
            switch (chosenPath)
            {
                case ChosenPath.InstallPath:
                {
                    var returnSize = 0L;
                    nodes.ForEach(root => root.TunnelRecursiveExecute(node =>
                    {
                        if (node.IsRoot && node.HasCheckedState())
                        {
                            returnSize += node.FeatureData.SizeModel.FullSize;
                        }
                    }, false));
                    return returnSize;
                }

                default:
                    Mef.GetService<IEngineWrapper>().LogSeverity($"[{nameof(CountNodesSize)}]: {chosenPath} is not supported.");
                    return nodes.Sum(n => n.FeatureData.SizeModel.FullSize);
            }
        }

        /// <summary>
        /// Each node's FullSize is reset to 0, then rebuilt by a second walk from it. That walk
        /// adds AlwaysInstallSize plus Size for each checked node, e.g. 5 plus 10 adds 15, while an
        /// unchecked node adds 0. The reset also saves a positive total into PreviousFullSize
        /// through the setter.
        /// </summary>
        private static void RecalculateNodesFullSize(IEnumerable<Node> nodes)
        {
            nodes.ForEach(root => root.TunnelRecursiveExecute(node =>
            {
                node.FeatureData.SizeModel.FullSize = 0;
                node.TunnelRecursiveExecute(n =>
                {
                    node.FeatureData.SizeModel.FullSize += n.HasCheckedState() ? n.FeatureData.SizeModel.AlwaysInstallSize + n.FeatureData.SizeModel.Size : 0;
                }, false);
            }, false));
        }
    }

    public sealed class FeatureSizeViewModel : ViewModel.ViewModelBase
    {
        private readonly FeatureDataContext _dataContext;
        /// <summary>
        /// Last checked value given to UpdateTips, reused when a watched property changes without a
        /// new mark.
        /// </summary>
        private bool _checkedValue;
        private bool _sizeIsVisible = true;
        private string _fullSizeText;
        private long _size;
        private long _previousSize;
        private long _fullSize;
        private long _previousFullSize;
        private long _alwaysInstallSize;
        private long _payloadSize;

        /// <summary>
        /// Both subscriptions use one handler, so state changes and this model's own size changes
        /// refresh the tip alike.
        /// </summary>
        internal FeatureSizeViewModel(FeatureDataContext dataContext)
        {
            _dataContext = dataContext;
            StateModel.PropertyChanged += (sender, args) => OnModelPropertyChangedHandler(args);
            PropertyChanged += (sender, args) => OnModelPropertyChangedHandler(args);
        }

        public bool SizeIsVisible
        {
            get { return _sizeIsVisible; }
            set { SetProperty(() => SizeIsVisible, ref _sizeIsVisible, value); }
        }

        public long Size
        {
            get { return _size; }
            set
            {
                // A positive Size is saved in PreviousSize before it drops to zero or below, so
                // the removal text can still show a size.
                if (value <= 0 && _size > 0) PreviousSize = Size;
                SetProperty(() => Size, ref _size, value);
            }
        }

        public string FullSizeText
        {
            get { return _fullSizeText; }
            internal set { SetProperty(() => FullSizeText, ref _fullSizeText, value); }
        }

        public long FullSize
        {
            get { return _fullSize; }
            set
            {
                // Same rule as Size, kept in PreviousFullSize.
                if (value <= 0 && _fullSize > 0) PreviousFullSize = FullSize;
                SetProperty(() => FullSize, ref _fullSize, value);
            }
        }

        public long AlwaysInstallSize
        {
            get { return _alwaysInstallSize; }
            set { SetProperty(() => AlwaysInstallSize, ref _alwaysInstallSize, value); }
        }

        internal long PreviousSize
        {
            get { return _previousSize; }
            set { SetProperty(() => PreviousSize, ref _previousSize, value); }
        }

        internal long PreviousFullSize
        {
            get { return _previousFullSize; }
            set { SetProperty(() => PreviousFullSize, ref _previousFullSize, value); }
        }

        internal long PayloadSize
        {
            get { return _payloadSize; }
            set { SetProperty(() => PayloadSize, ref _payloadSize, value); }
        }

        internal bool IsEmpty => Size <= 0 && FullSize <= 0 && AlwaysInstallSize <= 0 && !(PayloadSize > 0);

        private FeatureStateViewModel StateModel => _dataContext.StateModel;

        /// <summary>
        /// Only these names trigger a refresh. SizeIsVisible and FullSizeText, which UpdateTips
        /// sets, are absent, so the handler does not react to its own output.
        /// </summary>
        private readonly string[] _observableStateModelProperties =
        {
            nameof(StateModel.Scenario),
            nameof(StateModel.AlreadyInstalled),
            nameof(StateModel.WillUpgradeVisibility)
        };

        private readonly string[] _observableSizeModelProperties =
        {
            nameof(Size),
            nameof(FullSize),
            nameof(AlwaysInstallSize)
        };

        private void OnModelPropertyChangedHandler(PropertyChangedEventArgs args)
        {
            if (!_observableStateModelProperties.Contains(args.PropertyName) &&
                !_observableSizeModelProperties.Contains(args.PropertyName)) return;
            UpdateTips(_checkedValue);
        }

        /// <summary>
        /// Install shows FullSize only for a checked node with a positive Size or FullSize that is
        /// neither upgrade-marked nor installed. Modify shows when installed and unchecked, or not
        /// installed and checked. Other scenarios are only logged.
        /// </summary>
        internal void UpdateTips(bool checkedValue)
        {
            _checkedValue = checkedValue;
            switch (StateModel.Scenario)
            {
                case InitialPath.Install:
                    SizeIsVisible = checkedValue && (Size > 0 || FullSize > 0) && !StateModel.WillUpgradeVisibility && !StateModel.AlreadyInstalled;
                    FullSizeText = Tools.SizeSuffix(FullSize);
                    break;
                case InitialPath.Modify:
                    FullSizeText = GetSizeText(checkedValue);
                    SizeIsVisible = StateModel.AlreadyInstalled && !checkedValue || !StateModel.AlreadyInstalled && checkedValue;
                    break;
                default:
                    Mef.GetService<IEngineWrapper>()?.LogSeverity(
                        $"[{nameof(FeatureSizeViewModel)}.{nameof(UpdateTips)}]: unsupported {nameof(StateModel.Scenario)} {StateModel.Scenario}.");
                    break;
            }
        }

        /// <summary>
        /// Sub-features use their own positive Size, while main features use FullSize. An unchecked
        /// node with no size falls back to the previous values, e.g. PreviousSize 2048 gives the
        /// will-remove text plus the suffixed 2048. If no size is positive, only the text is
        /// returned.
        /// </summary>
        private string GetSizeText(bool checkedValue)
        {
            var textKey = checkedValue ? "TreeNode_treeViewWillInstall" : "TreeNode_treeViewWillRemove";
            var size = Size > 0 && !_dataContext.MainFeature ? Size : FullSize;
            if (checkedValue == false && size <= 0)
            {
                size = PreviousSize > 0 && !_dataContext.MainFeature ? PreviousSize : PreviousFullSize;
            }

            if (size <= 0) return Defines.GetLocalizedString(textKey);
            return $"{Defines.GetLocalizedString(textKey)}, {Tools.SizeSuffix(size)}";
        }
    }

    public sealed class FeatureStateViewModel : ViewModel.ViewModelBase
    {
        private readonly FeatureDataContext _dataContext;
        private bool _alreadyInstalled;
        private InstallerAPI.Enumeration.InitialPath _scenario;
        private bool _willUpgradeVisibility;
        private string _willUpgradeText;
        private bool _isRequired;
        private bool _isMustBeInstalled;
        private string _isRequiredFor;

        internal FeatureStateViewModel(FeatureDataContext dataContext)
        {
            _dataContext = dataContext;
            RequiredList = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, string>>();
            RequiredList.CollectionChanged += RequiredListOnCollectionChanged;
        }

        public InitialPath Scenario
        {
            get { return _scenario; }
            set { SetProperty(() => Scenario, ref _scenario, value); }
        }

        public bool WillUpgradeVisibility
        {
            get { return _willUpgradeVisibility; }
            set { SetProperty(() => WillUpgradeVisibility, ref _willUpgradeVisibility, value); }
        }

        public string WillUpgradeText
        {
            get { return _willUpgradeText; }
            internal set { SetProperty(() => WillUpgradeText, ref _willUpgradeText, value); }
        }

        public bool AlreadyInstalled
        {
            get { return _alreadyInstalled; }
            set { SetProperty(() => AlreadyInstalled, ref _alreadyInstalled, value); }
        }

        public bool IsMustBeInstalled
        {
            get { return _isMustBeInstalled; }
            set
            {
                SetProperty(() => IsMustBeInstalled, ref _isMustBeInstalled, value);
            }
        }

        /// <summary>
        /// Built on every read, so it has no change notification of its own.
        /// </summary>
        public string MustBeInstalledHint
        {
            get
            {
                return String.Format(Defines.GetLocalizedString("FeatureStateViewModel_MustBeInstalledHint"),
                    Defines.GetLocalizedString("MainMenu_rEdit"), _dataContext.Node.Text);
            }
        }

        public bool IsRequired
        {
            get { return _isRequired; }
            set { SetProperty(() => IsRequired, ref _isRequired, value); }
        }

        public string IsRequiredFor
        {
            get { return _isRequiredFor; }
            set { SetProperty(() => IsRequiredFor, ref _isRequiredFor, value); }
        }

        internal System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, string>> RequiredList { get; }

        private void RequiredListOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each (Key, Value) pair is resolved to a feature text through IUsefulData via Cache,
            // and texts failing IsNotNullOrWhiteSpace are dropped. The rest are joined with ", "
            // into the IsRequiredFor template, or the result is empty when none remain.
            var featureTexts = RequiredList.Select(feature => Cache<string>.GetOrCreate("[feature:text] " + feature.Key + ":" + feature.Value, () => Mef.GetService<Interfaces.IUsefulData>()?.GetFeatureTextByIdAndPackage(feature.Value, feature.Key))).Where(v => v.IsNotNullOrWhiteSpace()).ToList();
            var requiredFor = string.Join(", ", featureTexts);
            IsRequiredFor = requiredFor.IsNotNullOrWhiteSpace() ? string.Format(Defines.GetLocalizedString("IsRequiredFor"), requiredFor) : string.Empty;
        }
    }
}
