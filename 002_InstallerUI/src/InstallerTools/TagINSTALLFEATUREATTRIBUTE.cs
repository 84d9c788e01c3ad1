/*
 * Windows Installer feature attribute flags. Apart from FAVORLOCAL at 0, each value is a single
 * bit, so values combine with OR, for example 8 | 16 = 24.
 */
namespace InstallerUI.InstallerTools
{
    public enum tagINSTALLFEATUREATTRIBUTE
    {
        INSTALLFEATUREATTRIBUTE_FAVORLOCAL = 0,
        INSTALLFEATUREATTRIBUTE_FAVORSOURCE = 1,
        INSTALLFEATUREATTRIBUTE_FOLLOWPARENT = 2,
        INSTALLFEATUREATTRIBUTE_FAVORADVERTISE = 4,
        INSTALLFEATUREATTRIBUTE_DISALLOWADVERTISE = 8,
        INSTALLFEATUREATTRIBUTE_UIDISALLOWABSENT = 16,
        INSTALLFEATUREATTRIBUTE_NOUNSUPPORTEDADVERTISE = 32,
    }
}
