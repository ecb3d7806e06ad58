using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using Xunit;
using XmlViewer;

// WinForms controls are made on one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class XmlBrowserTests {
	// The viewer loaded with the file and the query run, as a host does it.
	internal static XmlBrowser Browse(string file, string query) {
		XmlBrowser browser = new XmlBrowser();
		browser.LoadDocument("data/" + file);
		browser.ExecuteExpression(query);
		return browser;
	}

	// The WordML of CreateTable for the first element named element under the query's first
	// result, with every leaf under it checked.
	internal static string Table(XmlBrowser browser, string element, string listID) {
		TreeNode row = browser.XmlView.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == element);
		foreach(TreeNode child in row.Nodes)
			child.Checked = child.Nodes.Count == 0 || (child.Nodes[0].Checked = true);
		return browser.CreateTable(row, listID);
	}

	[Fact]
	public void LoadDocumentListsEachNamespaceWithItsPrefix() {
		ListView namespaces = (ListView)Browse("books.xml", "/*").Controls["namespaces"];
		string[] rows = namespaces.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text).OrderBy(s => s).ToArray();
		Assert.Equal(new[] { "default urn:books", "p urn:price" }, rows);
	}

	[Fact]
	public void ExecuteExpressionShowsSelectedNodesWithAttributesTextAndInstructions() {
		TreeNodeCollection nodes = Browse("books.xml", "/default:books/default:book[p:price > 8]").XmlView.Nodes;
		Assert.Equal(2, nodes.Count);
		Assert.Equal(new[] { "id=2", "default:title", "p:price" }, nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.Equal("Persuasion", nodes[1].Nodes[1].Nodes[0].Text);
		Assert.Equal("<?note third book on order?>", Browse("books.xml", "/default:books").XmlView.Nodes[0].Nodes[2].Text);
	}

	[Theory]
	[InlineData("books.xml", "default:book", "/default:books/default:book", "xmlns:default=urn:books", "xmlns:p=urn:price")]
	[InlineData("plain.xml", "item", "/list/item", null, null)]
	public void CreateTableBindsCheckedNodesOfRowOne(string file, string element, string listPath, string ns1, string ns2) {
		XmlDocument table = new XmlDocument();
		table.LoadXml(Table(Browse(file, "/*"), element, "list1"));
		XmlNamespaceManager m = new XmlNamespaceManager(table.NameTable);
		m.AddNamespace("ls", "http://tempuri.org/ListSchema.xsd");
		XmlElement list = (XmlElement)table.SelectSingleNode("//ls:List[@documentID='list1']", m);
		Assert.Equal(listPath, list.GetAttribute("xpath"));
		string[] context = list.GetAttribute("xpathContext").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal(new[] { ns1, ns2 }.Where(n => n != null).OrderBy(n => n), context.OrderBy(n => n));
		XmlNodeList items = list.SelectNodes(".//ls:ListRow//ls:ListItem", m);
		Assert.Equal(1, list.SelectNodes(".//ls:ListRow", m).Count);
		Assert.Equal(file == "books.xml" ? 3 : 2, items.Count);
		foreach(XmlElement item in items) {
			Assert.StartsWith(listPath + "[$row1]/", item.GetAttribute("xpath"));
			XPathExpression.Compile("string(" + item.GetAttribute("xpath") + ")");
		}
	}
}
