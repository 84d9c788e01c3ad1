/*
 * Separates product codes (0) from patch codes (bit 30, 0x40000000).
 */
namespace InstallerUI.InstallerTools
{
    public enum tagMSICODE
    {
        MSICODE_PRODUCT = 0,
        MSICODE_PATCH = 0x40000000,
    }
}
