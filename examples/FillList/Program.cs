using System;
using System.Xml;
using Microsoft.Office.Interop.Word;
using WordXmlInsert;

namespace FillList {
	/// <summary>
	/// The host's part: FillList document.xml data.xml listID ["name=value ..."] fills the lists
	/// of the document (opened in the Word stand-in) and prints its first XML element.
	/// </summary>
	class Program {
		static void Main(string[] args) {
			Document document = new Document(args[0]);
			XmlDocument data = new XmlDocument();
			data.Load(args[1]);
			RunTime.InsertXml(data, document, args[2], RunTime.GetVariableReplacements(args.Length > 3 ? args[3] : null));
			Console.WriteLine(document.XMLNodes[1].get_XML(false));
		}
	}
}
