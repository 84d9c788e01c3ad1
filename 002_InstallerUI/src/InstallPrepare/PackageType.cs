/*
 * Enumerations naming package file kinds, DstUnpacker targets and InstallerStates values; they
 * hold no behaviour.
 */
namespace InstallerUI.src.InstallPrepare
{
    public enum PackageType
    {
        EXE,
        MSI,
        MSP,
        MSU
    }

    public enum DstUnpacker
    {
        KeySetup,
        RolloutClient
    }

    public enum InstallerStates
    {
        NoMatter,
        RanFromWrongDistributive
    }
}
