// Stand-in for Word, which can't run here: a plain replacement for the few interop types and
// members that RunTime calls, working on one XmlDocument that holds the document's WordML.
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Office.Interop.Word {
	/// <summary>
	/// A WordML document. Its XML elements are those outside WordML's own namespaces.
	/// </summary>
	public class Document {
		internal const string W = "http://schemas.microsoft.com/office/word/2003/wordml";
		static readonly string[] wordNamespaces = { W, "urn:schemas-microsoft-com:vml",
			"urn:schemas-microsoft-com:office:word", "http://schemas.microsoft.com/schemaLibrary/2003/core",
			"http://schemas.microsoft.com/aml/2001/core", "http://schemas.microsoft.com/office/word/2003/auxHint",
			"urn:schemas-microsoft-com:office:office", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882" };

		internal readonly XmlDocument Xml = new XmlDocument();
		internal readonly List<Range> Ranges = new List<Range>();
		public Application Application { get; private set; }
		public Window ActiveWindow { get; private set; }

		/// <summary>
		/// Opens a WordML file. White space between tags is not part of a Word document's content.
		/// </summary>
		public Document(string fileName) {
			Xml.Load(fileName);
			XmlNamespaceManager manager = new XmlNamespaceManager(Xml.NameTable);
			manager.AddNamespace("w", W);
			foreach(XmlNode space in Xml.SelectNodes("//text()[not(parent::w:t)][normalize-space()='']", manager))
				space.ParentNode.RemoveChild(space);
			Application = new Application(new Selection(new Range(this, Xml.DocumentElement, null, null, null)));
			ActiveWindow = new Window();
		}

		public XMLNodes XMLNodes {
			get {
				XMLNodes nodes = new XMLNodes(this, null);
				foreach(XmlElement element in Xml.GetElementsByTagName("*"))
					if(IsXml(element))
						nodes.Items.Add(new XMLNode(this, element));
				return nodes;
			}
		}

		/// <summary>
		/// A collapsed range at Start, a position that Range.Start gives; End is taken to be Start.
		/// </summary>
		public Range Range(ref object Start, ref object End) {
			int position = (int)Start;
			foreach(XmlNode node in InOrder(Xml))
				if(position-- == 0)
					return new Range(this, null, null, null, node);
			return new Range(this, Xml.DocumentElement, null, null, null);
		}

		internal static bool IsXml(XmlNode node) {
			return node is XmlElement && System.Array.IndexOf(wordNamespaces, node.NamespaceURI) < 0;
		}

		/// <summary>
		/// The nearest XML element at or above node, or null.
		/// </summary>
		internal XMLNode XmlParent(XmlNode node) {
			for(; node != null; node = node.ParentNode)
				if(IsXml(node))
					return new XMLNode(this, (XmlElement)node);
			return null;
		}

		/// <summary>
		/// The position of the point before node (at the end of container when node is null),
		/// counted in nodes before it in document order.
		/// </summary>
		internal int Position(XmlNode node, XmlNode container) {
			int position = 0;
			bool inContainer = false;
			foreach(XmlNode n in InOrder(Xml)) {
				if(n == node || (inContainer && node == null && !IsInside(n, container)))
					return position;
				inContainer |= n == container;
				position++;
			}
			return position;
		}

		/// <summary>
		/// After nodes were taken out, each range whose content or place went with them collapses
		/// to the place where they stood: before next in parent.
		/// </summary>
		internal void Removed(XmlNode parent, XmlNode next) {
			foreach(Range range in Ranges)
				if(!IsInside(range.first ?? range.next ?? range.container, Xml))
					range.Collapse(parent, next);
		}

		static bool IsInside(XmlNode node, XmlNode ancestor) {
			for(; node != null; node = node.ParentNode)
				if(node == ancestor)
					return true;
			return false;
		}

		static IEnumerable<XmlNode> InOrder(XmlNode node) {
			foreach(XmlNode child in node.ChildNodes) {
				yield return child;
				foreach(XmlNode descendant in InOrder(child))
					yield return descendant;
			}
		}
	}

	public class Application {
		public Selection Selection { get; private set; }
		internal Application(Selection selection) {
			Selection = selection;
		}
	}

	public class Window {
		public View View { get; private set; }
		internal Window() {
			View = new View();
		}
	}

	public class View {
		/// <summary>A plain setting: 0 hides the XML tags, -1 shows them.</summary>
		public int ShowXMLMarkup { get; set; }
	}

	/// <summary>
	/// What Range.Select selected. An XML element's whole content is selected with the element's
	/// tags, as Word does with an XML element around a whole table.
	/// </summary>
	public class Selection {
		Range range;
		internal Selection(Range range) {
			this.range = range;
		}

		internal void Select(Range r) {
			XmlNode parent = r.first == null ? null : r.first.ParentNode;
			if(parent != null && Document.IsXml(parent) && r.first == parent.FirstChild && r.last == parent.LastChild)
				range = new Range(r.Document, null, parent, parent, null);
			else
				range = new Range(r.Document, r.container, r.first, r.last, r.next);
		}

		public XMLNode XMLParentNode {
			get { return range.XMLParentNode; }
		}

		/// <summary>
		/// Deletes what is selected.
		/// </summary>
		public void TypeBackspace() {
			if(range.first == null)
				return;
			XmlNode parent = range.first.ParentNode;
			XmlNode next = range.last.NextSibling;
			foreach(XmlNode node in range.Content())
				parent.RemoveChild(node);
			range.Document.Removed(parent, next);
		}
	}
}
