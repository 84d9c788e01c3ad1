/*
 * Collects per-package failure details while packages execute, so the UI can later report a failed
 * package. The constructor subscribes three bootstrapper events through the setup event handler. A
 * package-begin event creates or updates a PackageInfo keyed by package id, and error and
 * package-complete events pass codes into that package's SetError. These handlers share one
 * concurrent dictionary that GetFirstError reads afterwards. Start only writes a log line, because
 * subscription already happened at construction.
 */
namespace InstallerUI.InstallProcess {
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel.Composition;
    using System.Linq;
    using InstallerAPI.Common;
    using InstallerAPI.Extensions;
    using InstallerUI.Graph.Interfaces;
    using InstallerUI.InstallerTools;
    using InstallerUI.SetupEventHandlers.Interfaces;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using WindowsInstaller;

    /// <summary>
    /// Exported as a shared MEF part, so one instance, and with it one dictionary of package
    /// states, serves every importer.
    /// </summary>
    [Export(typeof(InstallationStatusPackageListener))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class InstallationStatusPackageListener {
        private readonly IEngineWrapper _engine;
        private readonly IUsefulData _mapper;
        private readonly ConcurrentDictionary<string, PackageInfo> _observers;

        [ImportingConstructor]
        public InstallationStatusPackageListener(IEngineWrapper engine, BootstrapperApplication bootstrapper,
          ISetupEventHandler setupEventHandler, IUsefulData mapper) {
            this._engine = engine;
            this._mapper = mapper;
            this._observers = new ConcurrentDictionary<string, PackageInfo>();

            this.Initialize(bootstrapper, setupEventHandler);
        }

        internal void Start() =>
            this._engine.LogVerbose("[InstallationStatusPackageListener] Start event listening...");

        internal PackageInfo GetFirstError() =>
          this._observers.FirstOrDefault(o => {
              return o.Value.HasError;
          }).Value;

        private void Initialize(BootstrapperApplication bootstrapper, ISetupEventHandler setupEventHandler) {
            setupEventHandler.SubscribeSilentHandler<ExecutePackageBeginEventArgs>(this.OnExecutePackageBegin,
              handler => bootstrapper.ExecutePackageBegin += handler,
              handler => bootstrapper.ExecutePackageBegin -= handler
            );

            setupEventHandler.SubscribeSilentHandler<ErrorEventArgs>(this.OnError,
              handler => bootstrapper.Error += handler,
              handler => bootstrapper.Error -= handler
            );

            setupEventHandler.SubscribeSilentHandler<ExecutePackageCompleteEventArgs>(this.OnExecutePackageComplete,
              handler => bootstrapper.ExecutePackageComplete += handler,
              handler => bootstrapper.ExecutePackageComplete -= handler
            );
        }

        private void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) {
            // The first begin for an id creates its PackageInfo and fixes its original direction;
            // a later begin for the same id, such as a pass in the other direction, only updates
            // the current direction.
            if(this._observers.ContainsKey(args.PackageId)) {
                this._observers.TryGetValue(args.PackageId, out PackageInfo packageInfo);
                packageInfo?.SetAlternativeWay(args);
            } else {
                this._observers.TryAdd(args.PackageId, new PackageInfo(this._engine, this._mapper, args));
            }
        }

        private void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args) {
            // Status is passed as a confirmed error, so a zero status can clear an earlier error;
            // ids never seen at a begin event are ignored.
            this._observers.TryGetValue(args.PackageId, out PackageInfo packageInfo);
            packageInfo?.SetError(args.Status, ErrorType.Apply, true);
        }

        private void OnError(ErrorEventArgs args) {
            // User-exit cancellations and HTTP proxy or server authentication errors are not
            // recorded as package failures.
            if(args.ErrorCode == MsiReturnCodes.ERROR_INSTALL_USEREXIT ||
              args.ErrorType == ErrorType.HttpProxyAuthentication ||
              args.ErrorType == ErrorType.HttpServerAuthentication) {
                return;
            }

            this._observers.TryGetValue(args.PackageId, out PackageInfo packageInfo);
            packageInfo?.SetError(args.ErrorCode, args.ErrorType);
        }

        internal sealed class PackageInfo {
            private readonly IEngineWrapper _log;
            private readonly IUsefulData _data;
            private readonly string _packageId;
            /// <summary>
            /// Direction seen at the first begin event, Install when ShouldExecute is true and
            /// Rollback otherwise; it is compared with _currentExecuteType to detect a pass in the
            /// other direction.
            /// </summary>
            private readonly MsiCustomActionType _executeType;
            private MsiCustomActionType _currentExecuteType;

            public PackageInfo(IEngineWrapper engine, IUsefulData mapper, ExecutePackageBeginEventArgs args) {
                this._log = engine;
                this._data = mapper;
                this._executeType = args.ShouldExecute
                  ? MsiCustomActionType.Install
                  : MsiCustomActionType.Rollback;
                this._packageId = args.PackageId;
                this._currentExecuteType = this._executeType;
            }

            public int ErrorCode { get; private set; }
            public int WarningCode { get; private set; }
            public string Error { get; private set; }
            public string Warning { get; private set; }
            public bool FireOnRollBack { get; private set; }

            public bool HasError => this.Error.IsNotNullOrWhiteSpace();

            public void SetAlternativeWay(ExecutePackageBeginEventArgs args) => this._currentExecuteType = args.ShouldExecute
              ? MsiCustomActionType.Install
              : MsiCustomActionType.Rollback;

            public void SetError(int errorCode, ErrorType errorType = ErrorType.Apply, bool confirmedError = false) {
                // Zero codes return here unless the call is confirmed and an error is already
                // stored; only that case goes on, to clear Error and keep it as Warning. Because &
                // binds tighter than &&, the second test reads as (zero and confirmed) and Error
                // empty.
                if(errorCode == 0 && !confirmedError || ((errorCode == 0) & confirmedError && string.IsNullOrWhiteSpace(this.Error))) {
                    return;
                }

                bool onRollBack = this.CheckIsRunningOnRollback();
                // This log uses the raw package id and is written even when the steps below drop
                // the error.
                this._log.LogError(string.Format(Defines.GetLocalizedString("InstallationStatusPackageListener_SetError"),
                  this._packageId, errorType, errorCode));

                // Ids that parse as a GUID are logged but never recorded, so GetFirstError cannot
                // report them.
                if(Guid.TryParse(this._packageId, out Guid packageGuid)) {
                    this._log.LogVerbose("[SetError]: skip register error for package " + this._packageId + ".");
                    return;
                }

                // A nonzero code never replaces a stored error: OnError with 1603 followed by a
                // complete with status 1603 keeps the first message.
                if(errorCode != 0 && this.Error.IsNotNullOrWhiteSpace()) {
                    return;
                }

                if(onRollBack) {
                    return;
                }

                string productName = this._data.GetLocalValue(this._data.IdToTitle, this._packageId);
                if(string.IsNullOrWhiteSpace(productName)) {
                    productName = this._packageId;
                }

                string msg = string.Format(Defines.GetLocalizedString("InstallationStatusPackageListener_SetError"), productName,
                  errorType, errorCode);

                // Confirmed calls first move the current error into Warning: with Error set for
                // 1603, a complete with status 0 leaves WarningCode 1603, ErrorCode 0 and Error
                // null.
                if(confirmedError) {
                    this.WarningCode = this.ErrorCode;
                    this.Warning = this.Error;
                }

                this.ErrorCode = errorCode;
                this.Error = this.ErrorCode == 0 ? null : msg;
            }

            private bool CheckIsRunningOnRollback() {
                this.FireOnRollBack = this._currentExecuteType == MsiCustomActionType.FirstSequence;
                // True when a later begin switched direction from the original, for example
                // Install at first and then ShouldExecute false; errors raised in that pass are
                // not recorded.
                if(this._currentExecuteType == this._executeType) {
                    return false;
                }

                this._log.LogError("WARNING! SetError FireOnRollBack.");
                return true;
            }
        }
    }
}
