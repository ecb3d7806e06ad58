/*
 * Supplies variables and namespace prefixes to the XPath expressions RunTime compiles. Every $name
 * resolves to an XPathExtensionVariable that reads the current value from the wrapped
 * XsltArgumentList at evaluation time. Because of that, a value changed through SetVariable is
 * seen by the next evaluation. Custom functions are not supported.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Microsoft.Office.Interop.Word;

namespace WordXmlInsert
{
    internal class XPathContext : XsltContext
    {
        private XsltArgumentList argList;
        /// <summary>
        /// The argument list is held by reference, so SetVariable also changes the caller's list.
        /// </summary>
        public XPathContext(XsltArgumentList argList)
            : base(new NameTable())
        {
            this.argList = argList;
        }

        public XsltArgumentList ArgList
        {
            get { return argList; }
        }

        public void SetVariable(string name, object value)
        {
            // RemoveParam comes first because XsltArgumentList.AddParam rejects a name that is
            // already present.
            argList.RemoveParam(name, "");
            argList.AddParam(name, "", value);
        }

        public override string LookupNamespace(string prefix)
        {
            return base.LookupNamespace(base.NameTable.Get(prefix));
        }

        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] ArgTypes)
        {
            // Any function the engine asks this context to resolve throws, so expressions can use
            // only the functions the engine handles itself.
            throw new ApplicationException("ResolveFunction is not implemented.");
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            // The prefix is ignored; the variable is looked up by name alone when it is evaluated.
            return new XPathExtensionVariable(name);
        }

        public override int CompareDocument(string baseUri, string nextbaseUri)
        {
            throw new ApplicationException("CompareDocument is not implemented.");
        }

        /// <summary>
        /// Whitespace-only text in the data is kept for every node.
        /// </summary>
        public override bool PreserveWhitespace(XPathNavigator node)
        {
            return true;
        }

        public override bool Whitespace
        {
            get
            {
                return true;
            }
        }

        public class XPathExtensionVariable : IXsltContextVariable
        {
            private string m_VarName;

            public XPathExtensionVariable(string VarName)
            {
                m_VarName = VarName;
            }

            //Evaluates the variable and returns the result.
            public object Evaluate(XsltContext xsltContext)
            {
                XsltArgumentList context = ((XPathContext)xsltContext).ArgList;
                return context.GetParam(m_VarName, null);
            }

            //Whether the variable is local.
            public bool IsLocal
            {
                get { return false; }
            }

            //Whether the variable is a parameter.
            public bool IsParam
            {
                get { return false; }
            }

            //The type of the variable.
            public XPathResultType VariableType
            {
                get { return XPathResultType.Any; }
            }
        }
    }
}
