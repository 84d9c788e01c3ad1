/*
 * Shows the installer's final page for one of four outcomes: success (with or without a pending
 * reboot), an install suspended until restart, cancellation, or error. ConfigureWindow queues the
 * work on the UI thread and picks a FinalWindow* builder from the view kind and option flags. Each
 * builder logs through the engine and picks localized texts, most formatted with the engine's
 * DisplayProductName. It stores them in the bindable properties through InternalConfigureWindow,
 * then calls UpdateOwner. UpdateOwner reads those properties back, so they must be set first,
 * copies them into MainWindow controls, sets visibilities and switches to the matching tab.
 */
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using InstallerUI.InstallProcess;
using InstallerUI.ViewModel;
using System;
using System.Windows;

namespace InstallerUI
{
    public sealed class FinalWindowVm : ViewModelBase
    {
        #region Enums

        /// <summary>
        /// Chooses which final page ConfigureWindow builds; Success splits further on the Reboot
        /// flag.
        /// </summary>
        public enum ViewKind
        {
            Success,
            Suspend,
            Cancel,
            Error
        }

        /// <summary>
        /// Bit flags combined with |; Reboot is read for Success, Cancel and Error, UserCancel only
        /// for Error, and Suspend ignores both.
        /// </summary>
        [Flags]
        public enum Options
        {
            NotSet     = 0x00,
            Reboot     = 0x04,
            UserCancel = 0x08
        }

        #endregion

        #region Fields

        /// <summary>
        /// Engine used for logging and for the DisplayProductName variable that each caption is
        /// formatted with.
        /// </summary>
        private readonly IEngineWrapper _engine;
        /// <summary>
        /// Main window whose controls UpdateOwner writes directly and whose content it switches.
        /// </summary>
        private readonly MainWindow _owner;

        private bool _centralImageVisible;
        private string _okBtnText;
        private string _cancelBtnText;
        private string _captionText;
        private string _descriptionText;
        private string _errorText;

        #endregion

        #region Properties

        /// <summary>
        /// Заголовок сообщения 
        /// </summary>
        public string Caption
        {
            get => _captionText;
            set => SetProperty(() => Caption, ref _captionText, value);
        }

        /// <summary>
        /// Описание действия
        /// </summary>
        public string Description
        {
            get => _descriptionText;
            set => SetProperty(() => Description, ref _descriptionText, value);
        }

        /// <summary>
        /// Описание ошибки
        /// </summary>
        public string Error
        {
            get => _errorText;
            set => SetProperty(() => Error, ref _errorText, value);
        }

        /// <summary>
        /// Текст кнопки ОК
        /// </summary>
        public string OkButtonText
        {
            get => _okBtnText;
            set => SetProperty(() => OkButtonText, ref _okBtnText, value);
        }

        /// <summary>
        /// Текст кнопки CANCEL
        /// </summary>
        public string CancelButtonText
        {
            get => _cancelBtnText;
            set => SetProperty(() => CancelButtonText, ref _cancelBtnText, value);
        }

        /// <summary>
        /// Показать цетральное изображение
        /// </summary>
        public bool IsCentralImageVisible
        {
            get => _centralImageVisible;
            set => SetProperty(() => IsCentralImageVisible, ref _centralImageVisible, value);
        }

        #endregion

        #region Constructor

        internal FinalWindowVm(IEngineWrapper engine, MainWindow owner)
        {
            _engine = engine;
            _owner  = owner;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Error page; errorCode decides between the another-install description and the generic
        /// one.
        /// </summary>
        internal void ShowError(int errorCode, Options options = Options.NotSet)
        {
            ConfigureWindow(ViewKind.Error, options, errorCode);
        }

        /// <summary>
        /// Cancel page; of the options only Reboot changes what it shows.
        /// </summary>
        internal void ShowCancel(Options options, int errorCode = 0)
        {
            ConfigureWindow(ViewKind.Cancel, options, errorCode);
        }

        public void ConfigureWindow(ViewKind view, Options options = Options.NotSet, int errorCode = 0, ChosenPath chosenPath = ChosenPath.Run)
        {
            // Every change runs in this callback on the UI thread, as UpdateOwner touches WPF
            // controls; with no IUIInteractionService registered the null-conditional call skips
            // it and the page stays unchanged.
            Mef.GetService<IUIInteractionService>()?.RunOnUIThread(() =>
            {
                switch (view)
                {
                    case ViewKind.Success:
                        // chosenPath matters only here, for a success without reboot; a
                        // reboot-pending success shows the same page for every path.
                        if (options.HasFlag(Options.Reboot))
                        {
                            FinalWindowRebootNeed();
                        }
                        else
                        {
                            FinalWindowSuccess(chosenPath);
                        }

                        break;
                    case ViewKind.Suspend:
                        FinalWindowInstallNotFinished();

                        break;
                    case ViewKind.Cancel:
                        FinalWindowCancel(options.HasFlag(Options.Reboot));

                        break;
                    case ViewKind.Error:
                        FinalWindowError(
                            options.HasFlag(Options.Reboot),
                            options.HasFlag(Options.UserCancel),
                            errorCode);

                        break;
                    default:
                        // An undefined ViewKind value throws inside the UI-thread callback, not at
                        // the caller.
                        throw new ArgumentOutOfRangeException(nameof(view), view, nameof(ConfigureWindow));
                }
            }, nameof(ConfigureWindow));
        }

        /// <summary>
        /// Builds the flags ConfigureWindow expects, e.g. (true, false) gives Reboot, (false, true)
        /// gives UserCancel, (true, true) gives Reboot | UserCancel, and (false, false) gives
        /// NotSet.
        /// </summary>
        internal static Options CreateOptions(bool reboot = false, bool userCancel = false)
        {
            var options = Options.NotSet;
            if (reboot)
            {
                options = Options.Reboot;
            }

            if (userCancel)
            {
                // Both branches give the same result, since NotSet is zero: UserCancel alone, or
                // Reboot | UserCancel.
                options = options == Options.NotSet ? Options.UserCancel : options | Options.UserCancel;
            }

            return options;
        }

        private void FinalWindowSuccess(ChosenPath chosenPath)
        {
            _engine.LogVerbose($"Installation ({chosenPath:G}) complete Successfully");
            string descText;
            // Remove gets the removal text; Run and every other path get the general success text.
            switch (chosenPath)
            {
                case ChosenPath.Remove:
                    descText = Defines.GetLocalizedString(@"FinalTab_finalTextRemoveSuccessDesc");
                    break;
                default:
                    descText = Defines.GetLocalizedString(@"FinalTab_finalTextSuccessDesc");
                    break;
            }
            var okBtnText     = Defines.GetLocalizedString(@"FinalTab_finalButtonReady");
            var caption  = string.Format(Defines.GetLocalizedString(@"FinalTab_finalTextSuccess"), _engine[@"DisplayProductName"]);

            // Only the ready text is passed, so just FinalButton3 is shown, and the central image
            // stays visible by default.
            InternalConfigureWindow(caption, descText, okBtnText);

            UpdateOwner(Tabs.FinalTabSuccess);
        }

        private void FinalWindowRebootNeed()
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Installation complete Successfully - need restart");
            var cancelBtnText = Defines.GetLocalizedString(@"FinalTab_finalButtonRebootLater");
            var okBtnText     = Defines.GetLocalizedString(@"FinalTab_finalButtonRebootNow");
            var caption       = string.Format(Defines.GetLocalizedString(@"FinalTab_finalTextSuccess"), _engine[@"DisplayProductName"]);

            InternalConfigureWindow(caption, Defines.GetLocalizedString(@"FinalTab_finalTextSuccessRebootDesc"), cancelBtnText, okBtnText);

            UpdateOwner(Tabs.FinalTabReboot);
        }

        private void FinalWindowInstallNotFinished()
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Installation not finished - need restart to continue");
            var cancelBtnText = Defines.GetLocalizedString(@"FinalTab_finalButtonRebootLater");
            var okBtnText     = Defines.GetLocalizedString(@"FinalTab_finalButtonRebootNow");
            var caption       = string.Format(Defines.GetLocalizedString(@"FinalTab_finalTextNotFinished"), _engine[@"DisplayProductName"]);

            // Unlike the success pages, this one hides the central image.
            InternalConfigureWindow(caption, Defines.GetLocalizedString(@"FinalTab_finalTextNotFinishedDesc"), cancelBtnText, okBtnText, false);

            UpdateOwner(Tabs.FinalTabReboot);
        }

        private void FinalWindowCancel(bool needReboot)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Installation canceled");
            var cancelBtnText = needReboot
                ? Defines.GetLocalizedString(@"FinalTab_finalButtonRebootLater")
                : Defines.GetLocalizedString(@"FinalTab_finalButtonCloseMaster");
            // Without a pending reboot there is no second button, only the close text.
            var okBtnText     = needReboot
                ? Defines.GetLocalizedString(@"FinalTab_finalButtonRebootNow")
                : null;
            var caption       = string.Format(Defines.GetLocalizedString(@"FinalTab_finalTextCancel"), _engine[@"DisplayProductName"]);

            // With no reboot the description is null, which UpdateOwner hides like any blank text.
            InternalConfigureWindow(caption, needReboot ? Defines.GetLocalizedString(@"FinalTab_finalTextSuccessRebootDesc") : null, cancelBtnText, okBtnText, false);

            UpdateOwner(Tabs.FinalTabCancel);
        }

        private void FinalWindowError(bool needReboot, bool userCancel, int error = 0)
        {
            _engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Verbose, "Installation ended with error");
            string descBase;
            // The another-install text covers both already-running codes, and the user-exit code
            // only when the user did not cancel; a user-driven cancel with that code falls back to
            // the generic description.
            if (error == MsiReturnCodes.ERROR_INSTALL_ALREADY_RUNNING || error == MsiReturnCodes.ERROR_INSTALL_ALREADY_RUNNING2 || (error == MsiReturnCodes.ERROR_INSTALL_USEREXIT2 && !userCancel))
            {
                descBase = string.Format(
                    Defines.GetLocalizedString(@"FinalTab_finalTextErrorAnotherInstall"),
                    _engine[@"DisplayProductName"]);
            }
            else
            {
                descBase = Defines.GetLocalizedString(@"FinalTab_finalTextErrorDesc");
            }

            var cancelBtnText = needReboot 
                ? Defines.GetLocalizedString(@"FinalTab_finalButtonRebootLater") 
                : Defines.GetLocalizedString(@"FinalTab_finalButtonCloseMaster");
            var okBtnText     = needReboot 
                ? Defines.GetLocalizedString(@"FinalTab_finalButtonRebootNow") 
                : null;
            var caption       = string.Format(
                Defines.GetLocalizedString(@"FinalTab_finalTextError"),
                _engine[@"DisplayProductName"]);

            // With a pending reboot the reboot description is appended on a new line, e.g. "<error
            // text>\n<reboot text>".
            InternalConfigureWindow(caption, needReboot ? descBase + "\n" + Defines.GetLocalizedString(@"FinalTab_finalTextSuccessRebootDesc") : descBase, cancelBtnText, okBtnText, false);
            // Error comes from the first error the package listener recorded; a missing listener
            // or error leaves it null, which hides the error text. It must be set before
            // UpdateOwner, which copies it.
            Error = Mef.GetService<InstallationStatusPackageListener>()?.GetFirstError()?.Error;

            UpdateOwner(Tabs.FinalTabError);
        }

        /// <summary>
        /// Arguments are positional: the third goes to OkButtonText, shown on FinalButton3, the
        /// fourth to CancelButtonText, shown on FinalButton2; image controls InstallDoneImage.
        /// </summary>
        private void InternalConfigureWindow(string caption, string description, string okBtn = null, string cancelBtn = null, bool image = true)
        {
            OkButtonText = okBtn;
            CancelButtonText = cancelBtn;
            Caption = caption;
            Description = description;
            IsCentralImageVisible = image;
        }

        private void UpdateOwner(Tabs finalTab)
        {
            // Texts are copied into the controls here, on top of the property-change
            // notifications. Error is assigned only by FinalWindowError, so other outcomes show
            // its current value, null unless an error page was built before.
            _owner.tb_finalMessage.Text        = Caption;
            _owner.tb_finalMessage_desc.Text   = Description;
            _owner.tb_finalMessage_err.Text    = Error;
            _owner.FinalButton2.Content = CancelButtonText;
            _owner.FinalButton3.Content = OkButtonText;

            // Each text control and button is shown only when IsNotNullOrWhiteSpace holds for its
            // text.
            UpdateVisibility(_owner.tb_finalMessage,      Caption.IsNotNullOrWhiteSpace());
            UpdateVisibility(_owner.tb_finalMessage_desc, Description.IsNotNullOrWhiteSpace());
            UpdateVisibility(_owner.tb_finalMessage_err,  Error.IsNotNullOrWhiteSpace());
            UpdateVisibility(_owner.InstallDoneImage,     IsCentralImageVisible);
            UpdateVisibility(_owner.FinalButton2,         CancelButtonText.IsNotNullOrWhiteSpace());
            UpdateVisibility(_owner.FinalButton3,         OkButtonText.IsNotNullOrWhiteSpace());

            // Switching to the tab comes last, after content and visibility are set.
            _owner.SwitchContent(finalTab);
        }

        private static void UpdateVisibility(UIElement element, bool value)
        {
            // Hidden keeps the element's layout space, unlike Collapsed, so the page layout does
            // not shift when parts are hidden.
            element.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        #endregion
    }
}
