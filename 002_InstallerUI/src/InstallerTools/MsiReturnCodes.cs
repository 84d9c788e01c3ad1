namespace InstallerUI.InstallerTools
{
    /// <summary>
    /// Installer and bootstrapper result codes. Values from 0x20000000 up are this program's own
    /// codes, kept out of the range of the system codes below them.
    /// </summary>
    static class MsiReturnCodes
    {
        public const int ERROR_SUCCESS = 0;                         // success. no error
        public const int ERROR_FILE_NOT_FOUND = 2;                  // FILE_NOT_FOUND
        public const int ERROR_FAIL_NOACTION_REBOOT = 350;          // Fail but no action because of reboot
        public const int ERROR_INSTALL_USEREXIT = 1602;             // operation canceled by user
        public const int ERROR_INSTALL_SUSPEND = 1604;              // installation suspended
        public const int ERROR_INSTALL_PACKAGE_VERSION = 1613;      // installation package version
        /// <summary>
        /// Same condition as 1618, but as an HRESULT: the facility bits 0x8007 wrap the Win32 code
        /// 0x652, which is 1618. Both forms have to be handled.
        /// </summary>
        public const int ERROR_INSTALL_ALREADY_RUNNING = unchecked((int)0x80070652);    // installer is already running 
        public const int ERROR_INSTALL_ALREADY_RUNNING2 = 1618;     // installer is already running 
        /// <summary>
        /// HRESULT form of Win32 code 0x642, which is 1602. unchecked is needed because 0x80070642
        /// does not fit in a signed int.
        /// </summary>
        public const int ERROR_INSTALL_USEREXIT2 = unchecked((int)0x80070642);          // Installation success or error status. Installation was interrupted. Required program reinstall
        public const int ERROR_PRODUCT_VERSION = 1638;              // installed product has version
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;      // success. reboot required

        /// <summary>
        /// Custom codes set bit 29, so 0x20000000 + n cannot clash with a Win32 or MSI code.
        /// </summary>
        public const int CUSTOM_ERROR_SHA256 = 0x20000000;                                      // for verification fail
        public const int CUSTOM_ERROR_NEED_REBOOT_AFRER_PREVIOUS_INSTALL = 0x20000001;          // for verification fail
        public const int CUSTOM_ERROR_REDIST_INSTALL_FAIL = 0x20000002;                         // for verification fail
        public const int CUSTOM_ERROR_WRONG_COMMAND_LINE = 0x20000003;                          // for wrong command line
        public const int CUSTOM_ERROR_INCOMPATIBILITY_FOUND = 0x20000004;                       // for verification fail
        public const int CUSTOM_ERROR_NO_RIGHTS = 0x20000005;                                   // for verification fail

        public const int ERROR_NO_TOKEN = 1008;                     // Адаптеру не удалось создать жетон безопасности для пользователя
        public const int ERROR_NOT_LOGGED_ON = 1245;                // При выполнении операции требовалось, чтобы пользователь выполнил вход

        /// <summary>
        /// Extension method, so it reads as code.IsRebootComputerCode(). True only for the four
        /// codes listed; every other value, including 0, returns false.
        /// </summary>
        public static bool IsRebootComputerCode(this int returnCode)
        {
            switch (returnCode)
            {
                // A suspended install counts as waiting on a restart as well as success with
                // reboot required.
                case ERROR_INSTALL_SUSPEND:
                case ERROR_SUCCESS_REBOOT_REQUIRED:
                case CUSTOM_ERROR_NEED_REBOOT_AFRER_PREVIOUS_INSTALL:
                case ERROR_FAIL_NOACTION_REBOOT:
                    return true;
                default:
                    return false;
            }
        }
    }
}
