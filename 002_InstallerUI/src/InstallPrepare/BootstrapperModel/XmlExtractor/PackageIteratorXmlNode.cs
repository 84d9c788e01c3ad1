/*
 * Builds Package objects from each WixPackageProperties element of BootstrapperApplicationData and
 * fills them with data from other element lists. CreatePackagesModel first extracts features,
 * payloads, additional package properties and external MSI properties from the same root. It then
 * lazily reads each package node and merges those lists into it by package Id. A required
 * attribute that is missing or invalid throws ArgumentNullException with a localized message
 * during enumeration. Payloads and features match the Id as written, while product names and
 * external MSI properties match it with _x32 and _x64 removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallerTools;
using Microsoft.Tools.WindowsInstallerXml;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
	/// <summary>
	/// Класс, предоставляющий итератор на n-е количество вхождений в PackageIteratorXmlNode xml-файла.
	/// </summary>
	internal sealed class PackageIteratorXmlNode : BaseExtractorInfoIteratorXmlNode
	{
		/// <summary>
		/// XPath-путь к узлу, для которого выполняется итерация.
		/// </summary>
		private const string XPath = @"/p:BootstrapperApplicationData/p:WixPackageProperties";

		/// <summary>
		/// Суффикс x86 в ID пакета.
		/// </summary>
		private const string X86PostFix = "_x32";

		/// <summary>
		/// Суффикс x64 в ID пакета.
		/// </summary>
		private const string X64PostFix = "_x64";

		/// <summary>
		/// Получить перечень обработанных из xml-файла объектов содержащих информацию необходимую для заполнения данных модели.
		/// </summary>
		/// <param name="root">Элемент представляющий корень BootstrapperApplicationData.xml.</param>
		/// <returns>Возвращает перечень обработанных из xml-файла объектов содержащих информацию необходимую для создания данных модели.</returns>
		public IEnumerable<Package> CreatePackagesModel(XPathNavigator root)
		{
			// Because this is an iterator method, these extractions and the node query run only
			// when enumeration starts. The lists are materialized once, so each package rescans
			// memory rather than the XML.
			var packageFeatures = new FeatureIteratorXmlNode().CreateFeaturesModel(root);
			var payloads = new PayloadIteratorXmlNode().CreatePayloadsModel(root).ToList();
			var additionalPackages = new AdditionalWixPackageIteratorXmlNode().CreateWixPackagesModel(root).ToList();
			var externalMsi = new ExternalMsiIteratorXmlNode().CreateExternalMsiModels(root).ToList();
			var iterator = GetIterator(root);

			// Each package is completed before it is yielded. An exception on a later node ends
			// enumeration after earlier packages have already been returned.
			foreach (var package in InternalCreatePackages(iterator))
			{
				SetFeatures(package, packageFeatures);
				SetPayloadSize(package, payloads);
				SetGlobalProductName(package, additionalPackages);
				SetExternalMsiProps(package, externalMsi);
				yield return package;
			}
		}

		/// <summary>
		/// Получить перечень обработанных из xml-файла объектов содержащих информацию необходимую для заполнения данных модели.
		/// </summary>
		/// <param name="iterator">Итератор конкретных узлов (wix:WixPackageProperties).</param>
		/// <returns>Возвращает перечень обработанных из xml-файла объектов содержащих информацию необходимую для создания данных модели.</returns>
		private static IEnumerable<Package> InternalCreatePackages(IEnumerable iterator)
		{
			foreach (XPathNavigator node in iterator)
			{
				// Five attributes are required, and each missing one throws ArgumentNullException
				// named after that attribute.
				var package = new Package();
				package.Id = node.GetAttribute("Package") ?? throw new ArgumentNullException("Package", FailedExtractPackageIdErrorMessage);
				// Only an absent PackageType throws; an unrecognised value is read as EXE.
				var packageType = node.GetPackageTypeAttribute("PackageType");
				package.Type = packageType ?? throw new ArgumentNullException("PackageType", FailedExtractPackageTypeErrorMessage);
				// Yes/No flags must read yes or no in any letter case; an absent, empty or other
				// value such as "maybe" throws.
				var permanentVal = node.GetYesNoAttribute("Permanent");
				package.Permanent = permanentVal.IsSet() ? permanentVal == YesNoType.Yes : throw new ArgumentNullException("Permanent", FailedExtractPackagePermanentErrorMessage);
				var vitalVal = node.GetYesNoAttribute("Vital");
				package.Vital = vitalVal.IsSet() ? vitalVal == YesNoType.Yes : throw new ArgumentNullException("Vital", FailedExtractPackageVitalErrorMessage);
				var displayInternalUiVal = node.GetYesNoAttribute("DisplayInternalUI");
				package.DisplayInternalUI = displayInternalUiVal.IsSet() ? displayInternalUiVal == YesNoType.Yes : throw new ArgumentNullException("DisplayInternalUI", FailedExtractPackageDisplayInternalUIErrorMessage);
				var displayName = node.GetAttribute("DisplayName");
				var description = node.GetAttribute("Description");
				var productCode = node.GetAttribute("ProductCode");
				var upgradeCode = node.GetAttribute("UpgradeCode");
				var version = node.GetAttribute("Version");
				var installCondition = node.GetAttribute("InstallCondition");
				var installedSize = node.GetAttribute("InstalledSize");
				// Optional attributes are assigned only when present, so absent ones keep the
				// Package defaults.
				XPathExtensions.SetIfNotDefault(displayName, v => package.DisplayName = v);
				XPathExtensions.SetIfNotDefault(description, v => package.Description = v);
				XPathExtensions.SetIfNotDefault(productCode, v => package.ProductCode = v);
				XPathExtensions.SetIfNotDefault(upgradeCode, v => package.UpgradeCode = v);
				XPathExtensions.SetIfNotDefault(version, v => package.Version = v);
				XPathExtensions.SetIfNotDefault(installCondition, v => package.InstallCondition = v);
				XPathExtensions.SetIfNotDefault(installedSize, v => package.InstalledSize = v);
				yield return package;
			}
		}

		/// <summary>
		/// Each property calls Defines.GetLocalizedString on every access, so the message follows
		/// the culture loaded when the exception is built.
		/// </summary>
		private static string FailedExtractPackageIdErrorMessage => Defines.GetLocalizedString("FailedExtractPackageIdErrorMessage");
		private static string FailedExtractPackageTypeErrorMessage => Defines.GetLocalizedString("FailedExtractPackageTypeErrorMessage");
		private static string FailedExtractPackagePermanentErrorMessage => Defines.GetLocalizedString("FailedExtractPackagePermanentErrorMessage");
		private static string FailedExtractPackageVitalErrorMessage => Defines.GetLocalizedString("FailedExtractPackageVitalErrorMessage");
		private static string FailedExtractPackageDisplayInternalUIErrorMessage => Defines.GetLocalizedString("FailedExtractPackageDisplayInternalUIErrorMessage");

		private static void SetExternalMsiProps(Package package, IEnumerable<ExternalMsiProperties> externalMsi)
		{
			// Replace removes the markers anywhere in the Id, not only at the end. "Client_x64"
			// and "Client_x32" both become "Client", which is then compared case-insensitively.
			var packageIdTrimmed = package.Id.Replace(X86PostFix, string.Empty).Replace(X64PostFix, string.Empty);
			// Every matching entry is written through the ExternalMsiPropertyValue indexer, in
			// list order.
			foreach (var msiProperty in externalMsi.Where(p => p.Package.Equals(packageIdTrimmed, StringComparison.InvariantCultureIgnoreCase)))
			{
				package.ExternalMsiPropertyValue[msiProperty.Property] = msiProperty.Value;
			}
		}

		private static void SetGlobalProductName(Package package, IEnumerable<AdditionalWixPackageProperties> additionalPackages)
		{
			var packageIdTrimmed = package.Id.Replace(X86PostFix, string.Empty).Replace(X64PostFix, string.Empty);
			var globalProductNames = additionalPackages
				.Where(p => StringComparer.InvariantCultureIgnoreCase.Equals(p.Package, packageIdTrimmed))
				.Select(p => p.DEFGlobalProductName)
				.ToList();

			// Without a match, DefGlobalProductName keeps its prior value and only a verbose
			// message is logged.
			if (!globalProductNames.Any())
			{
				var engine = Mef.GetService<IEngineWrapper>();
				engine.LogVerbose($"Not found global product name for package {package.Id}");
				return;
			}

			package.DefGlobalProductName = globalProductNames.FirstOrDefault(g => g.IsNotNullOrWhiteSpace());

			// The first non-blank name is chosen, and any name that differs from it, ignoring
			// case, logs an error without stopping. For ["", "Suite"] the choice is "Suite" and
			// the empty entry logs the error; ["Suite", "SUITE"] logs nothing.
			if (!globalProductNames.All(name => StringComparer.InvariantCultureIgnoreCase.Equals(package.DefGlobalProductName, name)))
			{
				var engine = Mef.GetService<IEngineWrapper>();
				engine.LogError($"Found VARIOUS global product names for package {package.Id}");
			}
		}

		private static void SetPayloadSize(Package package, IEnumerable<PayloadProperties> payloads)
		{
			// Payloads match the full Id, markers included, and their sizes are added onto
			// PayloadSize. Two payloads with sizes "100" and "250" add 350.
			foreach (var payload in payloads.Where(payload => StringComparer.InvariantCultureIgnoreCase.Equals(payload.Package, package.Id)))
			{
				package.PayloadSize += payload.Size.ParseLong(0);
			}
		}

		private static void SetFeatures(Package package, IReadOnlyDictionary<string, List<PackageFeature>> packageFeatures)
		{
			// Packages absent from the feature map keep their defaults. A present Id sets
			// IsFeatures even when its mapped list is null, in which case PackageFeatures becomes
			// null.
			if (!packageFeatures.ContainsKey(package.Id))
			{
				return;
			}
			package.PackageFeatures = packageFeatures[package.Id]?.ToArray();
			package.IsFeatures = true;
		}

		/// <inheritdoc cref="BaseExtractorInfoIteratorXmlNode.InternalGetIterator" />
		protected override XPathNodeIterator InternalGetIterator(XPathNavigator root, XmlNamespaceManager namespaceManager)
		{
			// The p prefix resolves through the base-class namespace manager to the
			// BootstrapperApplicationData namespace, and every matching element under the document
			// root is returned.
			return root.Select(XPath, namespaceManager);
		}
	}
}
