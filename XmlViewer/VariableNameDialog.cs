/*
 * A fixed-size form holding one text box and two buttons. Each button carries its own
 * DialogResult, so clicking it closes a modal showing with that result. The caller then reads the
 * typed name from the public VariableName box.
 */
using System.Windows.Forms;

namespace XmlViewer {
	/// <summary>
	/// Asks for a variable name; ShowDialog gives OK or Cancel.
	/// </summary>
	public class VariableNameDialog : System.Windows.Forms.Form {
		public System.Windows.Forms.TextBox VariableName = new TextBox();

		public VariableNameDialog() {
			Button ok = new Button();
			Button cancel = new Button();
			Text = "Variable Name";
			ClientSize = new System.Drawing.Size(260, 70);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			VariableName.SetBounds(10, 10, 240, 20);
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(94, 40, 75, 23);
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(175, 40, 75, 23);
			Controls.AddRange(new Control[] { VariableName, ok, cancel });
			// Enter acts as OK and Escape as Cancel, so the dialog closes from the keyboard.
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
