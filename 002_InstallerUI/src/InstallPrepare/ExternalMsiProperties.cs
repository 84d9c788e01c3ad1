/*
 * Holds one external MSI property assignment: package, property name and value.
 */
namespace InstallerUI.src.InstallPrepare
{
    public class ExternalMsiProperties
    {
        public string Package;

        public string Property;

        public string Value;
    }
}
