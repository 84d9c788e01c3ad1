/*
 * Restores the Windows Installer cache of previously installed packages, checks free disk space
 * for the chosen install path, and registers bootstrapper events with the exception-handling
 * subscriber. CheckCache asks CheckBurnPath for a bundle path when needed, and CheckBurnPath reads
 * the related bundle's uninstall registry entry through GetRelatedBundleProperty. On some error
 * paths CheckBurnPath shows a dialog and closes the UI. CheckRunConditions runs the restore task
 * manager and then moves on to DetectCompleteStartUiConfiguration. HasEnoughFreeSpace validates
 * the path and hands the result to UpdateFreeSpaceControls, which rewrites the size text.
 */
#region usings

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;
using InstallerUI.Graph.Interfaces;
using InstallerUI.Graph.Validation;
using InstallerUI.Graph.Validation.Implementation;
using InstallerUI.Graph.Validation.ValidationDataContracts;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Cache;
using InstallerUI.InstallPrepare.Interfaces;
using InstallerUI.SetupEventHandlers;
using InstallerUI.SetupEventHandlers.Interfaces;
using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FolderBrowserDialogResult = System.Windows.Forms.DialogResult;
using UserControl = System.Windows.Controls.UserControl;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

#endregion

namespace InstallerUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Check to know that all package in unified exe is previously installed
        /// if yes to restore cache from them
        /// </summary>
        /// <param name="packages">
        /// list of packages from unified exe which will be checked 
        /// That they are installed previously
        /// </param>
        private void CheckCache(IEnumerable<Package> packages, bool checkBundle)
	    {
		    // Setting the engine variable SkipRestoreWindowsInstallerCache to the name of
		    // YesNoType.Yes ("G" format) turns the whole restore off before any path is resolved.
		    if (_engine.ContainsAndEqual("SkipRestoreWindowsInstallerCache", YesNoType.Yes.ToString("G")))
		    {
			    _engine.LogVerbose("Skip the restore cache is detected.");
			    return;
		    }

		    _engine.LogVerbose("Start checking cache of the previous installation session...");
		    // A bundle path is resolved only when checkBundle is true; otherwise every
		    // RestoreInformation gets a null BundlePath. CheckBurnPath can return null after
		    // closing the UI, and the blank check below then ends the method.
		    var burnPath = checkBundle ? CheckBurnPath() : null;
		    if (checkBundle && string.IsNullOrWhiteSpace(burnPath))
		    {
			    _engine.LogVerbose("Failed to CheckCache... Skipping...");
			    return;
		    }

            // ToList builds all RestoreInformation objects first, so the packages sequence is
            // enumerated only once.
            var restores = packages.Select(package => new RestoreInformation(package) { BundlePath = burnPath }).ToList();

            foreach (var restoreInfo in restores)
            {
                // Each package is restored on its own: a handled exception for one package is
                // logged and the loop goes on to the next.
                try
                {
                    ExternalPackageMsiRestore.RestoreCache(_engine, restoreInfo);
                }
                catch (Exception ex) when (ex.IsOverallHandledException())
                {
                    ex.HandleException(_engine, $"Unexpected Exception. Failed to restore package {restoreInfo}. Skipping...");
                }
                finally
                {
                    // The finally block runs on success and on failure, so the cached folder of
                    // every package is passed to DelayRemoveFilesInFolder.
                    Tools.DelayRemoveFilesInFolder(restoreInfo.CachedPath);
                }
            }
        }
        /// <summary>
        /// The current bundle id comes from WixBundleProviderKey when the engine has that variable,
        /// else from the bootstrapper application data (null if either level is missing).
        /// </summary>
        private string CheckBurnPath()
	    {
		    var installerBundleId = _engine.Contains("WixBundleProviderKey") ? 
				    _engine["WixBundleProviderKey"] : 
				    _bootstrapperApplicationData?.Data?.Id;
		    // The source path from the command line is the fallback result for every case that
		    // does not end in an error or in the related bundle's cached file.
		    var commandLineBurnPath = InstallPrepare.CommandLine.GetSourcePath(_engine, Environment.GetCommandLineArgs());

		    // Forced self-contained bundle
		    var needAssignBurnPathFromCommandLine =
			    _engine.ContainsAndEqual("UNIFIED_BOOTSTRAPPER_REQUIRED", YesNoType.Yes.ToString("G"));

		    var iisBundleId = _relatedBundlePresentProductCode;
		    var bundleCachePath = GetRelatedBundleProperty(iisBundleId, "BundleCachePath");
		    var isInstallationSessionHasBeenTerminatedInsideOfIis = string.IsNullOrWhiteSpace(bundleCachePath);
		    // This branch runs only when a related bundle has a BundleCachePath and its id differs
		    // from the current bundle id, compared case-insensitively. The cached file is used if
		    // it exists; otherwise the user sees the path and the related bundle's DisplayVersion,
		    // and the UI exits with ERROR_FILE_NOT_FOUND.
		    if (!isInstallationSessionHasBeenTerminatedInsideOfIis &&
		        !StringComparer.InvariantCultureIgnoreCase.Equals(installerBundleId, iisBundleId))
		    {
			    // if the bundle cache path exists, we should use it for restore
			    if (File.Exists(bundleCachePath))
			    {
				    return bundleCachePath;
			    }

			    Tools.NotifyExtractor(_engine);
			    var iisDisplayVersion = GetRelatedBundleProperty(iisBundleId, "DisplayVersion");
			    const string messageToUserKey = "InstallPrepare_Cache_RestoreInformation";
			    var messageToUser = string.Format(Defines.GetLocalizedString(messageToUserKey), bundleCachePath, iisDisplayVersion);
			    _engine.LogError(messageToUser);
			    // The dialog is run through the UI-thread helper before CloseUIAndExit, and null
			    // is returned so that CheckCache skips the restore.
			    interactionService.RunOnUIThreadSynchronously(() =>
			    {
				    return interactionService.ShowDialog(messageToUser, ExceptionExtensions.DisplayProductName(), MessageBoxImage.Hand, MessageBoxButton.OK, null);
			    }, nameof(CheckBurnPath));
			    interactionService.CloseUIAndExit(MsiReturnCodes.ERROR_FILE_NOT_FOUND);
			    return null;
		    }

		    // Only major upgrade, downgrade and minor update operations need a bundle path when
		    // the related bundle has no cache path.
		    var burnIsApplicable =
			    _currentOperation == RelatedOperation.MajorUpgrade ||
			    _currentOperation == RelatedOperation.Downgrade ||
			    _currentOperation == RelatedOperation.MinorUpdate;

		    _engine.LogVerbose($"CurrentBundleId={installerBundleId} RelatedBundleId={iisBundleId} Operation={_currentOperation:G} State={_stateValue:G}");
            // With no related cache path and one of those operations, the command-line path is
            // accepted while Applying, or while Detected unless UNIFIED_BOOTSTRAPPER_REQUIRED is
            // Yes. For example, Detected together with UNIFIED_BOOTSTRAPPER_REQUIRED=Yes falls
            // through to the not-found dialog and exit.
            if (string.IsNullOrWhiteSpace(bundleCachePath) && burnIsApplicable)
		    {
			    if (_stateValue == InstallationState.Applying ||
					    (_stateValue == InstallationState.Detected && !needAssignBurnPathFromCommandLine))
			    {
				    return commandLineBurnPath;
			    }

			    Tools.NotifyExtractor(_engine);
			    const string errorMessageKey = "InstallPrepare_Cache_ERROR_FILE_NOT_FOUND";
			    _engine.LogError(Defines.GetLocalizedString(errorMessageKey));
			    interactionService.RunOnUIThreadSynchronously(() =>
			    {
				    return interactionService.ShowDialog(Defines.GetLocalizedString(errorMessageKey), ExceptionExtensions.DisplayProductName(), MessageBoxImage.Hand, MessageBoxButton.OK, null);
			    }, nameof(CheckBurnPath));
			    interactionService.CloseUIAndExit(MsiReturnCodes.ERROR_FILE_NOT_FOUND);
			    return null;
		    }

		    // The remaining cases end here: no related cache path with any other operation, or a
		    // related bundle id equal to the current one. The command-line path may itself be
		    // blank, in which case CheckCache skips.
		    return commandLineBurnPath;
	    }
	    /// <summary>
	    /// Reads a value under HKLM Uninstall\{bundleId}, looking first in the 32-bit registry view
	    /// and then in the 64-bit view. Returns null for blank arguments, for a missing key or for
	    /// a missing value.
	    /// </summary>
	    private static string GetRelatedBundleProperty(string bundleId, string propertyName)
	    {
		    if (string.IsNullOrWhiteSpace(bundleId) || string.IsNullOrWhiteSpace(propertyName))
		    {
			    return null;
		    }

		    var uninstallPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{bundleId}";

		    using (var baseRegistryView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
		    {
			    using (var registryKey = baseRegistryView.OpenSubKey(uninstallPath))
			    {
				    if (registryKey != null)
				    {
					    // Once the key is found in the 32-bit view its value is returned, even
					    // when it is null; the 64-bit view is read only when the 32-bit key is
					    // absent.
					    return registryKey.GetValue(propertyName)?.ToString();
				    }
			    }
		    }

		    using (var baseRegistryView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
		    {
			    using (var registryKey = baseRegistryView.OpenSubKey(uninstallPath))
			    {
				    return registryKey?.GetValue(propertyName)?.ToString();
			    }
		    }
	    }
	    /// <summary>
	    /// Returns false on user cancel or on a handled exception, and true after
	    /// DetectCompleteStartUiConfiguration otherwise. When RunAll reports true, the exit code is
	    /// set to reboot-required, but the method still continues and returns true.
	    /// </summary>
	    internal bool CheckRunConditions()
        {
            if (CancelFromUser)
            {
                _engine.LogVerbose("WARNING!!! Process is canceled! CheckRunConditions is skipping...");
                return false;
            }
            try
            {
	             if (RestoreCacheTaskManager.Instance.RunAll(_allPreinstalledPackages))
	            {
		            _exitCode = MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED;
		            _engine.LogVerbose($"WARNING!!! Exit code - {_exitCode}. Need REBOOT NOW from restoring!");
	            }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
	            ex.HandleException(_engine, $"Unexpected exception while {nameof(CheckRunConditions)}");
	            // As on the error paths of CheckBurnPath, the extractor is notified before giving
	            // up.
	            Tools.NotifyExtractor(_engine);
                return false;
            }

            DetectCompleteStartUiConfiguration();
            return true;
        }
        /// <summary>
        /// Builds a validation container from _graph, imports the text-box path and _chosenPath,
        /// and validates them. Only an Error status counts as not enough space; other statuses
        /// return true. data is null when the result carries no IFreeSpaceValidationData. Passing
        /// updateControls as false runs the check without touching the UI.
        /// </summary>
        private bool HasEnoughFreeSpace(out IFreeSpaceValidationData data, bool updateControls = true)
        {
            var freeSpaceValidator = new FreeSpaceValidator(_engine);
            var container = ValidationDataFactory.CreateContainer(_graph);
            container.ImportFreeSpaceValidationData(tb_DefaultPathText.Text, _chosenPath);
            var result = freeSpaceValidator.Validate(container);
            data= result.ValidationType as IFreeSpaceValidationData;
            if (updateControls)
            {
                UpdateFreeSpaceControls(result);
            }
            return result.Status != ValidationStatus.Error;
        }

        private void UpdateFreeSpaceControls(IValidationResult result)
        {
            // The controls change only on Success with free-space data. A non-error, non-success
            // status leaves the old text in place, even though HasEnoughFreeSpace returns true for
            // it.
            if (!(result.ValidationType is IFreeSpaceValidationData validationData) 
                || result.Status != ValidationStatus.Success)
            {
                return;
            }
            var setupSizeMb = validationData.FeaturesSetupSize; 
            tb_DefaultPathText.Text = validationData.InstallPath;
            // A setup size of zero never counts as lack of space, whatever IsEnoughFreeSpace
            // reports.
            _noSpaceToInstall = setupSizeMb > 0 && !validationData.IsEnoughFreeSpace;

            var setupSize = Tools.SizeSuffix(setupSizeMb);
            // Clearing Text also clears the TextBlock's inlines, so runs from an earlier call
            // don't pile up before the new ones are added.
            tb_NoMemory.Text = string.Empty;
            if (_noSpaceToInstall)
            {
                // Math.Abs makes the shown amount positive whatever the sign of
                // FreeSpaceDifference: a difference of -200 or 200 MB both go to SizeSuffix as
                // 200.
                var diskNeedSpace = Tools.SizeSuffix(Math.Abs(validationData.FreeSpaceDifference));
                var notEnoughMemoryText = string.Format(
                    Defines.GetLocalizedString("AdjustComp_noMemory"),
                    diskNeedSpace,
                    Path.GetPathRoot(validationData.InstallPath));
                var notEnoughMemoryTotalSize = string.Format(
                    Defines.GetLocalizedString("AdjustComp_TotalSize"),
                    setupSize) + ", ";
                // The total size is drawn in black followed by the shortfall message in red, and
                // the early return keeps the plain total-size text below from replacing them.
                tb_NoMemory.Inlines.Add(new Run(notEnoughMemoryTotalSize) { Foreground = Brushes.Black });
                tb_NoMemory.Inlines.Add(new Run(notEnoughMemoryText) { Foreground = Brushes.Red });
                return;
            }
            tb_NoMemory.Text = string.Format(
                Defines.GetLocalizedString("AdjustComp_TotalSize"),
                setupSize);
        }

        /// <summary>
        /// Each call passes add and remove lambdas so the subscriber can attach and detach the
        /// bootstrapper event itself. Elevate is subscribed with a null handler, while Error and
        /// ExecuteFilesInUse go to the ErrorHandling methods.
        /// </summary>
        private void SetupEventHandlersForErrorHandling()
        {
            _setupEventHandler.SubscribeExceptionHandler<ElevateEventArgs>(
                null,
                handler => _bootstrapper.Elevate += handler,
                handler => _bootstrapper.Elevate -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ErrorEventArgs>(
                InstallerUI.SetupEventHandlers.ErrorHandling.ErrorHandler,
                handler => _bootstrapper.Error += handler,
                handler => _bootstrapper.Error -= handler);

            _setupEventHandler.SubscribeExceptionHandler<ExecuteFilesInUseEventArgs>(
                InstallerUI.SetupEventHandlers.ErrorHandling.FilesInUseHandling,
                handler => _bootstrapper.ExecuteFilesInUse += handler,
                handler => _bootstrapper.ExecuteFilesInUse -= handler);
        }
        /// <summary>
        /// Registers fourteen detection events. Six go to handlers of this class, from DetectBegin
        /// to DetectComplete, and the other eight are subscribed with a null handler.
        /// </summary>
        private void SetupEventHandlersForDetection()
        {
            _setupEventHandler.SubscribeExceptionHandler<DetectBeginEventArgs>(
                DetectBegin,
                handler => _bootstrapper.DetectBegin += handler,
                handler => _bootstrapper.DetectBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectRelatedBundleEventArgs>(
                DetectRelatedBundle,
                handler => _bootstrapper.DetectRelatedBundle += handler,
                handler => _bootstrapper.DetectRelatedBundle -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectRelatedMsiPackageEventArgs>(
                DetectRelatedMsiPackage,
                handler => _bootstrapper.DetectRelatedMsiPackage += handler,
                handler => _bootstrapper.DetectRelatedMsiPackage -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectMsiFeatureEventArgs>(
                DetectMsiFeature,
                handler => _bootstrapper.DetectMsiFeature += handler,
                handler => _bootstrapper.DetectMsiFeature -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectPackageCompleteEventArgs>(
                DetectPackageComplete,
                handler => _bootstrapper.DetectPackageComplete += handler,
                handler => _bootstrapper.DetectPackageComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectCompleteEventArgs>(
                DetectComplete,
                handler => _bootstrapper.DetectComplete += handler,
                handler => _bootstrapper.DetectComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectPackageBeginEventArgs>(
                null,
                handler => _bootstrapper.DetectPackageBegin += handler,
                handler => _bootstrapper.DetectPackageBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectPriorBundleEventArgs>(
                null,
                handler => _bootstrapper.DetectPriorBundle += handler,
                handler => _bootstrapper.DetectPriorBundle -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectUpdateEventArgs>(
                null,
                handler => _bootstrapper.DetectUpdate += handler,
                handler => _bootstrapper.DetectUpdate -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectUpdateBeginEventArgs>(
                null,
                handler => _bootstrapper.DetectUpdateBegin += handler,
                handler => _bootstrapper.DetectUpdateBegin -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectUpdateCompleteEventArgs>(
                null,
                handler => _bootstrapper.DetectUpdateComplete += handler,
                handler => _bootstrapper.DetectUpdateComplete -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectTargetMsiPackageEventArgs>(
                null,
                handler => _bootstrapper.DetectTargetMsiPackage += handler,
                handler => _bootstrapper.DetectTargetMsiPackage -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectForwardCompatibleBundleEventArgs>(
                null,
                handler => _bootstrapper.DetectForwardCompatibleBundle += handler,
                handler => _bootstrapper.DetectForwardCompatibleBundle -= handler);

            _setupEventHandler.SubscribeExceptionHandler<DetectCompatiblePackageEventArgs>(
                null,
                handler => _bootstrapper.DetectCompatiblePackage += handler,
                handler => _bootstrapper.DetectCompatiblePackage -= handler);
        }
    }
}
