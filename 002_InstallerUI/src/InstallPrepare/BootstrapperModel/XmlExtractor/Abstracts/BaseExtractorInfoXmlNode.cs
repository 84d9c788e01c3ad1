using System.Xml;
using System.Xml.XPath;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts
{
    /// <summary>
    /// Предоставляет базовую реализацию элемента, который определяет используемое в создаваемом итераторе пространство имён.
    /// </summary>
    internal abstract class BaseExtractorInfoXmlNode
    {
        /// <summary>
        /// Прификс пространства имён xml-файла BootstrapperApplicationData.
        /// </summary>
        private const string NamespacePrefix = "p";

        /// <summary>
        /// Пространство имён xml-файла BootstrapperApplicationData.
        /// </summary>
        private const string XmlNamespace = @"http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        /// <summary>
        /// Установка объекта, предназначенного для сопоставления префиксов и пространств имён, пространств имён и отношений имён в XPath-выражениях.
        /// </summary>
        /// <param name="root">Элемент представляющий корень BootstrapperApplicationData.xml.</param>
        /// <returns>Возвращает объект предназначенный для сопоставления префиксов и пространств имён, пространств имён и отношений имён в XPath-выражениях.</returns>
        protected virtual XmlNamespaceManager SetNamespaceManager(XPathNavigator root)
        {
            // The manager shares the document's name table; every XPath in the extractors depends
            // on the "p" prefix bound to this namespace.
            var namespaceManager = new XmlNamespaceManager(root.NameTable);
            namespaceManager.AddNamespace(NamespacePrefix, XmlNamespace);
            return namespaceManager;
        }
    }
}
