/*
 * Plain data records. PackageFeature describes one feature of a package, with its size, parent and
 * display attributes kept as strings, plus its current FeatureState. PayloadProperties ties a
 * payload to its package, name and size.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.src.InstallPrepare
{
    public class PackageFeature
    {
        public string Id;
        public string Feature;
        public string Size;
        public string Parent;
        public string Title;
        public string Description;
        public string Display;
        public string Level;
        public string Directory;
        public string Attributes;
        public FeatureState State; // Current state of the feature.
    }

    public class PayloadProperties
    {
        public string Payload;
        public string Package;
        public string Name;
        public string Size;
    }
}
