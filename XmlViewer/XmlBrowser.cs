/*
 * Hosts an XML browser: LoadDocument parses a file and assigns a generated prefix to every element
 * namespace, ExecuteExpression runs an XPath query whose result nodes become roots of a checkable
 * tree, and the context menu lets the user bind variable names to element nodes and check
 * subtrees. CreateTable then turns one tree node and its checked descendants into a WordML table
 * string whose cells carry XPath mappings. LoadDocument must succeed before ExecuteExpression, and
 * the tree must be filled before CreateTable is useful. The nsHash table is shared by all stages:
 * it names elements in the tree, resolves prefixes in queries, and fills the table's xpathContext
 * attribute.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.IO;
using System.Resources;

namespace XmlViewer {
	/// <summary>
	/// Each tree node for an element, attribute or text carries a NodeData in its Tag; comments and
	/// processing instructions have no Tag, and every path-building and checking routine stops at
	/// or skips such nodes.
	/// </summary>
	public class XmlBrowser : System.Windows.Forms.UserControl {
		// WordML prologue
		private const string prologue = @"<?xml version='1.0' encoding='UTF-8' standalone='yes' ?>
        <?mso-application progid='Word.Document'?>
        <w:wordDocument xmlns:w='http://schemas.microsoft.com/office/word/2003/wordml' xmlns:v='urn:schemas-microsoft-com:vml'
        xmlns:w10='urn:schemas-microsoft-com:office:word' xmlns:sl='http://schemas.microsoft.com/schemaLibrary/2003/core'
        xmlns:aml='http://schemas.microsoft.com/aml/2001/core' xmlns:wx='http://schemas.microsoft.com/office/word/2003/auxHint'
        xmlns:o='urn:schemas-microsoft-com:office:office' xmlns:dt='uuid:C2F41010-65B3-11d1-A29F-00AA00C14882'
        w:macrosPresent='no' w:embeddedObjPresent='no' w:ocxPresent='no' xml:space='preserve'>
        <o:DocumentProperties>
        <o:Author>Pat Example</o:Author>
        <o:LastAuthor>Pat Example</o:LastAuthor>
        <o:Revision>1</o:Revision>
        <o:TotalTime>0</o:TotalTime>
        <o:Created>2003-08-14T22:10:00Z</o:Created>
        <o:LastSaved>2003-08-14T22:10:00Z</o:LastSaved>
        <o:Pages>1</o:Pages>
        <o:Words>0</o:Words>
        <o:Characters>0</o:Characters>
        <o:Company>Microsoft</o:Company>
        <o:Lines>1</o:Lines>
        <o:Paragraphs>1</o:Paragraphs>
        <o:CharactersWithSpaces>0</o:CharactersWithSpaces>
        <o:Version>11.5525</o:Version>
        </o:DocumentProperties>
        <w:fonts>
        <w:defaultFonts w:ascii='Times New Roman' w:fareast='Times New Roman' w:h-ansi='Times New Roman'
        w:cs='Times New Roman' />
        </w:fonts>
        <w:styles>
        <w:versionOfBuiltInStylenames w:val='4' />
        <w:latentStyles w:defLockedState='off' w:latentStyleCount='156' />
        <w:style w:type='paragraph' w:default='on' w:styleId='Normal'>
        <w:name w:val='Normal' />
        <w:rPr>
        <wx:font wx:val='Times New Roman' />
        <w:sz w:val='24' />
        <w:sz-cs w:val='24' />
        <w:lang w:val='EN-US' w:fareast='EN-US' w:bidi='AR-SA' />
        </w:rPr>
        </w:style>
        <w:style w:type='character' w:default='on' w:styleId='DefaultParagraphFont'>
        <w:name w:val='Default Paragraph Font' />
        <w:semiHidden />
        </w:style>
        <w:style w:type='table' w:default='on' w:styleId='TableNormal'>
        <w:name w:val='Normal Table' />
        <wx:uiName wx:val='Table Normal' />
        <w:semiHidden />
        <w:rPr>
        <wx:font wx:val='Times New Roman' />
        </w:rPr>
        <w:tblPr>
        <w:tblInd w:w='0' w:type='dxa' />
        <w:tblCellMar>
        <w:top w:w='0' w:type='dxa' />
        <w:left w:w='108' w:type='dxa' />
        <w:bottom w:w='0' w:type='dxa' />
        <w:right w:w='108' w:type='dxa' />
        </w:tblCellMar>
        </w:tblPr>
        </w:style>
        <w:style w:type='list' w:default='on' w:styleId='NoList'>
        <w:name w:val='No List' />
        <w:semiHidden />
        </w:style>
        </w:styles>
        <w:docPr>
        <w:view w:val='normal' />
        <w:zoom w:percent='100' />
        <w:doNotEmbedSystemFonts />
        <w:attachedTemplate w:val='' />
        <w:defaultTabStop w:val='720' />
        <w:punctuationKerning />
        <w:characterSpacingControl w:val='DontCompress' />
        <w:optimizeForBrowser />
        <w:validateAgainstSchema />
        <w:saveInvalidXML w:val='off' />
        <w:ignoreMixedContent w:val='off' />
        <w:alwaysShowPlaceholderText w:val='off' />
        <w:compat>
        <w:breakWrappedTables />
        <w:snapToGridInCell />
        <w:wrapTextWithPunct />
        <w:useAsianBreakRules />
        <w:dontGrowAutofit />
        </w:compat>
        </w:docPr>
";

		/// <summary>
		/// Filled by LoadDocument with one row per entry of nsHash, generated prefix first and URI
		/// second.
		/// </summary>
		private System.Windows.Forms.ListView namespaces;
		private System.Windows.Forms.ColumnHeader NsPrefix;
		private System.Windows.Forms.ColumnHeader nsUri;
		private System.Windows.Forms.GroupBox DocumentGB;
		private System.Windows.Forms.Button LoadButton;
		/// <summary>
		/// Public so a host can read or set the file path; pressing Enter here loads that path.
		/// </summary>
		public System.Windows.Forms.TextBox Source;
		/// <summary>
		/// Public so a host can pass one of its nodes to CreateTable.
		/// </summary>
		public System.Windows.Forms.TreeView XmlView;
		/// <summary>
		/// Image indexes used below: 0 attribute, 1 single element, 2 repeated element, 5 text, 6
		/// comment, 7 processing instruction; an element with a variable is shown 2 higher, at 3 or
		/// 4.
		/// </summary>
		private System.Windows.Forms.ImageList Buttons;
		private System.Windows.Forms.TextBox selectedXPath;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.ContextMenu treeMenu;
		private System.Windows.Forms.MenuItem assignMenuItem;
		private System.Windows.Forms.MenuItem deleteMenuItem;
		private System.Windows.Forms.MenuItem selectMenuItem;
		private System.Windows.Forms.MenuItem unselectMenuItem;
		private System.Windows.Forms.MenuItem leafMenuItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ErrorProvider errorProvider;

		/// <summary>
		/// Prefix to counter, used by GetNumberedName to make generated namespace prefixes
		/// distinct.
		/// </summary>
		Hashtable prefixHash = new Hashtable();
		/// <summary>
		/// Namespace URI to generated prefix; only the first prefix seen for a URI is kept.
		/// </summary>
		Hashtable nsHash = new Hashtable();
		/// <summary>
		/// Base name to counter, used only to suggest variable names; counters survive document
		/// reloads.
		/// </summary>
		Hashtable variableHash = new Hashtable();
		Hashtable variableExists = new Hashtable(); // value is always null, meaningful bits are keys
		/// <summary>
		/// Set by LoadDocument and moved by ExecuteExpression, so it does not stay at the root
		/// between calls.
		/// </summary>
		private System.Xml.XPath.XPathNavigator Navigator;

		public XmlBrowser() {
			InitializeComponent();
		}
		protected override void Dispose( bool disposing ) {
			if( disposing )
				if (components != null)
					components.Dispose();
			base.Dispose( disposing );
		}
		/// <summary>
		/// Builds the child controls and wires the handlers: Browse opens the file dialog, Enter in
		/// Source loads the typed path, the tree reports check, select and validating events, and
		/// the context menu fires treeMenu_Popup before showing.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			ResourceManager resources = new System.Resources.ResourceManager(typeof(XmlBrowser));
			this.namespaces = new System.Windows.Forms.ListView();
			this.NsPrefix = new System.Windows.Forms.ColumnHeader();
			this.nsUri = new System.Windows.Forms.ColumnHeader();
			this.DocumentGB = new System.Windows.Forms.GroupBox();
			this.LoadButton = new System.Windows.Forms.Button();
			this.Source = new System.Windows.Forms.TextBox();
			this.XmlView = new System.Windows.Forms.TreeView();
			this.treeMenu = new System.Windows.Forms.ContextMenu();
			this.assignMenuItem = new System.Windows.Forms.MenuItem();
			this.deleteMenuItem = new System.Windows.Forms.MenuItem();
			this.selectMenuItem = new System.Windows.Forms.MenuItem();
			this.unselectMenuItem = new System.Windows.Forms.MenuItem();
			this.leafMenuItem = new System.Windows.Forms.MenuItem();
			this.Buttons = new System.Windows.Forms.ImageList(this.components);
			this.selectedXPath = new System.Windows.Forms.TextBox();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.label1 = new System.Windows.Forms.Label();
			this.errorProvider = new System.Windows.Forms.ErrorProvider();
			this.DocumentGB.SuspendLayout();
			this.SuspendLayout();
			// 
			// namespaces
			// 
			this.namespaces.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)
				| System.Windows.Forms.AnchorStyles.Bottom)));
			this.namespaces.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.NsPrefix,
																						 this.nsUri});
			this.namespaces.FullRowSelect = true;
			this.namespaces.GridLines = true;
			this.namespaces.Location = new System.Drawing.Point(17, 320);
			this.namespaces.Name = "namespaces";
			this.namespaces.Size = new System.Drawing.Size(299, 86);
			this.namespaces.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.namespaces.TabIndex = 3;
			this.namespaces.View = System.Windows.Forms.View.Details;
			// 
			// NsPrefix
			// 
			this.NsPrefix.Text = "Prefix";
			this.NsPrefix.Width = 43;
			// 
			// nsUri
			// 
			this.nsUri.Text = "URI";
			this.nsUri.Width = 252;
			// 
			// DocumentGB
			// 
			this.DocumentGB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.DocumentGB.Controls.Add(this.LoadButton);
			this.DocumentGB.Controls.Add(this.Source);
			this.DocumentGB.Location = new System.Drawing.Point(17, 11);
			this.DocumentGB.Name = "DocumentGB";
			this.DocumentGB.Size = new System.Drawing.Size(299, 47);
			this.DocumentGB.TabIndex = 0;
			this.DocumentGB.TabStop = false;
			this.DocumentGB.Text = "XML Document";
			// 
			// LoadButton
			// 
			this.LoadButton.Location = new System.Drawing.Point(211, 16);
			this.LoadButton.Name = "LoadButton";
			this.LoadButton.TabIndex = 1;
			this.LoadButton.Text = "Browse";
			this.LoadButton.Click += new System.EventHandler(this.OnLoadDocument);
			// 
			// Source
			// 
			this.Source.Location = new System.Drawing.Point(16, 16);
			this.Source.Name = "Source";
			this.Source.Size = new System.Drawing.Size(181, 20);
			this.Source.TabIndex = 0;
			this.Source.Text = @"c:\tmp\a.xml";
			this.Source.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Source_KeyPress);
			// 
			// XmlView
			// 
			this.XmlView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.XmlView.CheckBoxes = true;
			this.XmlView.ContextMenu = this.treeMenu;
			this.XmlView.Cursor = System.Windows.Forms.Cursors.Default;
			this.XmlView.HideSelection = false;
			this.XmlView.ImageList = this.Buttons;
			this.XmlView.Location = new System.Drawing.Point(17, 75);
			this.XmlView.Name = "XmlView";
			this.XmlView.Size = new System.Drawing.Size(299, 228);
			this.XmlView.TabIndex = 2;
			this.XmlView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.XmlView_AfterCheck);
			this.XmlView.Validating += new System.ComponentModel.CancelEventHandler(this.XmlView_Validating);
			this.XmlView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.XmlView_AfterSelect);
			// 
			// treeMenu
			// 
			this.treeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.assignMenuItem,
																					 this.deleteMenuItem,
																					 this.selectMenuItem,
																					 this.unselectMenuItem,
																					 this.leafMenuItem});
			this.treeMenu.Popup += new System.EventHandler(this.treeMenu_Popup);
			// 
			// assignMenuItem
			// 
			this.assignMenuItem.Index = 0;
			this.assignMenuItem.Text = "&Assign Variable...";
			this.assignMenuItem.Click += new System.EventHandler(this.assignMenuItem_Click);
			// 
			// deleteMenuItem
			// 
			this.deleteMenuItem.Index = 1;
			this.deleteMenuItem.Text = "&Delete Variable";
			this.deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
			// 
			// selectMenuItem
			// 
			this.selectMenuItem.Index = 2;
			this.selectMenuItem.Text = "&Select Subtree";
			this.selectMenuItem.Click += new System.EventHandler(this.selectMenuItem_Click);
			// 
			// unselectMenuItem
			// 
			this.unselectMenuItem.Index = 3;
			this.unselectMenuItem.Text = "&Unselect Subtree";
			this.unselectMenuItem.Click += new System.EventHandler(this.unselectMenuItem_Click);
			// 
			// leafMenuItem
			// 
			this.leafMenuItem.Index = 4;
			this.leafMenuItem.Text = "Select &leaf nodes";
			this.leafMenuItem.Click += new System.EventHandler(this.leafMenuItem_Click);
			// 
			// Buttons
			// 
			this.Buttons.ImageSize = new System.Drawing.Size(12, 12);
			this.Buttons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("Buttons.ImageStream")));
			this.Buttons.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// selectedXPath
			// 
			this.selectedXPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)
				| System.Windows.Forms.AnchorStyles.Bottom)));
			this.selectedXPath.Enabled = false;
			this.selectedXPath.Location = new System.Drawing.Point(64, 423);
			this.selectedXPath.Name = "selectedXPath";
			this.selectedXPath.Size = new System.Drawing.Size(254, 20);
			this.selectedXPath.TabIndex = 4;
			this.selectedXPath.Text = "????????????";
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = @"XML files|*.xml|All files|*.*";
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Bottom);
			this.label1.Location = new System.Drawing.Point(18, 424);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(44, 23);
			this.label1.TabIndex = 4;
			this.label1.Text = "XPath :";
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// XmlBrowser
			// 
			this.Controls.Add(this.label1);
			this.Controls.Add(this.XmlView);
			this.Controls.Add(this.selectedXPath);
			this.Controls.Add(this.DocumentGB);
			this.Controls.Add(this.namespaces);
			this.Name = "XmlBrowser";
			this.Size = new System.Drawing.Size(334, 455);
			this.DocumentGB.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		/// <summary>
		/// Returns name the first time and then name1, name2 and so on: "item" gives "item", then
		/// "item1", then "item2", because the stored counter starts at 0 and is raised before use.
		/// </summary>
		private string GetNumberedName(IDictionary hash, string name) {
			string numberedName;
			if(hash.Contains(name)) {
				int index = (int)hash[name];
				index++;
				hash[name] = index;
				numberedName = name + index;
			} else {
				hash.Add(name, 0);
				numberedName = name;
			}
			return numberedName;
		}
		private void CreateNsHash(XmlDocument document) {
			nsHash.Clear();
			prefixHash.Clear();
			XmlNamespaceManager resolver = new XmlNamespaceManager(document.NameTable);
			// Only elements are selected, so a namespace used solely by attributes gets no entry
			// and its attributes keep their own qualified name in the tree.
			XmlNodeList nl = document.SelectNodes("//*[namespace-uri(.) != '']", resolver);
			string nsPrefix;
			foreach (XmlNode node in nl) {
				// An unprefixed element gets the base name "default". The counter grows once per
				// element, not per namespace, so if four elements with prefix a come first, a
				// second namespace that also uses a gets "a4".
				if((node.Prefix == null) || (node.Prefix == ""))
					nsPrefix = GetNumberedName(prefixHash, "default");
				else
					nsPrefix = GetNumberedName(prefixHash, node.Prefix);

				// The first element seen in a namespace decides its prefix; later elements only
				// advance the counter.
				if(!nsHash.ContainsKey(node.NamespaceURI))
					nsHash.Add(node.NamespaceURI, nsPrefix);
			}
		}
		/// <summary>
		/// Loads only when the dialog is confirmed; the chosen path is also written into Source.
		/// </summary>
		private void OnLoadDocument(object sender, System.EventArgs e) {
			if(openFileDialog1.ShowDialog() == DialogResult.OK) {
				Source.Text = openFileDialog1.FileName;
				LoadDocument(Source.Text);
			}
		}
		/// <summary>
		/// Adds the node under tnode, then its attributes as leaves and its children recursively.
		/// The navigator is the caller's own, so every move down is undone with MoveToParent to
		/// leave it where it started.
		/// </summary>
		private void AddNodeAndChildren(XPathNavigator nav, TreeNode tnode) {
			TreeNode tnew = AddNode(nav, tnode);
			if(nav.HasAttributes) {
				nav.MoveToFirstAttribute();
				do {
					AddNode(nav, tnew);
				} while (nav.MoveToNextAttribute());
				// From an attribute, MoveToParent returns to the owning element so the child walk
				// starts from the right place.
				nav.MoveToParent();
			}
			if(nav.HasChildren) {
				nav.MoveToFirstChild();
				do {
					AddNodeAndChildren(nav, tnew);
				} while (nav.MoveToNext());
				nav.MoveToParent();
			}
		}
		/// <summary>
		/// Reports whether an element shares its local name and namespace with any sibling, and
		/// gives its 1-based position among them. Among siblings item, note, item, item, the last
		/// item has two earlier matches, so index is 3 and the result is true.
		/// </summary>
		private static bool IsMultipleNode(XPathNavigator nav, out int index) {
			XPathNavigator nav1 = nav.Clone();
			int i = 1;
			bool there_is = false;
			// Other node kinds are stepped over too, but a text or comment node cannot match an
			// element's non-empty local name.
			while(nav1.MoveToPrevious()) {
				if(nav1.LocalName == nav.LocalName &&
					nav1.NamespaceURI == nav.NamespaceURI) {
					there_is = true;
					i++;
				}
			}
			// Following siblings are only scanned when no earlier match was found; the first of
			// several items has index 1 but is still marked repeated.
			if(!there_is) {
				nav1 = nav.Clone();
				while(nav1.MoveToNext()) {
					if(nav1.LocalName == nav.LocalName &&
						nav1.NamespaceURI == nav.NamespaceURI)
						there_is = true;
				}
			}
			index = i;
			return there_is;
		}
		/// <summary>
		/// Builds the tree label and image for one node and returns the new tree node, or null for
		/// node types not listed, such as whitespace.
		/// </summary>
		private TreeNode AddNode(XPathNavigator nav, TreeNode tnode) {
			string text = null;
			TreeNode tnew = null;
			// A null parent places the node at the top level of the tree, as for each query
			// result.
			TreeNodeCollection children = tnode==null?XmlView.Nodes:tnode.Nodes;
			switch(nav.NodeType) {
				case XPathNodeType.Root:
				case XPathNodeType.Element:
					NodeData nodedat = new NodeData(nav.NodeType);
					// Index is filled through the out argument and later used for the [n] step in
					// paths.
					nodedat.IsMultiple = IsMultipleNode(nav, out nodedat.Index);
					int imageindex = nodedat.IsMultiple?2:1;

					string qualifiedName;
					// Elements are labelled with the generated prefix from nsHash, not the
					// document's own prefix, so labels match the prefixes accepted by
					// ExecuteExpression.
					if(nav.NamespaceURI != null && nav.NamespaceURI != "") {
						string prefix = (string)nsHash[nav.NamespaceURI];
						qualifiedName = prefix + ":" + nav.LocalName;
					}
					else
						qualifiedName = nav.LocalName;

					children.Add(tnew = new TreeNode(qualifiedName, imageindex, imageindex));
					tnew.Tag = nodedat;
					break;
				case XPathNodeType.Attribute:
					string attrname = nav.Name;
					// Attributes keep their own qualified name unless their namespace also appears
					// on an element.
					if(nav.NamespaceURI != "" && nsHash.Contains(nav.NamespaceURI))
						attrname = nsHash[nav.NamespaceURI] + ":" + nav.LocalName;
					text = string.Format("{0}={1}", attrname, nav.Value);
					children.Add(tnew = new TreeNode(text, 0, 0));
					tnew.Tag = new NodeData(nav.NodeType);
					break;
				case XPathNodeType.Text:
					text = nav.Value;
					// Long text is cut to 128 characters plus "..." for display only; paths use
					// "text()", not this label.
					if(text.Length > 128)
						text = text.Substring(0, 128) + "...";
					children.Add(tnew = new TreeNode(text, 5, 5));
					tnew.Tag = new NodeData(nav.NodeType);
					break;
				// Comments and processing instructions get no Tag, so they are never checked into
				// a table or shown as paths.
				case XPathNodeType.Comment:
					text = string.Format("<!--{0}-->", nav.Value);
					children.Add(tnew = new TreeNode(text, 6, 6));
					break;
				case XPathNodeType.ProcessingInstruction:
					text = string.Format("<?{0} {1}?>", nav.Name, nav.Value);
					children.Add(tnew = new TreeNode(text, 7, 7));
					break;
			}
			return tnew;
		}

		/// <summary>
		/// Nodes without a Tag leave the previous path in the box.
		/// </summary>
		private void XmlView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e) {
			if(e.Node.Tag != null)
				selectedXPath.Text = ComputeXPathForNode(e.Node, null);
		}

		/// <summary>
		/// Builds the path by prepending one step per tree level until it reaches a node with no
		/// parent or no Tag. Tree roots are query results, so the path starts there, not at the
		/// document root. A variable replaces the position: "/list/item[$v]" instead of
		/// "/list/item[2]".
		/// </summary>
		private string ComputeXPathForNode(TreeNode node, StringBuilder str) {
			// The Tag is assumed set; callers stop before reaching an untagged node.
			NodeData dat = (NodeData)node.Tag;

			if(str == null)
				str = new StringBuilder();

			string nodename = null;
			switch(dat.NodeType) {
				case XPathNodeType.Element:
					nodename = node.Text;
					if(dat.Variable != null)
						nodename += "[$" + dat.Variable + "]";
					else
						if(dat.IsMultiple)
						nodename += "[" + dat.Index + "]";
						break;
				case XPathNodeType.Attribute:
					// The label is "name=value" from AddNode, and a name cannot contain '=', so
					// the first '=' ends the name: "id=7" becomes "@id".
					nodename = "@" + node.Text.Substring(0, node.Text.IndexOf('='));
					break;
				case XPathNodeType.Text:
					nodename = "text()";
					break;
			}

			TreeNode parent = node.Parent;
			// Steps are prepended because the walk goes from the node up toward the tree root.
			str.Insert(0, "/" + nodename);

			if(parent != null && parent.Tag!=null)
				return ComputeXPathForNode(parent, str);

			return str.ToString();
		}
		private string ComputeXPathForNode(XPathNavigator nav, StringBuilder str) {
			string nodename;
			int index = 1;
			if(str == null) {
				str = new StringBuilder();
				nav = nav.Clone();
			}
			if(nav.NodeType != XPathNodeType.Text) {
				string localName = nav.LocalName;
				string prefix;
				if(nav.NamespaceURI != null && nav.NamespaceURI != "") {
					prefix = (string)nsHash[nav.NamespaceURI];
					nodename = prefix + ":" + localName;
				}
				else
					nodename = localName;
				if(nav.NodeType == XPathNodeType.Element) {
					XPathNavigator nav1 = nav.Clone();
					while(nav1.MoveToPrevious()) {
						if(nav1.LocalName == nav.LocalName &&
							nav1.NamespaceURI == nav.NamespaceURI)
							index++;
					}
					nodename += "[" + index + "]";
				}
				else if(nav.NodeType == XPathNodeType.Attribute)
					nodename = nodename.Insert(0, "@");
			} else
				nodename = "text()";

			if(!nav.MoveToParent() )
				return str.ToString();

			str.Insert(0, "/" + nodename);
			return ComputeXPathForNode(nav, str);
		}
		/// <summary>
		/// Enter loads the typed path without opening the dialog.
		/// </summary>
		private void Source_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
			if(e.KeyChar =='\r')
				LoadDocument(Source.Text);
		}

		/// <summary>
		/// Parses the file, rebuilds nsHash and the namespace list, and stores a navigator for
		/// later queries; the tree itself is not cleared here. Any failure is shown in a message
		/// box and the previous Navigator is kept, since it is assigned last.
		/// </summary>
		public void LoadDocument(string fileName) {
			try {
				XmlDocument xdoc = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched.
				xdoc.XmlResolver = null;
				xdoc.Load(fileName);
				CreateNsHash(xdoc);

				namespaces.Items.Clear();
				foreach(DictionaryEntry nsentry in nsHash) {
					string[] nsdata = new string[2];
					nsdata[0] = nsentry.Value.ToString();
					nsdata[1] = nsentry.Key.ToString();
					ListViewItem nsitem = new ListViewItem(nsdata);
					namespaces.Items.Add(nsitem);
				}
				this.Navigator = xdoc.CreateNavigator();
			} catch (Exception e) {
				MessageBox.Show(e.Message);
			}
		}
		/// <summary>
		/// Runs the expression and replaces the tree with one top-level node per result. Prefixes
		/// in the expression must be the generated ones shown in the namespace list, for example
		/// "default:item", since those are the only ones registered. Errors, including a call
		/// before any document is loaded, are shown in a message box.
		/// </summary>
		public void ExecuteExpression(string expression) {
			try {
				Navigator.MoveToRoot();
				Navigator.MoveToFirstChild();
				bool empty = false;
				// Moves to the document element so relative expressions are evaluated from it;
				// absolute ones still start at the root.
				while(Navigator.NodeType != XPathNodeType.Element) {
					if(!Navigator.MoveToNext()) {
						empty = true;
						break;
					}
				}
				if(empty) {
					XmlView.Nodes.Clear();
					return;
				}

				// Maps each generated prefix back to its URI, the reverse of nsHash.
				XmlNamespaceManager resolver = new XmlNamespaceManager(new NameTable());
				foreach(DictionaryEntry nsentry in nsHash)
					resolver.AddNamespace((string)nsentry.Value, (string)nsentry.Key);

				XPathExpression query = Navigator.Compile(expression);
				query.SetContext(resolver);
				XPathNodeIterator nodeset = Navigator.Select(query);
				XmlView.BeginUpdate();
				XmlView.Nodes.Clear();
				// Each result is expanded with all its attributes and descendants, so a query
				// returning the document element loads the whole document.
				while(nodeset.MoveNext())
					AddNodeAndChildren(nodeset.Current, null);
				XmlView.EndUpdate();
			}catch(Exception e) {
				MessageBox.Show(e.ToString());
			}
		}

		/// <summary>
		/// Enables the menu only for element nodes under the mouse, and selects that node because
		/// every menu handler acts on XmlView.SelectedNode.
		/// </summary>
		private void treeMenu_Popup(object sender, System.EventArgs e) {
			TreeNode nd = XmlView.GetNodeAt(XmlView.PointToClient(MousePosition));
			if(nd == null) {
				foreach(MenuItem item in treeMenu.MenuItems)
					item.Enabled = false;
				return;
			}
			NodeData dat = (NodeData)nd.Tag;
			if(dat == null || dat.NodeType!=XPathNodeType.Element) {
				foreach(MenuItem item in treeMenu.MenuItems)
					item.Enabled = false;
				return;
			}

			foreach(MenuItem item in treeMenu.MenuItems)
				item.Enabled = true;

			XmlView.SelectedNode = nd;
			treeMenu.MenuItems[0].Enabled = true;
			// Assign and Delete share the menu; only the one that fits the node's current state is
			// visible.
			if(dat.Variable != null) {
				deleteMenuItem.Visible = true;
				assignMenuItem.Visible = false;
			} else {
				assignMenuItem.Visible=true;
				deleteMenuItem.Visible = false;
			}
		}

		/// <summary>
		/// Suggests a name from the element's label without prefix, "a:item" giving "item", then
		/// "item1" and so on. The dialog reopens while the typed name is already used by another
		/// node; Cancel ends without change.
		/// </summary>
		private void assignMenuItem_Click(object sender, System.EventArgs e) {
			VariableNameDialog dlg = new VariableNameDialog();
			string suggested = XmlView.SelectedNode.Text;
			int pos = suggested.LastIndexOf(':');
			if(pos != -1)
				suggested = suggested.Substring(pos+1);
			// The counter advances even when the user cancels or types another name.
			suggested = GetNumberedName(variableHash, suggested);
			dlg.VariableName.Text = suggested;
			DialogResult result;
			string name;
			do {
				result = dlg.ShowDialog();
			name = dlg.VariableName.Text;
			} while((result == DialogResult.OK) && variableExists.Contains(name));
			if(result == DialogResult.OK) {
				NodeData dat = (NodeData)XmlView.SelectedNode.Tag;
				if(dat.Variable != null)
					variableExists.Remove(dat.Variable);

				dat.Variable = name;
				variableExists.Add(name, null);
				// Shifts the image by 2, so a single element goes from 1 to 3 and a repeated one
				// from 2 to 4; deleting shifts back.
				XmlView.SelectedNode.ImageIndex += 2;
				XmlView.SelectedNode.SelectedImageIndex += 2;
				selectedXPath.Text = ComputeXPathForNode(XmlView.SelectedNode, null);
			}
		}
		/// <summary>
		/// Frees the variable name for reuse and restores the numeric position in the path.
		/// </summary>
		private void deleteMenuItem_Click(object sender, System.EventArgs e) {
			NodeData dat = (NodeData)XmlView.SelectedNode.Tag;
			if(dat.Variable != null) {
				variableExists.Remove(dat.Variable);
				dat.Variable = null;
				XmlView.SelectedNode.ImageIndex -= 2;
				XmlView.SelectedNode.SelectedImageIndex -= 2;
				selectedXPath.Text = ComputeXPathForNode(XmlView.SelectedNode, null);
			}
		}

		/// <summary>
		/// Expands and checks the selected node and every node below it.
		/// </summary>
		private void selectMenuItem_Click(object sender, System.EventArgs e) {
			XmlView.BeginUpdate();
			TreeNode root = XmlView.SelectedNode;
			root.ExpandAll();
			CheckSubtree(root, true);
			XmlView.SelectedNode.EnsureVisible();
			XmlView.EndUpdate();
		}

		/// <summary>
		/// Sets the check state on root and all its descendants, depth first.
		/// </summary>
		private void CheckSubtree(TreeNode root, bool isChecked) {
			root.Checked = isChecked;
			for(TreeNode node = root.FirstNode; node != null; node = node.NextNode)
				CheckSubtree(node, isChecked);
		}
		/// <summary>
		/// Only childless nodes change; nodes that have children keep their state.
		/// </summary>
		private void CheckLeaves(TreeNode root, bool isChecked) {
			if(root.FirstNode == null)
				root.Checked = isChecked;
			else
				for(TreeNode node = root.FirstNode; node != null; node = node.NextNode)
					CheckLeaves(node, isChecked);
		}

		private void unselectMenuItem_Click(object sender, System.EventArgs e) {
			XmlView.BeginUpdate();
			TreeNode root = XmlView.SelectedNode;
			root.ExpandAll();
			CheckSubtree(root, false);
			XmlView.SelectedNode.EnsureVisible();
			XmlView.EndUpdate();
		}

		private void leafMenuItem_Click(object sender, System.EventArgs e) {
			XmlView.BeginUpdate();
			TreeNode root = XmlView.SelectedNode;
			root.ExpandAll();
			CheckLeaves(root, true);
			XmlView.SelectedNode.EnsureVisible();
			XmlView.EndUpdate();
		}

		/// <summary>
		/// Builds the whole WordML document as a string. root is the list element whose repetitions
		/// become table rows, and the checked nodes below it become the columns. root must have at
		/// least one child, since its first child is read without a null test.
		/// </summary>
		public string CreateTable(TreeNode root, string listID) {
			NodeData rootdat = (NodeData)root.Tag;
			StringWriter sw = new StringWriter();
			XmlWriter writer = new XmlTextWriter(sw);
			// The prologue is raw text, so the writer never sees the root element open; it is
			// closed with raw text at the end.
			writer.WriteRaw(prologue);
			writer.WriteStartElement("w", "body", "http://schemas.microsoft.com/office/word/2003/wordml");
			writer.WriteStartElement("wx", "sect", "http://schemas.microsoft.com/office/word/2003/auxHint");
			writer.WriteStartElement("ns0", "List", "http://tempuri.org/ListSchema.xsd");
			writer.WriteAttributeString("documentID", listID);
			StringBuilder sb = new StringBuilder();
			// Passing a builder makes the path reach up to the tree root like any other call.
			ComputeXPathForNode(root,sb);
			// Drops the trailing predicate so the list path matches every repetition, not just
			// one: "/list/item[2]" or "/list/item[$v]" becomes "/list/item". The scan never
			// tests index 0, which holds the leading '/'.
			if(sb[sb.Length-1] == ']') {
				int i;
				for(i=sb.Length-2; i != 0; i--)
					if(sb[i] == '[') {
					sb.Length = i;
					break;
					}
			}
			string xpathForListNode = sb.ToString();
			writer.WriteAttributeString("xpath", xpathForListNode);
			// Lists every namespace as "xmlns:prefix=uri " with a trailing space, in the hash
			// table's order, so the stored paths can be resolved with the same generated prefixes.
			StringBuilder ns = new StringBuilder();
			foreach(DictionaryEntry nsentry in nsHash) {
				if(nsentry.Value != null)
					ns.Append("xmlns:" + nsentry.Value + "=");
				else
					ns.Append("xmlns=" + nsentry.Value);
				ns.Append(nsentry.Key + " ");
			}
			writer.WriteAttributeString("xpathContext", ns.ToString());
			writer.WriteStartElement("w", "tbl", "http://schemas.microsoft.com/office/word/2003/wordml");
			ArrayList nodes = new ArrayList();
			// Header cells come from the checked nodes. A text node is labelled by its parent's
			// name and an attribute by its name, with any prefix cut off after the last ':'.
			AddFirstLevelChecked(root.FirstNode, nodes);
			writer.WriteStartElement("w", "tr", "http://schemas.microsoft.com/office/word/2003/wordml");
			// Builds the header row: one cell per checked node, holding the label text only.
			foreach(TreeNode anode in nodes) {
				NodeData nodedat = (NodeData)anode.Tag;
				string text;
				if(nodedat.NodeType == XPathNodeType.Text) {
					text = anode.Parent.Text;
				}
				else
					text = anode.Text;
				if(nodedat.NodeType == XPathNodeType.Attribute)
					text = text.Substring(0, text.IndexOf('='));

				int p = text.LastIndexOf(':');
				if(p!=-1)
					text = text.Substring(p + 1);

				writer.WriteStartElement("w", "tc", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteStartElement("w", "p", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteStartElement("w", "r", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteElementString("t", "http://schemas.microsoft.com/office/word/2003/wordml", text);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteStartElement("ns0", "ListRow", "http://tempuri.org/ListSchema.xsd");
			writer.WriteStartElement("w", "tr", "http://schemas.microsoft.com/office/word/2003/wordml");
			// The caller's variable is saved so the temporary "row1" can be swapped in and out.
			string rootvar = rootdat.Variable;
			// While the row cells are written, the list element's step reads "[$row1]", so each
			// cell path looks like "/list/item[$row1]/title/text()". The user's own variable is
			// put back afterwards.
			rootdat.Variable = "row1";
			foreach(TreeNode anode in nodes) {
				NodeData nodedat = (NodeData)anode.Tag;
				string text;
				if(nodedat.NodeType == XPathNodeType.Text) {
					text = anode.Parent.Text;
				}
				else	
					text = anode.Text;
				if(nodedat.NodeType == XPathNodeType.Attribute)
					text = text.Substring(0, text.IndexOf('='));

				int p = text.LastIndexOf(':');
				if(p!=-1)
					text = text.Substring(p + 1);

				writer.WriteStartElement("ns0", "ListItem", "http://tempuri.org/ListSchema.xsd");
				// The mapping is the node's path, computed while the list step reads [$row1]; the
				// visible text of the cell is the same label as in the header.
				writer.WriteAttributeString("xpath", ComputeXPathForNode(anode, null));
				writer.WriteStartElement("w", "tc", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteStartElement("w", "p", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteStartElement("w", "r", "http://schemas.microsoft.com/office/word/2003/wordml");
				writer.WriteElementString("t", "http://schemas.microsoft.com/office/word/2003/wordml", text);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			rootdat.Variable = rootvar;
			// These six calls close, innermost first, the row, ListRow, table, List, section and
			// body.
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteRaw("</w:wordDocument>");
			writer.Flush();
			sw.Close();
			// Flushing first makes sure all buffered output is in the StringWriter before it is
			// read.
			return sw.GetStringBuilder().ToString();
		}
		/// <summary>
		/// Collects, in document order, the topmost checked nodes among node, its following
		/// siblings and their descendants. The children of a checked node are not visited, and
		/// comments and processing instructions, which have no Tag, are not collected.
		/// </summary>
		private void AddFirstLevelChecked(TreeNode node, ArrayList resultList) {
			// A checked node ends the descent, so checking both an element and its text yields one
			// column, the element.
			if(node.Checked && node.Tag != null)
				resultList.Add(node);
			else if(node.FirstNode != null)
				AddFirstLevelChecked(node.FirstNode, resultList);
			// Siblings are visited after the node's own subtree, which keeps document order.
			if(node.NextNode != null)
				AddFirstLevelChecked(node.NextNode, resultList);
		}

		/// <summary>
		/// Keeps focus in the tree and shows an error when a tree exists but no tagged node is
		/// checked; an empty tree passes.
		/// </summary>
		private void XmlView_Validating(object sender, System.ComponentModel.CancelEventArgs e) {
			ArrayList nodes = new ArrayList();
			errorProvider.SetError(XmlView, null);
			if(XmlView.Nodes.Count == 0)
				return;
			// Scanning the first root already covers all later roots, since AddFirstLevelChecked
			// follows siblings.
			foreach(TreeNode node in XmlView.Nodes) {
				AddFirstLevelChecked(node, nodes);
				if(nodes.Count!=0) {
					break;
				}
			}
			if(nodes.Count==0) {
				errorProvider.SetError(XmlView, "At least one leaf (text or attribute) node must be checked");
				e.Cancel = true;
				}
		}

		/// <summary>
		/// Moves focus to the tree after a check, so leaving the tree afterwards raises Validating.
		/// </summary>
		private void XmlView_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e) {
			XmlView.Focus();
		}
		/// <summary>
		/// Per-node data kept in a tree node's Tag and used to build path steps.
		/// </summary>
		private class NodeData {
			/// <summary>
			/// Null when no variable is bound; otherwise the step is written as [$name] instead of
			/// a position.
			/// </summary>
			public string Variable = null;
			/// <summary>
			/// 1-based position among same-named siblings, set by IsMultipleNode.
			/// </summary>
			public int Index = 1;
			/// <summary>
			/// When false and no variable is set, the element step has no predicate.
			/// </summary>
			public bool IsMultiple = false;
			public XPathNodeType NodeType;
			public NodeData(XPathNodeType nodeType) {
				this.NodeType = nodeType;
			}
		}
	}
}
