/*
 * Fills list markup in a Word document from an XPath data source. The public InsertXml finds the
 * ls:List elements that carry a given documentID and copies each one's XML into an XmlDocument.
 * The private recursive InsertXml then sizes its ls:ListRow elements to the number of data matches
 * and fills each ls:ListItem from an XPath expression. The filled copy then replaces the list in
 * Word. Row numbers reach the expressions as $row1, $row2 and so on through an XPathContext, and
 * an emptied list keeps its row template in chunked attributes encoded by Compressor.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Microsoft.Office.Interop.Word;

using System.Globalization;

using System.Windows.Forms;

namespace WordXmlInsert
{
    public sealed class RunTime
    {
        /// <summary>
        /// Passed for optional COM arguments that are left out.
        /// </summary>
        static object missing = System.Type.Missing;
        /// <summary>
        /// Largest number of characters written into one attribute by SetMultiAttributeValue;
        /// longer values spill into further numbered attributes.
        /// </summary>
        static int maxAttrSize = 8000;
        /// <summary>
        /// Shared result of SelectFirstLevelNodes when nothing matches; callers only read it, and
        /// anything added to it would appear in every later empty result.
        /// </summary>
        static System.Collections.ArrayList emptyList = new System.Collections.ArrayList();

        public RunTime()
        {
        }

        /// <summary>
        /// Namespace of the list elements, bound to the ls prefix in every query.
        /// </summary>
        public const string MyNamespace = "http://tempuri.org/ListSchema.xsd";

        /// <summary>
        /// Turns "name=value" tokens separated by spaces or tabs into parameters: "var1=1
        /// var2=London" gives var1 as the double 1 and var2 as the string "London". Only the first
        /// '=' splits, so "a=b=c" gives a the value "b=c". A token without '=' throws
        /// ArgumentException, and that includes the empty token two adjacent separators produce;
        /// null text yields an empty list.
        /// </summary>
        public static XsltArgumentList GetVariableReplacements(string contextText)
        {
            XsltArgumentList variables = new XsltArgumentList();
            if (contextText != null)
            {
                string[] pairs = contextText.Split(" \t".ToCharArray());
                foreach (string variable in pairs)
                {
                    int eq = variable.IndexOf('=');
                    if (eq == -1) throw new ArgumentException("Context should be a list of name-value pairs, for example \"var1=1 var2=London\".", "context");
                    string name = variable.Substring(0, eq);
                    string valueString = variable.Substring(eq + 1);
                    double value;
                    // Invariant culture makes "1.5" parse the same on any locale; NumberStyles.Any
                    // also accepts forms such as "1,000" as numbers.
                    if (double.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                        variables.AddParam(name, "", value);
                    else
                        variables.AddParam(name, "", valueString);
                }
            }
            return variables;
        }

        public static void InsertXml(IXPathNavigable dataDocument, Document thisDocument, string id)
        {
            // Starts with no caller variables; the recursive fill still adds the $rowN variables
            // to this list.
            XsltArgumentList variables = new XsltArgumentList();
            InsertXml(dataDocument, thisDocument, id, variables);
        }

        public static void InsertXml(IXPathNavigable dataDocument, Document thisDocument, string id, XsltArgumentList variables)
        {
            // Searches from the document's first XML element for every ls:List whose documentID
            // equals id. Each match is filled with the same variables object, so the row variables
            // set while filling one list remain in it afterwards.
            XMLNodes nodes = thisDocument.XMLNodes[1].SelectNodes("//ls:List[@documentID='" + id + "']", "xmlns:ls='" + MyNamespace + "'", true);
            foreach (XMLNode listNode in nodes)
                InsertXml(dataDocument, listNode, variables);
        }

        /// <summary>
        /// Reads the list's namespace declarations, takes its XML, fills a copy and writes that
        /// copy back over the list's range. Any exception is shown in a message box and the method
        /// returns normally.
        /// </summary>
        public static void InsertXml(IXPathNavigable dataDocument, XMLNode listNode, XsltArgumentList variables)
        {
            try
            {
                XPathContext dataContext = new XPathContext(variables);

                string xpathContext = GetAttributeValue(listNode, "xpathContext");

                if (xpathContext != null)
                {
                    // Tokens look like "xmlns:d=urn:x". The first six characters are dropped to
                    // get the prefix, and the text after the first '=' up to any next '=' becomes
                    // the namespace, so the data expressions can use that prefix.
                    string[] declarations = xpathContext.Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (string declaration in declarations)
                    {
                        string[] def = declaration.Split("=".ToCharArray());
                        def[0] = def[0].Substring("xmlns:".Length);
                        dataContext.AddNamespace(def[0], def[1]);
                    }
                }

                Document thisDocument = listNode.Range.Document;

                string listXml;
                // Only when the list has no text and XML tags are hidden (0) are the tags switched
                // on (-1) around get_XML and hidden again afterwards; otherwise the XML is read
                // with the view as it stands.
                if (listNode.Text == null || listNode.Text.Length == 0)
                    if (thisDocument.ActiveWindow.View.ShowXMLMarkup == 0)
                    {
                        thisDocument.ActiveWindow.View.ShowXMLMarkup = -1;
                        listXml = listNode.get_XML(false);
                        thisDocument.ActiveWindow.View.ShowXMLMarkup = 0;
                    }
                    else
                        listXml = listNode.get_XML(false);
                else
                    listXml = listNode.get_XML(false);

                XmlDocument newDataDoc = new XmlDocument();
                newDataDoc.LoadXml(listXml);
                XmlNamespaceManager manager = new XmlNamespaceManager(newDataDoc.NameTable);
                manager.AddNamespace("ls", MyNamespace);
                manager.AddNamespace("w", "http://schemas.microsoft.com/office/word/2003/wordml");
                // The fill starts at level 1, so top-level rows are numbered in $row1; the w
                // prefix is registered beside ls for the queries on this copy.
                InsertXml(dataDocument, (XmlElement)newDataDoc.SelectSingleNode("//ls:List", manager), 1, dataContext, manager);

                Range range = listNode.Range;
                range.Select();

                // With a table in the list range, TypeBackspace deletes the selection. If the XML
                // element around the cursor differs afterwards, the insertion point moves to the
                // start of the element that enclosed the selection before. Without a table, the
                // enclosing XML element is deleted and the range is kept.
                if (listNode.Range.Tables.Count != 0)
                {
                    XMLNode parent1 = thisDocument.Application.Selection.XMLParentNode;
                    thisDocument.Application.Selection.TypeBackspace();
                    XMLNode parent2 = thisDocument.Application.Selection.XMLParentNode;
                    if (parent1 != null)
                        if (parent2.BaseName != parent1.BaseName || parent2.NamespaceURI != parent1.NamespaceURI)
                        {
                            object saveStart = parent1.Range.Start;
                            range = thisDocument.Range(ref saveStart, ref saveStart);
                        }
                }
                else
                    range.XMLParentNode.Delete();

                // The whole filled copy is inserted, so attributes that ResizeList wrote, such as
                // the savedContent chunks, return to Word together with the rows.
                range.InsertXML(newDataDoc.OuterXml, ref missing);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return;
            }
        }

        /// <summary>
        /// The list's xpath attribute is evaluated against the data root to count matches, the list
        /// is resized to that many rows, and each first-level row is numbered in "row"+level before
        /// its items are filled. Item expressions are also evaluated from the data root, not from a
        /// matched node, so each must pick its row through the variable, for example
        /// /orders/order[$row1]/id.
        /// </summary>
        private static void InsertXml(IXPathNavigable dataDocument, XmlElement listNode, int level, XPathContext dataContext, XmlNamespaceManager docManager)
        {
            try
            {
                XPathNavigator navigator = dataDocument.CreateNavigator();

                string xpathAttrValue = GetAttributeValue(listNode, "xpath");
                XPathExpression xpath = navigator.Compile(xpathAttrValue);
                xpath.SetContext(dataContext);
                XPathNodeIterator listIter = navigator.Select(xpath);
                // Only the match count is used; the matched nodes themselves are not visited.
                ResizeList(listNode, listIter.Count, docManager);

                int rowIter = 0;
                string separatorAfter = null;
                string separatorAfterLast = null;
                string separatorAfterPenultimate = null;
                bool separators = false;
                System.Collections.ArrayList listRows = SelectFirstLevelNodes(listNode, ".//ls:ListRow", docManager);
                string rowName = "row" + level;
                foreach (XmlNode row in listRows)
                {
                    // Numbers are 1-based to match XPath positions; SetVariable replaces the
                    // previous row's value.
                    dataContext.SetVariable(rowName, rowIter + 1);
                    if (rowIter == 0)
                    {
                        separatorAfter = GetAttributeValue(row, "separatorAfter");
                        separatorAfterPenultimate = GetAttributeValue(row, "separatorAfterPenultimate");
                        separatorAfterLast = GetAttributeValue(row, "separatorAfterLast");
                        separators = separatorAfter != null || separatorAfterPenultimate != null || separatorAfterLast != null;
                    }
                    if (separators)
                    {
                        // The separator text is searched only outside nested rows, so a nested
                        // list's separators are left to its own pass.
                        XmlNode node = SelectFirstLevelSingleNode(row, ".//ls:SeparatorAfter//text()", docManager);
                        string value;
                        if (rowIter == listRows.Count - 1)
                            value = separatorAfterLast;
                        else if (rowIter == listRows.Count - 2)
                            value = separatorAfterPenultimate;
                        else
                            value = separatorAfter;
                        // When no attribute applies to this position, the separator is cleared
                        // rather than keeping the template's text.
                        if (value != null)
                            node.Value = value;
                        else
                            node.Value = "";
                    }

                    // Items in nested rows are skipped here; they are reached when the nested list
                    // recurses.
                    foreach (XmlNode item in SelectFirstLevelNodes(row, ".//ls:ListItem", docManager))
                    {
                        if (GetAttribute(item, "xpath") != null)
                        {
                            string dataValue = item.Attributes["xpath"].Value;
                            // Wrapping the expression in string() makes Evaluate return a string
                            // whatever it selects: the first node's text for a node-set, and ""
                            // when nothing matches.
                            dataValue = "string(" + dataValue + ")";
                            XPathExpression xpath2 = navigator.Compile(dataValue);
                            xpath2.SetContext(dataContext);
                            string str = (string)navigator.Evaluate(xpath2);
                            string valueToInsert;
                            // An empty result is written as the literal text "<null>".
                            if (str.Length != 0)
                                valueToInsert = str;
                            else
                                valueToInsert = "<null>";
                            // Only the first first-level text node is kept, and it takes the whole
                            // value; every other text node in the item is removed.
                            System.Collections.ArrayList texts = SelectFirstLevelNodes(item, ".//text()", docManager);
                            bool first = true;
                            foreach (XmlNode text in texts)
                                if (first) first = false; else text.ParentNode.RemoveChild(text);
                            if (texts.Count == 0)
                                throw new Exception("All ListItem elements have to contain text");
                            ((XmlNode)texts[0]).Value = valueToInsert;
                        }
                        else
                        {
                            // An item without an xpath attribute may hold a nested list, which is
                            // filled one level deeper so that its rows use $row2, $row3 and so on,
                            // while the outer row variable keeps its current value.
                            XmlElement newList = (XmlElement)item.SelectSingleNode(".//ls:List", docManager);
                            if (newList != null)
                                InsertXml(dataDocument, newList, level + 1, dataContext, docManager);
                        }
                    }
                    rowIter++;
                }
            }
            catch (Exception)
            {
                // The public InsertXml shows the error and leaves the document's list as it was.
                throw;
            }
        }

        /// <summary>
        /// Gives the list exactly count first-level rows. With 5 rows and a count of 2, rows 3 to 5
        /// are removed; with 2 rows and a count of 5, three deep copies of the first row are
        /// appended to the end of its parent.
        /// </summary>
        private static void ResizeList(XmlElement listElement, int count, XmlNamespaceManager manager)
        {
            System.Collections.ArrayList rows = SelectFirstLevelNodes(listElement, ".//ls:ListRow", manager);
            if (count == rows.Count) return;

            // Emptying stores the list's inner XML in savedContent attributes and shows the
            // contentWhenEmpty text instead, or nothing. contentWhenEmpty is read through
            // GetMultiAttributeValue, so it must be stored in that same chunked, encoded form.
            if (count == 0)
            {
                bool first = true;

                foreach (XmlNode row in rows) if (first) first = false; else row.ParentNode.RemoveChild(row);  // Not the first one, remove so that we have 1 left to use as template later

                string xml = listElement.InnerXml;
                string ifEmpty = GetMultiAttributeValue(listElement, "contentWhenEmpty");
                foreach (XmlNode node in listElement.ChildNodes)
                    if (node.NodeType != XmlNodeType.Attribute)
                        listElement.RemoveChild(node);

                if (ifEmpty != null)
                    listElement.InnerXml = ifEmpty;
                else
                    listElement.InnerXml = "";
                SetMultiAttributeValue(listElement, "savedContent", xml);
            }
            else if (rows.Count > count)
            {
                // Rows from index count onward are removed through the first row's parent.
                XmlNode insertionPoint = ((XmlNode)rows[0]).ParentNode;
                for (int iter = count; iter < rows.Count; iter++)
                    insertionPoint.RemoveChild((XmlNode)rows[iter]);
            }
            else
            {
                XmlNode skeleton = null;
                int firstAdditional;
                // No rows means the list was emptied earlier. savedContent restores the one-row
                // template, which already counts as row 1, so copies start at index 1; when count
                // is 1, skeleton stays null and the loop makes no copies.
                if (rows.Count == 0)
                {
                    string skeletonXml = GetMultiAttributeValue(listElement, "savedContent");
                    listElement.InnerXml = skeletonXml;
                    if (count != 1)
                        skeleton = listElement.SelectSingleNode(".//ls:ListRow", manager);
                    firstAdditional = 1;
                }
                else
                {
                    firstAdditional = rows.Count;
                    skeleton = (XmlNode)rows[0];
                }
                // Copies go to the end of the template's parent, after any existing rows.
                for (int iter = firstAdditional; iter < count; iter++)
                    skeleton.ParentNode.AppendChild(skeleton.CloneNode(true));
            }
        }

        #region Helper functions

        /// <summary>
        /// A Word attribute matches by base name, and only when its namespace URI is null; null is
        /// returned when none matches.
        /// </summary>
        internal static XMLNode GetAttribute(XMLNode node, string name)
        {
            foreach (XMLNode attr in node.Attributes)
                if (attr.BaseName == name && attr.NamespaceURI == null)
                    return attr;
            return null;
        }

        /// <summary>
        /// XmlAttributeCollection looks the attribute up by qualified name and gives null when it
        /// is absent.
        /// </summary>
        internal static XmlAttribute GetAttribute(XmlNode node, string name)
        {
            return node.Attributes[name];
        }

        internal static string GetAttributeValue(XMLNode node, string name)
        {
            XMLNode attr = GetAttribute(node, name);
            return attr != null ? attr.NodeValue : null;
        }

        internal static string GetAttributeValue(XmlNode node, string name)
        {
            XmlAttribute attr = GetAttribute(node, name);
            return attr != null ? attr.Value : null;
        }

        /// <summary>
        /// Overwrites an existing attribute or adds a new one with no namespace.
        /// </summary>
        internal static void SetAttributeValue(XMLNode node, string name, string value)
        {
            XMLNode attr = GetAttribute(node, name);
            if (attr != null)
                attr.NodeValue = value;
            else
            {
                attr = node.Attributes.Add(name, "", ref missing);
                attr.NodeValue = value;
            }
        }

        internal static void SetAttributeValue(XmlNode node, string name, string value)
        {
            XmlAttribute attr = node.Attributes[name];
            if (attr != null)
                attr.Value = value;
            else
            {
                attr = node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));
                attr.Value = value;
            }
        }

        /// <summary>
        /// Encodes the value with Compressor.Compress and writes it in slices of maxAttrSize
        /// characters to name0, name1 and so on. 20000 characters give name0 and name1 with 8000
        /// each and name2 with 4000, while exactly 16000 give two full slices. Deleting name(i+1)
        /// breaks the chain the reader follows, so any older slices past it are ignored.
        /// </summary>
        internal static void SetMultiAttributeValue(XMLNode node, string name, string value)
        {
            int i = 0, stringPos = 0;
            string brokenValue = Compressor.Compress(value);
            for (; stringPos < brokenValue.Length - maxAttrSize; stringPos += maxAttrSize, i++)
                SetAttributeValue(node, name + i, brokenValue.Substring(stringPos, maxAttrSize));
            SetAttributeValue(node, name + i, brokenValue.Substring(stringPos));
            XMLNode unneededAttr = GetAttribute(node, name + (i + 1));
            if (unneededAttr != null)
                unneededAttr.Delete();
        }

        /// <summary>
        /// Same slicing as the Word overload, applied to an XmlNode.
        /// </summary>
        internal static void SetMultiAttributeValue(XmlNode node, string name, string value)
        {
            int i = 0, stringPos = 0;
            string brokenValue = Compressor.Compress(value);
            for (; stringPos < brokenValue.Length - maxAttrSize; stringPos += maxAttrSize, i++)
                SetAttributeValue(node, name + i, brokenValue.Substring(stringPos, maxAttrSize));
            SetAttributeValue(node, name + i, brokenValue.Substring(stringPos));
            XmlAttribute unneededAttr = GetAttribute(node, name + (i + 1));
            if (unneededAttr != null)
                unneededAttr.ParentNode.Attributes.Remove(unneededAttr);
        }

        /// <summary>
        /// Joins name0, name1 and so on up to the first missing index, then decodes the result.
        /// Slices that exist but are all empty give "", and a missing name0 gives null, which
        /// ResizeList treats as not set.
        /// </summary>
        internal static string GetMultiAttributeValue(XMLNode node, string name)
        {
            int i = 0;
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            string substr;
            for (; (substr = GetAttributeValue(node, name + i)) != null; i++)
                value.Append(substr);
            if (value.Length != 0) return Compressor.Decompress(value.ToString());
            else if (i != 0) return "";
            else return null;
        }

        /// <summary>
        /// Same reading as the Word overload, applied to an XmlNode.
        /// </summary>
        internal static string GetMultiAttributeValue(XmlNode node, string name)
        {
            int i = 0;
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            string substr;
            for (; (substr = GetAttributeValue(node, name + i)) != null; i++)
                value.Append(substr);
            if (value.Length != 0) return Compressor.Decompress(value.ToString());
            else if (i != 0) return "";
            else return null;
        }

        /// <summary>
        /// Keeps only the matches that belong to rootNode itself. Walking up from each match,
        /// meeting an element with rootNode's local name and namespace before rootNode puts the
        /// match in a nested list or row, so it is dropped. For an outer ls:List, ListRows inside
        /// an inner ls:List are excluded. The expressions passed are descendant paths, so every
        /// walk ends at rootNode or at such an element.
        /// </summary>
        private static System.Collections.ArrayList SelectFirstLevelNodes(XmlNode rootNode, string expression, XmlNamespaceManager manager)
        {
            XmlNodeList resultList = rootNode.SelectNodes(expression, manager);
            if (resultList.Count == 0) return emptyList;
            System.Collections.ArrayList filteredResults = new System.Collections.ArrayList(resultList.Count);
            foreach (XmlNode candidateNode in resultList)
            {
                XmlNode parent = candidateNode.ParentNode;
                for (; parent != rootNode; parent = parent.ParentNode)
                    if (parent.LocalName == rootNode.LocalName && parent.NamespaceURI == rootNode.NamespaceURI)
                        break;
                if (parent == rootNode)
                    filteredResults.Add(candidateNode);
            }
            return filteredResults;
        }

        /// <summary>
        /// Same filter as SelectFirstLevelNodes, returning the first kept match or null.
        /// </summary>
        private static System.Xml.XmlNode SelectFirstLevelSingleNode(XmlNode rootNode, string expression, XmlNamespaceManager manager)
        {
            XmlNodeList resultList = rootNode.SelectNodes(expression, manager);
            if (resultList.Count == 0) return null;
            foreach (XmlNode candidateNode in resultList)
            {
                XmlNode parent = candidateNode.ParentNode;
                for (; parent != rootNode; parent = parent.ParentNode)
                    if (parent.LocalName == rootNode.LocalName && parent.NamespaceURI == rootNode.NamespaceURI)
                        break;
                if (parent == rootNode)
                    return candidateNode;
            }
            return null;
        }

        /// <summary>
        /// Walks up from a Word XML node to the nearest ls:List ancestor, or returns null when
        /// there is none.
        /// </summary>
        internal static XMLNode GetListParent(XMLNode listRow)
        {
            XMLNode parent = listRow.ParentNode;
            for (; parent != null && (parent.BaseName != "List" || parent.NamespaceURI != MyNamespace); parent = parent.ParentNode) ;
            return parent;
        }

        #endregion
    }

}
