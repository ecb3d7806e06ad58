/*
 * Drives the XmlBrowser viewer from xunit tests the way a host or a person would. Browse loads a
 * file from the data folder and runs a query. Row picks a row of the result tree and checks its
 * leaves. Click fires a private context-menu item through reflection. The tests then read the
 * viewer's controls, the tree node texts and the XML that CreateTable returns. Modal dialogs
 * opened by a click are answered by a WinForms timer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

	// The first repeated element in the second child of the query's first result, with the
	// leaves under it checked; variable, when given, is assigned to that second child as the
	// viewer's Assign Variable... does.
	internal static TreeNode Row(XmlBrowser browser, string variable) {
		TreeNode parent = browser.XmlView.Nodes[0].Nodes[1];
		if(variable != null)
			parent.Tag.GetType().GetField("Variable").SetValue(parent.Tag, variable);
		// Children with no Tag are passed over, so the row is the first child that has one.
		TreeNode row = parent.Nodes.Cast<TreeNode>().First(n => n.Tag != null);
		foreach(TreeNode child in row.Nodes)
			(child.Nodes.Count == 0 ? child : child.Nodes[0]).Checked = true;
		return row;
	}

	// Selects node and clicks the named item of its context menu, as a person does.
	static void Click(XmlBrowser browser, TreeNode node, string menuItem) {
		browser.XmlView.SelectedNode = node;
		((MenuItem)typeof(XmlBrowser).GetField(menuItem, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser)).PerformClick();
	}

	[Fact]
	public void LoadDocumentListsEachNamespaceWithItsPrefix() {
		ListView namespaces = (ListView)Browse("books.xml", "/*").Controls["namespaces"];
		string[] rows = namespaces.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text).OrderBy(s => s).ToArray();
		Assert.Equal(new[] { "default urn:books", "p urn:price" }, rows);
	}

	[Fact]
	public void ExecuteExpressionShowsSelectedNodesWithAttributesTextAndInstructions() {
		TreeNodeCollection nodes = Browse("books.xml", "//default:book[p:price > 8]").XmlView.Nodes;
		Assert.Equal(new[] { "default:book", "default:book", "default:book" }, nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.Equal(new[] { "id=2", "default:title", "p:price" }, nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.Equal("Persuasion", nodes[1].Nodes[1].Nodes[0].Text);
		Assert.Equal("<?note on order?>", Browse("books.xml", "/default:books/default:shelf[2]").XmlView.Nodes[0].Nodes[0].Text);
	}

	[Theory]
	[InlineData("books.xml", "/default:books/default:shelf[2]/default:book", "xmlns:default=urn:books xmlns:p=urn:price", 3)]
	[InlineData("plain.xml", "/list/group[2]/item", "", 2)]
	public void CreateTableBindsCheckedNodesOfRowOne(string file, string listPath, string namespaces, int cells) {
		XmlBrowser browser = Browse(file, "/*");
		XmlDocument table = new XmlDocument();
		table.LoadXml(browser.CreateTable(Row(browser, null), "list1"));
		XmlNamespaceManager m = new XmlNamespaceManager(table.NameTable);
		m.AddNamespace("ls", "http://tempuri.org/ListSchema.xsd");
		XmlElement list = (XmlElement)table.SelectSingleNode("//ls:List[@documentID='list1']", m);
		Assert.Equal(listPath, list.GetAttribute("xpath"));
		// xpathContext may hold extra spaces, so empty parts are dropped. For plain.xml,
		// "".Split(' ') gives {""}, and an empty context gives no parts, so DefaultIfEmpty("") is
		// needed to make the two equal.
		Assert.Equal(namespaces.Split(' ').OrderBy(n => n), list.GetAttribute("xpathContext").Split(' ').Where(n => n != "").OrderBy(n => n).DefaultIfEmpty(""));
		Assert.Equal(1, list.SelectNodes(".//ls:ListRow", m).Count);
		XmlNodeList items = list.SelectNodes(".//ls:ListRow//ls:ListItem", m);
		Assert.Equal(cells, items.Count);
		foreach(XmlElement item in items) {
			Assert.StartsWith(listPath + "[$row1]/", item.GetAttribute("xpath"));
			// Throws if the item's path is not valid XPath, which fails the test.
			XPathExpression.Compile("string(" + item.GetAttribute("xpath") + ")");
		}
	}

	[Fact]
	public void AcceptingASuggestedVariableNameThatIsTakenAsksAgain() {
		XmlBrowser browser = Browse("books.xml", "/*");
		TreeNode shelf = browser.XmlView.Nodes[0].Nodes[0], book = shelf.Nodes[0];
		// Each time the dialog shows: a name to type and OK, "" for OK on the suggestion, null for Cancel.
		Queue<string> answers = new Queue<string>(new[] { "book", "", null });
		Timer timer = new Timer();
		// Ticks run inside the click's modal loop; each visible dialog takes the next answer in
		// order.
		timer.Tick += delegate {
			foreach(VariableNameDialog dialog in Application.OpenForms.OfType<VariableNameDialog>().Where(d => d.Visible).ToList()) {
				string answer = answers.Dequeue();
				if(!string.IsNullOrEmpty(answer))
					dialog.VariableName.Text = answer;
				dialog.DialogResult = answer == null ? DialogResult.Cancel : DialogResult.OK;
			}
		};
		timer.Start();
		Click(browser, shelf, "assignMenuItem");
		Click(browser, book, "assignMenuItem");
		timer.Stop();
		// Three dialogs were answered, so OK on the taken suggestion showed the dialog again, and
		// the final Cancel left book without a variable.
		Assert.Empty(answers);
		Assert.Null(book.Tag.GetType().GetField("Variable").GetValue(book.Tag));
	}

	[Fact]
	public void SelectedSubtreeWithAnInstructionMakesATableOfItsElements() {
		XmlBrowser browser = Browse("books.xml", "/*");
		TreeNode shelf = browser.XmlView.Nodes[0].Nodes[1];
		// The selected subtree holds three elements, and the table gets one ListItem for each.
		Click(browser, shelf, "selectMenuItem");
		XmlDocument table = new XmlDocument();
		table.LoadXml(browser.CreateTable(shelf, "list1"));
		Assert.Equal(3, table.GetElementsByTagName("ListItem", "http://tempuri.org/ListSchema.xsd").Count);
	}
}
