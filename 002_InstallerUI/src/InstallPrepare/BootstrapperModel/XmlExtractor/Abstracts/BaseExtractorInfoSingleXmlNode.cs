using System.Xml;
using System.Xml.XPath;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts
{
    /// <summary>
    /// Предоставляет базовую реализацию элемента, который возвращает интересующий узел.
    /// </summary>
    internal abstract class BaseExtractorInfoSingleXmlNode : BaseExtractorInfoXmlNode
    {
        /// <summary>
        /// Выполняет непосредственное получение узла.
        /// </summary>
        /// <param name="root">Элемент представляющий книгу (Файл BootstrapperApplicationData.xml).</param>
        /// <param name="namespaceManager">Объект, предназначенный для сопоставления префиксов и пространств имён, пространств имён и отношений имён в XPath-выражениях.</param>
        protected abstract XPathNavigator InternalGetNode(XPathNavigator root, XmlNamespaceManager namespaceManager);

        /// <summary>Возвращает узел, соответствующий публичному XPath-пути.</summary>
        /// <param name="root">Элемент представляющий корень BootstrapperApplicationData.xml.</param>
        /// <returns>Узел, соответствующий публичному XPath-пути.</returns>
        protected XPathNavigator GetNode(XPathNavigator root)
        {
            // Same as the iterator base: the "p" prefix must be registered before the subclass
            // query runs, or Select fails on an undefined prefix.
            var namespaceManager = SetNamespaceManager(root);
            return InternalGetNode(root, namespaceManager);
        }
    }
}
