using System.Collections.Generic;

namespace InstallerUI.src.ConfigActions
{
    public class HiddenPackagesData
    {
        public List<string> Packages { get; set; }

        /// <summary>
        /// Data becomes null when Get does not yield HiddenPackagesData, so readers must check it
        /// before use.
        /// </summary>
        public List<List<string>> Features { get; set; }
    }

    public class HiddenPackages : ConfigActionsCommon
    {
        private Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine _engine;
        public HiddenPackagesData Data = new HiddenPackagesData();

        public HiddenPackages(string str)
        {
            var type = Data.GetType();
            Data = GetTest(str, type) as HiddenPackagesData;
        }

        public HiddenPackages(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine engine)
            : base(engine)
        {
            _engine = engine;
            var type = Data.GetType();
            Data = Get("Hidden_Packages", type) as HiddenPackagesData;
        }
    }
}
