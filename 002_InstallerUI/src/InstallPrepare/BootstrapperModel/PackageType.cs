/*
 * Package kinds with fixed values 0 to 3: EXE, MSI, MSP, MSU.
 */
namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    public enum PackageType
    {
        EXE = 0,
        MSI = 1,
        MSP = 2,
        MSU = 3
    }
}
