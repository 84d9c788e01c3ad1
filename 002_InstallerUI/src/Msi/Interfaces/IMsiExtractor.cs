/*
 * Extracts component installers from a bundle file into a given temporary folder.
 */
namespace InstallerUI.Msi.Interfaces
{
    public interface IMsiExtractor
    {
        void ExtractComponentInstallersFromBundle(string bundlePath, string tmpFolder);
    }
}
