using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor
{
	/// <summary>
	/// Класс, предоставляющий итератор на n-е количество вхождений в PayloadIteratorXmlNode xml-файла.
	/// </summary>
	internal sealed class PayloadIteratorXmlNode : BaseExtractorInfoIteratorXmlNode
	{
		/// <summary>
		/// XPath-путь к узлу, для которого выполняется итерация.
		/// </summary>
		private const string XPath = @"/p:BootstrapperApplicationData/p:WixPayloadProperties";

		/// <summary>
		/// Получить перечень обработанных из xml-файла объектов содержащих информацию необходимую для заполнения данных модели.
		/// </summary>
		/// <param name="root">Элемент представляющий корень BootstrapperApplicationData.xml.</param>
		/// <returns>Возвращает перечень обработанных из xml-файла объектов содержащих информацию необходимую для создания данных модели.</returns>
		public IEnumerable<PayloadProperties> CreatePayloadsModel(XPathNavigator root)
		{
			// Deferred: payloads are built only when the result is enumerated, and a payload
			// without its Payload attribute throws at that moment.
			return GetIterator(root).Cast<XPathNavigator>().Select(node => CreatePayload(node));
		}

		private static string FailedExtractPayloadIdErrorMessage => Defines.GetLocalizedString("FailedExtractPayloadIdErrorMessage");

		private static PayloadProperties CreatePayload(XPathNavigator node)
		{
			var payload = new PayloadProperties();
			payload.Payload = node.GetAttribute("Payload") ?? throw new System.ArgumentNullException("Payload", FailedExtractPayloadIdErrorMessage);
			var package = node.GetAttribute("Package");
			var name = node.GetAttribute("Name");
			var size = node.GetAttribute("Size");
			// Package, Name and Size stay unset when absent; SetPayloadSize then treats a missing
			// Size as 0.
			XPathExtensions.SetIfNotDefault(package, v => payload.Package = v);
			XPathExtensions.SetIfNotDefault(name, v => payload.Name = v);
			XPathExtensions.SetIfNotDefault(size, v => payload.Size = v);
			return payload;
		}

		/// <inheritdoc cref="BaseExtractorInfoIteratorXmlNode.InternalGetIterator" />
		protected override XPathNodeIterator InternalGetIterator(XPathNavigator root, XmlNamespaceManager namespaceManager)
		{
			return root.Select(XPath, namespaceManager);
		}
	}
}
