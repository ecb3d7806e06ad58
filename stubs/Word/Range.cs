// Stand-in for Word, which can't run here: see Document.cs.
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Office.Interop.Word {
	/// <summary>
	/// A run of sibling nodes, first to last, or, when collapsed, the point before next (at the
	/// end of container when next is null).
	/// </summary>
	public class Range {
		internal XmlNode container, first, last, next;
		public Document Document { get; private set; }

		internal Range(Document document, XmlNode container, XmlNode first, XmlNode last, XmlNode next) {
			Document = document;
			this.container = container;
			this.first = first;
			this.last = last;
			this.next = next;
			document.Ranges.Add(this);
		}

		XmlNode Parent {
			get { return first != null ? first.ParentNode : next != null ? next.ParentNode : container; }
		}

		public XMLNode XMLParentNode {
			get { return Document.XmlParent(Parent); }
		}

		public int Start {
			get { return Document.Position(first ?? next, Parent); }
		}

		public Tables Tables {
			get {
				Tables tables = new Tables();
				foreach(XmlNode node in Content())
					if(node is XmlElement)
						tables.Count += ((XmlElement)node).GetElementsByTagName("tbl", Document.W).Count
							+ (node.LocalName == "tbl" && node.NamespaceURI == Document.W ? 1 : 0);
				return tables;
			}
		}

		public void Select() {
			Document.Application.Selection.Select(this);
		}

		/// <summary>
		/// Replaces the content with the body content of the WordML document XML.
		/// </summary>
		public void InsertXML(string XML, ref object Transform) {
			XmlDocument source = new XmlDocument();
			source.LoadXml(XML);
			XmlNode parent = Parent;
			XmlNode before = first ?? next;
			List<XmlNode> old = Content();
			Collapse(parent, before);
			foreach(XmlNode node in source.GetElementsByTagName("body", Document.W)[0].ChildNodes) {
				XmlNode added = parent.InsertBefore(Document.Xml.ImportNode(node, true), before);
				first = first ?? added;
				last = added;
			}
			foreach(XmlNode node in old)
				parent.RemoveChild(node);
		}

		internal void Collapse(XmlNode container, XmlNode next) {
			this.container = container;
			this.next = next;
			first = last = null;
		}

		internal List<XmlNode> Content() {
			List<XmlNode> nodes = new List<XmlNode>();
			for(XmlNode node = first; node != null; node = node == last ? null : node.NextSibling)
				nodes.Add(node);
			return nodes;
		}
	}

	public class Tables {
		public int Count { get; internal set; }
	}
}
