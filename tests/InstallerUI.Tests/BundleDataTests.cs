/*
 * Tests the reading of the bundle's data XML into a Bundle of packages, features and payloads. The
 * first test reads the test bundle's data file through the composed BootstrapperApplicationData
 * service. The others feed XML from memory, which Read builds from a fixed head and tail around
 * the markup under test. Missing or unreadable required attributes must raise
 * ArgumentNullException that names the attribute, with a message that begins with "text of " and
 * the message key.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using InstallerAPI.Common;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Interfaces;
using Xunit;

namespace InstallerUI.Tests
{
    public class BundleDataTests
    {
        /// <summary>
        /// The root element in the data namespace together with a bundle properties element, which
        /// every read needs.
        /// </summary>
        private const string Head = "<BootstrapperApplicationData xmlns=\"http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData\"><WixBundleProperties Id=\"b\" />";
        /// <summary>
        /// A package with all its required attributes, for the rows that test a child element of
        /// it.
        /// </summary>
        private const string Core = "<WixPackageProperties Package=\"Core\" PackageType=\"Msi\" Permanent=\"no\" Vital=\"yes\" DisplayInternalUI=\"no\" />";
        private const string Tail = "<LicenseInformation /></BootstrapperApplicationData>";

        public BundleDataTests()
        {
            // Composed as the start composes it: the engine wrapper and the exported parts.
            var container = new CompositionContainer(new TypeCatalog(typeof(BootstrapperApplicationData)));
            container.ComposeExportedValue<IEngineWrapper>(TestEngine.Create(out _));
            Mef.Container = container;
            new Defines(new KeyTexts());
        }

        private static Bundle Read(string body)
        {
            // The whole XML is parsed in the constructor, and Data returns the result.
            return new BootstrapperApplicationData(new MemoryStream(Encoding.UTF8.GetBytes(Head + body + Tail))).Data;
        }

        [Fact]
        public void ReadsBundlePackagesFeaturesAndPayloadsOfTheBundleFile()
        {
            var bundle = Mef.GetService<IBootstrapperApplicationData>().Data;

            Assert.Equal(("{D3B0B6A4-6C1F-4E47-9F6B-2D1F0D5E8A10}", "Sample Product", "WixBundleLog", true, "license.rtf"),
                (bundle.Id, bundle.DisplayName, bundle.LogPathVariable, bundle.PerMachine, bundle.LicenseFile));
            Assert.Equal(new[] { "Core_x64", "Tools" }, bundle.Packages.Select(p => p.Id));
            var core = bundle.Packages[0];
            // Permanent "no", Vital "yes" and DisplayInternalUI "no" become false, true and false.
            // InstalledSize stays a string, while PayloadSize is a number.
            Assert.Equal((PackageType.MSI, false, true, false, "1024", "1.2.3.4", "VersionNT64"),
                (core.Type, core.Permanent, core.Vital, core.DisplayInternalUI, core.InstalledSize, core.Version, core.InstallCondition));
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", core.ProductCode);
            Assert.True(core.IsFeatures);
            Assert.Equal(new[] { "Main", "Docs" }, core.PackageFeatures.Select(f => f.Feature));
            // The second feature, Docs, is a child of Main.
            Assert.Equal(("Main", "300", "2"), (core.PackageFeatures[1].Parent, core.PackageFeatures[1].Size, core.PackageFeatures[1].Display));
            Assert.Equal(350, core.PayloadSize);
            Assert.Equal("Sample Core", core.DefGlobalProductName);
            Assert.Equal("ALL", core.ExternalMsiPropertyValue["ADDLOCAL"]);
            var tools = bundle.Packages[1];
            // The EXE package has no features and is read as permanent and not vital.
            Assert.Equal((PackageType.EXE, true, false, 40L, false), (tools.Type, tools.Permanent, tools.Vital, tools.PayloadSize, tools.IsFeatures));
        }

        [Theory]
        [InlineData("<WixPackageProperties PackageType=\"Msi\" Permanent=\"no\" Vital=\"yes\" DisplayInternalUI=\"no\" />", "Package", "FailedExtractPackageIdErrorMessage")]
        [InlineData("<WixPackageProperties Package=\"Core\" Permanent=\"no\" Vital=\"yes\" DisplayInternalUI=\"no\" />", "PackageType", "FailedExtractPackageTypeErrorMessage")]
        [InlineData("<WixPackageProperties Package=\"Core\" PackageType=\"Msi\" Permanent=\"maybe\" Vital=\"yes\" DisplayInternalUI=\"no\" />", "Permanent", "FailedExtractPackagePermanentErrorMessage")]
        [InlineData("<WixPackageProperties Package=\"Core\" PackageType=\"Msi\" Permanent=\"no\" DisplayInternalUI=\"no\" />", "Vital", "FailedExtractPackageVitalErrorMessage")]
        [InlineData("<WixPackageProperties Package=\"Core\" PackageType=\"Msi\" Permanent=\"no\" Vital=\"yes\" />", "DisplayInternalUI", "FailedExtractPackageDisplayInternalUIErrorMessage")]
        [InlineData(Core + "<WixPackageFeatureInfo Feature=\"Main\" />", "Package", "FailedExtractPackageFeatureIdErrorMessage")]
        [InlineData(Core + "<WixPayloadProperties Package=\"Core\" Size=\"1\" />", "Payload", "FailedExtractPayloadIdErrorMessage")]
        public void MissingRequiredAttributeGivesItsError(string body, string attribute, string messageKey)
        {
            // Every row leaves out one required attribute, except the third, where Permanent is
            // present but neither yes nor no and is reported in the same way.
            var error = Assert.Throws<ArgumentNullException>(() => Read(body));

            // ParamName is the missing attribute, for example Package for a feature element
            // without it, while the message key names the kind of element.
            Assert.Equal(attribute, error.ParamName);
            Assert.StartsWith("text of " + messageKey, error.Message);
        }

        [Fact]
        public void MissingBundleNodeGivesItsError()
        {
            var xml = "<BootstrapperApplicationData xmlns=\"http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData\" />";

            // Without a bundle properties element, the constructor throws before Data can be read.
            var error = Assert.Throws<ArgumentNullException>(() => new BootstrapperApplicationData(new MemoryStream(Encoding.UTF8.GetBytes(xml))));

            Assert.StartsWith("text of FailedExtractBundleInfoErrorMessage", error.Message);
        }
    }
}
