/*
 * Handles two kinds of bootstrapper engine events by logging them through the engine wrapper
 * resolved from Mef. The files-in-use handler writes a localized heading followed by one line per
 * file. The error handler first returns early for user exit, user cancel and HTTP authentication
 * errors, setting Result for the last two. In every other case it logs the error details and maps
 * the hint's button bits to a button set through GetButtons.
 */
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows.Messaging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace InstallerUI.SetupEventHandlers
{
    static class ErrorHandling
    {
        /// <summary>
        /// Method to log the files in use.
        /// </summary>
        /// <param name="args">Event argument.</param>
        public static void FilesInUseHandling(ExecuteFilesInUseEventArgs args)
        {
            // Each file goes on its own line below the localized heading, prefixed with a dash.
            var estr = new StringBuilder(Defines.GetLocalizedString("ErrorHandling_FilesInUseHandling") + Environment.NewLine);
            // Entries that are empty or whitespace after trimming are skipped, so the list holds
            // only named files.
            foreach (var file in args.Files.Where(file => file.Trim().IsNotNullOrWhiteSpace()))
            {
                estr.AppendLine(" - " + file);
            }

            Mef.GetService<IEngineWrapper>().LogVerbose($@"{nameof(FilesInUseHandling)}: {estr}");
        }

        /// <summary>
        /// Method handles burn errors and logs their details.
        /// </summary>
        /// <param name="args">Event argument.</param>
        /// <remarks>
        /// https://docs.microsoft.com/en-us/windows/win32/msi/errordialog-table
        /// </remarks>
        public static void ErrorHandler(ErrorEventArgs args)
        {
            // A user-exit code returns at once and leaves Result untouched.
            if (args.ErrorCode == MsiReturnCodes.ERROR_INSTALL_USEREXIT)
            {
                return;
            }
            // Once the window has recorded a user cancel, every later error answers Cancel.
            if (MainWindow.CancelFromUser)
            {
                args.Result = Result.Cancel;
                return;
            }

            // Server and proxy authentication failures ask the engine to try again rather than
            // fail.
            if ((ErrorType.HttpServerAuthentication == args.ErrorType) || (ErrorType.HttpProxyAuthentication == args.ErrorType))
            {
                args.Result = Result.TryAgain;
                return;
            }

            var engine = Mef.GetService<IEngineWrapper>();
            // Masking keeps only the button-type bits of the UI hint and drops the other hint
            // bits.
            var buttonType = args.UIHint & MessageBoxConsts.MB_TYPEMASK;

            // A numeric string parses to that underlying value even when no member matches, so the
            // log then shows the raw number. The TryParse result is ignored.
            Enum.TryParse(buttonType.ToString(), out MessageBoxButton button);
            var estr = new StringBuilder($"{nameof(ErrorHandling)}{nameof(ErrorHandler)}:");
            estr.AppendLine($@"[{args.ErrorType:G}][{args.ErrorCode}][{args.PackageId}][{button:G}]");
            estr.AppendLine(args.ErrorMessage);
            if (args.Data != null)
            {
                foreach (var item in args.Data)
                {
                    estr.AppendLine(item);
                }
            }

            engine.LogVerbose(estr.ToString());

            // The comparison is logged only when the mapped pattern's integer equals the raw code.
            // This path sets no Result.
            var enumButton = GetButtons(buttonType);
            if (buttonType == (int)enumButton.Pattern)
            {
                engine.LogVerbose($@"Compare {"buttons"}: {enumButton.Pattern:G}({(int)enumButton.Pattern:D}) with {buttonType} while {args.Result:G}.");
            }
        }

        private static MessagingBoxButtons GetButtons(int code)
        {
            var buttons = MessageBoxButton.OK;
            switch (code)
            {
                // Mapping MessageBoxButton as WIN32 MB_TYPEMASK defines.
                case (int)MessageBoxButton.OK:
                    buttons = MessageBoxButton.OK;
                    break;
                case (int)MessageBoxButton.OKCancel:
                    buttons = MessageBoxButton.OKCancel;
                    break;
                // Code 2 has no MessageBoxButton member of its own and is grouped with
                // YesNoCancel.
                case 2:
                case (int)MessageBoxButton.YesNoCancel:
                    buttons = MessageBoxButton.YesNoCancel;
                    break;
                case (int)MessageBoxButton.YesNo:
                    buttons = MessageBoxButton.YesNo;
                    break;
                default:
                    // Unknown codes keep the OK default after logging, and the null-conditional
                    // skips logging if no wrapper is resolved.
                    Mef.GetService<IEngineWrapper>()?.LogError($@"[{nameof(GetButtons)}]: unsupported code {code}.");
                    break;
            }
            return new MessagingBoxButtons(buttons);
        }
    }
}
