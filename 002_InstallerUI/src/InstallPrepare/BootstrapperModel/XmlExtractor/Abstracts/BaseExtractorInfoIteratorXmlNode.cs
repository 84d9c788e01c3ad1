using System.Xml;
using System.Xml.XPath;

namespace InstallerUI.InstallPrepare.BootstrapperModel.XmlExtractor.Abstracts
{
    /// <summary>
    /// Предоставляет базовую реализацию элемента, который возвращает итератор содержащий интересующий узел.
    /// </summary>
    internal abstract class BaseExtractorInfoIteratorXmlNode : BaseExtractorInfoXmlNode
    {
        /// <summary>
        /// Выполняет непосредственное создание итератора.
        /// </summary>
        /// <param name="root">Элемент представляющий книгу (Файл BootstrapperApplicationData.xml).</param>
        /// <param name="namespaceManager">Объект, предназначенный для сопоставления префиксов и пространств имён, пространств имён и отношений имён в XPath-выражениях.</param>
        protected abstract XPathNodeIterator InternalGetIterator(XPathNavigator root, XmlNamespaceManager namespaceManager);

        /// <summary>Создает итератор XPathNodeIterator, содержащий все вхождения публичного XPath-пути.</summary>
        /// <param name="root">Элемент представляющий корень BootstrapperApplicationData.xml.</param>
        /// <returns>Итератор содержащий все вхождения публичного XPath-пути.</returns>
        protected XPathNodeIterator GetIterator(XPathNavigator root)
        {
            // A fresh namespace manager is built on every call, so the "p" prefix in a subclass
            // XPath always resolves.
            var namespaceManager = SetNamespaceManager(root);
            return InternalGetIterator(root, namespaceManager);
        }
    }
}
