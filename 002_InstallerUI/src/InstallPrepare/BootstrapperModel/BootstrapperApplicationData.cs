using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor;
using InstallerUI.InstallPrepare.Interfaces;

namespace InstallerUI.InstallPrepare.BootstrapperModel
{
    /// <summary>
    /// Sctructure for reading BootstrapperApplicationData file.
    /// </summary>
    [Export(typeof(IBootstrapperApplicationData))]
    public sealed class BootstrapperApplicationData : IBootstrapperApplicationData
    {
        private const string DefaultFileName = "BootstrapperApplicationData.xml";

        private static string _defaultFolder;
        private static string _defaultFile;

        /// <summary>
        /// Returns default folder with installer execulte files.
        /// </summary>
        private static string DefaultFolder
        {
            get
            {
                return _defaultFolder ?? (_defaultFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }
        /// <summary>
        /// Returns default path to BootstrapperApplicationData file.
        /// </summary>
        private static string DefaultFile
        {
            get
            {
                // The path is cached on first read, so the assembly location is resolved only once
                // per process.
                return _defaultFile ?? (_defaultFile = Path.Combine(DefaultFolder, DefaultFileName));
            }
        }

        /// <summary>
        /// Information obtained from the wixKit.
        /// </summary>
        public Bundle Data { get; private set; }

        /// <summary>
        /// Internal class instructor using by default wix kit data file.
        /// </summary>
        internal BootstrapperApplicationData()
            : this(DefaultFile)
        {
        }

        /// <summary>
        /// Read instructor using wix kit file.
        /// </summary>
        /// <param name="bootstrapperApplicationDataFile">Path to wix kit file.</param>
        private BootstrapperApplicationData(string bootstrapperApplicationDataFile)
        {
            // The file stream is disposed after parsing; the returned Bundle keeps no reference to
            // it.
            using (FileStream fs = File.OpenRead(bootstrapperApplicationDataFile))
            {
                Data = ParseBundleFromStream(fs);
            }
        }

        /// <summary>
        /// Read instructor.
        /// </summary>
        /// <param name="fs">wix kit data file stream.</param>
        public BootstrapperApplicationData(Stream fs)
        {
            // Unlike the path constructor, a stream passed in is not disposed here; the caller
            // keeps ownership of it.
            if (fs == null)
            {
                throw new ArgumentNullException("fs");
            }

            Data = ParseBundleFromStream(fs);
        }

        /// <summary>
        /// Read wix kit file from stream.
        /// </summary>
        /// <param name="stream">Stream for reading wix kin file.</param>
        /// <returns>Filled wix kit file information about software.</returns>
        private static Bundle ParseBundleFromStream(Stream stream)
        {
            // DTDs are rejected and no resolver is set, so the file cannot pull in external
            // entities or documents while it is read.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            XPathDocument document;
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                // The whole document is loaded into memory before the reader is disposed, so the
                // navigators below do not depend on the stream staying open.
                document = new XPathDocument(reader);
            }
            XPathNavigator root = document.CreateNavigator();
            // The bundle node must come first because it creates the Bundle that packages and
            // licence name are then attached to; a missing bundle node throws before any packages
            // are read.
            BundleSingleXmlNode bundleSingleXmlNode = new BundleSingleXmlNode();
            Bundle bundle = bundleSingleXmlNode.CreateBundleModel(root);

            PackageIteratorXmlNode packageIteratorXmlNode = new PackageIteratorXmlNode();
            // ToArray forces the lazy package sequence now, so any parse error surfaces here
            // rather than when the screens first enumerate Packages.
            bundle.Packages = packageIteratorXmlNode.CreatePackagesModel(root).ToArray();

            LicenseInfoSingleXmlNode licenseInfoXmlNodeReader = new LicenseInfoSingleXmlNode();
            // Null when the LicenseInformation node has no LicenseFile attribute.
            bundle.LicenseFile = licenseInfoXmlNodeReader.GetLicenseFileName(root);

            return bundle;
        }
    }
}
