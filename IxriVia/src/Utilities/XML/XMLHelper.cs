using System.Xml;

namespace IxriVia.Utilities.XML {
	public static class XMLHelper {
		/// <summary>
		///		Находит узел по имени в данном узле-родителе.
		/// </summary>
		/// <param name="parentNode">Узел-родитель.</param>
		/// <param name="nodeName">Имя требуемого узла.</param>
		/// <returns> В случае неудачи null.</returns>
		public static XmlNode FindNode(XmlNode parentNode, string nodeName) {
			// Returns the first match among direct children only, with no deep search.
			foreach (XmlNode node in parentNode.ChildNodes) {
				if (node.Name == nodeName) {
					return node;
				}
			}
			return null;
		}

		/// <summary>
		///		Находит узел по имени и атрибуту с данным значением в данном узле-родителе.
		/// </summary>
		/// <param name="parentNode">Узел-родитель.</param>
		/// <param name="nodeName">Имя требуемого узла.</param>
		/// <param name="attrName">Имя атрибута по которому искать.</param>
		/// <param name="attrValue">Значение атрибута по которому искать.</param>
		/// <returns> В случае неудачи null.</returns>
		public static XmlNode FindNodeWithAttr(XmlNode parentNode, string nodeName, string attrName, string attrValue) {
			foreach (XmlNode node in parentNode.ChildNodes) {
				if (node.Name == nodeName) {
					// Attributes is null for non-element nodes, but those do not match nodeName in
					// a normal document.
					XmlAttribute attr = node.Attributes[attrName];
					if (attr != null && attr.Value == attrValue) {
						return node;
					}
				}
			}
			return null;
		}

		/// <summary>
		///		Выбирает узел с данным именем в данном узле-родителе, при невозможности выбора - находит.
		///		См. FindNode и SelectSingleNode
		/// </summary>
		/// <param name="parentNode">XML-nod, содержащий узел нужного имени.</param>
		/// <param name="nodeName">Имя требуемого узла.</param>
		/// <returns> В случае неудачи null.</returns>
		public static XmlNode SelectOrFindNode(XmlNode parentNode, string nodeName) {
			// The name is treated as an XPath expression first; plain child search is used only
			// when that selects nothing.
			XmlNode result = parentNode.SelectSingleNode(nodeName);
			if (result == null) {
				result = FindNode(parentNode, nodeName);
			}
			return result;
		}
	}
}
