/*
 * Windows Installer and system result codes, plus custom codes defined alongside them.
 */
namespace InstallerUI.src.InstallerTools
{
    public static class MsiReturnCodes
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 0x2;
        public const int ERROR_FAIL_NOACTION_REBOOT = 0x15E;
        public const int ERROR_INSTALL_USEREXIT = 1602;
        public const int ERROR_INSTALL_SUSPEND = 1604;
        public const int ERROR_INSTALL_PACKAGE_VERSION = 1613;
        /// <summary>
        /// 0x80070652 exceeds int.MaxValue, so unchecked keeps its bit pattern as a negative int;
        /// its low part 0x652 is 1618, the same code as ERROR_INSTALL_ALREADY_RUNNING2.
        /// </summary>
        public const int ERROR_INSTALL_ALREADY_RUNNING = unchecked((int)0x80070652);
        public const int ERROR_INSTALL_ALREADY_RUNNING2 = 1618;
        /// <summary>
        /// Likewise, 0x642 is 1602, matching ERROR_INSTALL_USEREXIT.
        /// </summary>
        public const int ERROR_INSTALL_USEREXIT2 = unchecked((int)0x80070642);
        public const int ERROR_PRODUCT_VERSION = 1638;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// Each custom code has bit 29 set, which Windows reserves for application-defined codes,
        /// keeping them apart from system errors.
        /// </summary>
        public const int CUSTOM_ERROR_SHA256 = 0x20000000;
        public const int CUSTOM_ERROR_NEED_REBOOT_AFRER_PREVIOUS_INSTALL = 0x20000001;
        public const int CUSTOM_ERROR_REDIST_INSTALL_FAIL = 0x20000002;
        public const int CUSTOM_ERROR_WRONG_COMMAND_LINE = 0x20000003;
        public const int CUSTOM_ERROR_INCOMPATIBILITY_FOUND = 0x20000004;
        public const int CUSTOM_ERROR_NO_RIGHTS = 0x20000005;

        public const int ERROR_NO_TOKEN = 1008;
        public const int ERROR_NOT_LOGGED_ON = 1245;
    }
}
