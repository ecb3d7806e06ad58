/*
 * Tests RunTime against Word documents opened from files under data/. Each fill inserts plain.xml,
 * or another data file, into the lists carrying a given ID, using variables parsed from a context
 * string. It then reads back the document's first XML node as WordML and checks texts by XPath.
 * The cases cover context parsing, in-place and nested filling, row separators, refilling a list
 * left empty, and tables produced by XmlBrowser.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.Office.Interop.Word;
using WordXmlInsert;
using Xunit;

public class RunTimeTests {
	static XmlDocument Data(string file) {
		XmlDocument data = new XmlDocument();
		data.Load("data/" + file);
		return data;
	}

	// Fills the lists with the ID from plain.xml, as a host does, and gives the document's first
	// XML element as WordML.
	static XmlDocument Fill(Document document, string id, string context) {
		RunTime.InsertXml(Data("plain.xml"), document, id, RunTime.GetVariableReplacements(context));
		XmlDocument result = new XmlDocument();
		// Word collections are 1-based, and get_XML(false) returns the node with its WordML markup
		// rather than data only.
		result.LoadXml(document.XMLNodes[1].get_XML(false));
		return result;
	}

	static string[] Texts(XmlDocument document, string xpath) {
		// The "ls" prefix selects RunTime's list elements and "t" the test documents' own
		// elements.
		XmlNamespaceManager m = new XmlNamespaceManager(document.NameTable);
		m.AddNamespace("ls", RunTime.MyNamespace);
		m.AddNamespace("t", "urn:test");
		return document.SelectNodes(xpath, m).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
	}

	[Fact]
	public void ContextPairsBecomeNumberOrStringVariables() {
		// A numeric value becomes a double and any other value stays a string.
		XsltArgumentList variables = RunTime.GetVariableReplacements("n=2.5 city=London");
		Assert.Equal(2.5, variables.GetParam("n", ""));
		Assert.Equal("London", variables.GetParam("city", ""));
		// A double space between pairs leaves an empty pair, which must throw.
		Assert.Throws<ArgumentException>(() => RunTime.GetVariableReplacements("n=1  m=2"));
	}

	[Fact]
	public void EveryListWithTheIdIsFilledInPlace() {
		XmlDocument filled = Fill(new Document("data/lists.xml"), "people", "city=London");
		// Texts that are not one character are blanked, so this shows each of paragraphs A, B and
		// C is still followed by its list.
		Assert.Equal(new[] { "A", "", "B", "", "C", "" }, Texts(filled, "/*/*/t:doc/*").Select(t => t.Length == 1 ? t : "").ToArray());
		// Di's row reads <null> where the others show a city.
		Assert.Equal(new[] { "AnnLondon", "BobLeeds", "CyLondon", "Di<null>", "EdYork" }, Texts(filled, "//t:doc/ls:List[1]//ls:ListRow"));
		// With city=London, the second list keeps only Ann and Cy, the London rows above.
		Assert.Equal(new[] { "Name: Ann", "Name: Cy" }, Texts(filled, "//t:doc/ls:List[2]/ls:ListRow"));
		Assert.Equal(5, filled.GetElementsByTagName("b", "http://schemas.microsoft.com/office/word/2003/wordml").Count);
	}

	[Fact]
	public void NestedListIsFilledForEachOuterRow() {
		XmlDocument filled = Fill(new Document("data/lists.xml"), "groups", null);
		// Each outer row's first item gives its group size: 2 and 3.
		Assert.Equal(new[] { "2", "3" }, Texts(filled, "//ls:List[@documentID='groups']/*/ls:ListRow/*/ls:ListItem[1]"));
		Assert.Equal(new[] { "Ann", "Bob", "Cy", "Di", "Ed" }, Texts(filled, "//ls:List[not(@documentID)]//ls:ListItem"));
	}

	[Fact]
	public void SeparatorsOfTheFirstRowEndEachRow() {
		XmlDocument filled = Fill(new Document("data/lists.xml"), "groups", null);
		Assert.Equal(new[] { " and ", ".", ", ", " and ", "." }, Texts(filled, "//ls:SeparatorAfter"));
	}

	[Fact]
	public void EmptyListKeepsItsRowForALaterFill() {
		Document document = new Document("data/lists.xml");
		XmlDocument empty = Fill(document, "people", "city=Paris");
		Assert.Equal(new[] { "" }, Texts(empty, "//t:doc/ls:List[2]"));
		Assert.Empty(Texts(empty, "//t:doc/ls:List[2]/*"));
		// Refilling the same document shows the emptied list kept a row to fill from.
		Assert.Equal(new[] { "Name: Ann", "Name: Cy" }, Texts(Fill(document, "people", "city=London"), "//t:doc/ls:List[2]/ls:ListRow"));
	}

	[Theory]
	[InlineData("books.xml", "s", "3|Sanditon|7.00|4|Lady Susan|5.25|5|Mansfield Park|8.40")]
	[InlineData("plain.xml", "g", "Cy|London|Di|<null>|Ed|York")]
	public void TableFromTheViewerFillsFromItsData(string file, string variable, string cells) {
		XmlViewer.XmlBrowser browser = XmlBrowserTests.Browse(file, "/*");
		string path = Path.GetTempFileName();
		// The table is written to a temporary file, loaded by Word, and then the file is deleted.
		File.WriteAllText(path, browser.CreateTable(XmlBrowserTests.Row(browser, variable), "table"));
		Document document = new Document(path);
		File.Delete(path);
		// With the variable bound to 2, both expected results begin at the third record of their
		// data file.
		RunTime.InsertXml(Data(file), document, "table", RunTime.GetVariableReplacements(variable + "=2"));
		XmlDocument filled = new XmlDocument();
		filled.LoadXml(document.XMLNodes[1].get_XML(false));
		Assert.Equal(cells, string.Join("|", Texts(filled, "//ls:ListRow/*/ls:ListItem")));
	}
}
