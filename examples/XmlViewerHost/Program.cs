/*
 * Docks an XmlBrowser along the top of a plain window and puts two rows of input below it. Execute
 * hands the query text to the browser. Create table asks for a target file and writes the string
 * the browser builds from the tree's selected node and the ID typed in the second box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using XmlViewer;

namespace XmlViewerHost {
	/// <summary>
	/// The host's part: a form with the XmlBrowser control, a query box and a table button.
	/// </summary>
	class Program {
		/// <summary>
		/// Windows Forms and its common dialogs, such as SaveFileDialog, need a single-threaded
		/// apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main() {
			Form form = new Form();
			form.Text = "XmlBrowser";
			form.ClientSize = new System.Drawing.Size(334, 535);
			XmlBrowser browser = new XmlBrowser();
			browser.Dock = DockStyle.Top;
			TextBox expression = new TextBox();
			expression.SetBounds(17, 460, 200, 20);
			expression.Text = "/*";
			Button execute = new Button();
			execute.SetBounds(223, 458, 95, 23);
			execute.Text = "Execute";
			// The text is read when the button is clicked, not when the handler is attached.
			execute.Click += delegate { browser.ExecuteExpression(expression.Text); };
			TextBox listID = new TextBox();
			listID.SetBounds(17, 495, 200, 20);
			listID.Text = "list1";
			Button create = new Button();
			create.SetBounds(223, 493, 95, 23);
			create.Text = "Create table";
			create.Click += delegate {
				SaveFileDialog dialog = new SaveFileDialog();
				dialog.Filter = "WordML files|*.xml";
				// If the user cancels, nothing is written.
				if(dialog.ShowDialog() == DialogResult.OK)
					File.WriteAllText(dialog.FileName, browser.CreateTable(browser.XmlView.SelectedNode, listID.Text));
			};
			form.Controls.AddRange(new Control[] { browser, expression, execute, listID, create });
			Application.Run(form);
		}
	}
}
