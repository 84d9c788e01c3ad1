using System.Collections.Generic;

namespace InstallerUI.src.ConfigActions
{
    public class RenamePackagesData
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }

    public class RenamePackages : ConfigActionsCommon
    {
        private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine _engine;
        public List<RenamePackagesData> Data = new List<RenamePackagesData>();

        public RenamePackages(string str)
        {
            var type = Data.GetType();
            Data = GetTest(str, type) as List<RenamePackagesData>;
        }

        public RenamePackages(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine engine)
            : base(engine)
        {
            _engine = engine;
            var type = Data.GetType();
            // Data becomes null when Get does not yield a list of this type.
            Data = Get("Rename_Packages", type) as List<RenamePackagesData>;
        }
    }
}
