/*
 * Holds the process exit code returned when the extractor lacks administrator rights.
 */
namespace InstallerExtractor
{
    public static class ReturnCodes
    {
        public const int CUSTOM_ERROR_NO_RIGHTS = 0x20000005;
    }
}
