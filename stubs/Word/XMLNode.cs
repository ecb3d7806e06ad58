// Stand-in for Word, which can't run here: see Document.cs.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Office.Interop.Word {
	/// <summary>
	/// An XML element of the document, or an attribute of one.
	/// </summary>
	public class XMLNode {
		readonly Document document;
		readonly XmlNode node;

		internal XMLNode(Document document, XmlNode node) {
			this.document = document;
			this.node = node;
		}

		public string BaseName {
			get { return node.LocalName; }
		}

		public string NamespaceURI {
			get { return node.NamespaceURI == "" ? null : node.NamespaceURI; }
		}

		public string NodeValue {
			get { return node.Value; }
			set { node.Value = value; }
		}

		public XMLNode ParentNode {
			get { return document.XmlParent(node is XmlAttribute ? ((XmlAttribute)node).OwnerElement : node.ParentNode); }
		}

		public string Text {
			get {
				string text = "";
				foreach(XmlNode t in ((XmlElement)node).GetElementsByTagName("t", Document.W))
					text += t.InnerText;
				return text;
			}
		}

		public XMLNodes Attributes {
			get {
				XMLNodes attributes = new XMLNodes(document, (XmlElement)node);
				foreach(XmlAttribute attribute in node.Attributes)
					if(attribute.Prefix != "xmlns" && attribute.Name != "xmlns")
						attributes.Items.Add(new XMLNode(document, attribute));
				return attributes;
			}
		}

		/// <summary>
		/// The element's content.
		/// </summary>
		public Range Range {
			get {
				if(node.FirstChild == null)
					return new Range(document, node, null, null, null);
				return new Range(document, null, node.FirstChild, node.LastChild, null);
			}
		}

		/// <summary>
		/// PrefixMapping declares the prefixes as "xmlns:p='uri' ...".
		/// </summary>
		public XMLNodes SelectNodes(string XPath, string PrefixMapping, bool FastSearchSkippingTextNodes) {
			XmlNamespaceManager manager = new XmlNamespaceManager(node.OwnerDocument.NameTable);
			foreach(Match m in Regex.Matches(PrefixMapping, "xmlns:([^=\\s]+)=['\"]([^'\"]*)['\"]"))
				manager.AddNamespace(m.Groups[1].Value, m.Groups[2].Value);
			XMLNodes nodes = new XMLNodes(document, null);
			foreach(XmlNode found in node.SelectNodes(XPath, manager))
				if(Document.IsXml(found))
					nodes.Items.Add(new XMLNode(document, found));
			return nodes;
		}

		/// <summary>
		/// A WordML document with this element in its body.
		/// </summary>
		public string get_XML(bool DataOnly) {
			XmlDocument xml = new XmlDocument();
			XmlNode root = xml.AppendChild(xml.ImportNode(node.OwnerDocument.DocumentElement, false));
			root.AppendChild(xml.CreateElement("w", "body", Document.W)).AppendChild(xml.ImportNode(node, true));
			return xml.OuterXml;
		}

		/// <summary>
		/// Removes an attribute, or an element's tags, leaving its content where it was.
		/// </summary>
		public void Delete() {
			if(node is XmlAttribute) {
				((XmlAttribute)node).OwnerElement.Attributes.Remove((XmlAttribute)node);
				return;
			}
			XmlNode parent = node.ParentNode;
			while(node.FirstChild != null)
				parent.InsertBefore(node.FirstChild, node);
			XmlNode next = node.NextSibling;
			parent.RemoveChild(node);
			document.Removed(parent, next);
		}
	}

	/// <summary>
	/// A 1-based list of XMLNode; the attributes of an element when owner is set.
	/// </summary>
	public class XMLNodes : IEnumerable {
		internal readonly List<XMLNode> Items = new List<XMLNode>();
		readonly Document document;
		readonly XmlElement owner;

		internal XMLNodes(Document document, XmlElement owner) {
			this.document = document;
			this.owner = owner;
		}

		public XMLNode this[int Index] {
			get { return Items[Index - 1]; }
		}

		/// <summary>
		/// Adds an attribute to the owner element.
		/// </summary>
		public XMLNode Add(string Name, string Namespace, ref object Range) {
			XmlAttribute attribute = owner.OwnerDocument.CreateAttribute(Name, Namespace);
			owner.Attributes.Append(attribute);
			return new XMLNode(document, attribute);
		}

		public IEnumerator GetEnumerator() {
			return Items.GetEnumerator();
		}
	}
}
