/*
 * Shows a fixed-size dialog with the program title and the version of its own assembly, closed
 * with OK.
 */
using System;
using System.Windows.Forms;

namespace RalveTec
{
	/// <summary>
	/// The About dialog: names the program.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblProgram;
		private System.Windows.Forms.Button btnOK;

		public About()
		{
			this.lblProgram = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblProgram
			// 
			this.lblProgram.Location = new System.Drawing.Point(12, 12);
			this.lblProgram.Name = "lblProgram";
			this.lblProgram.Size = new System.Drawing.Size(296, 48);
			// The version is read from the assembly that holds About, so it always matches that
			// assembly's version.
			this.lblProgram.Text = "Site Center Test Administrator\r\nVersion " + typeof(About).Assembly.GetName().Version;
			this.lblProgram.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			// OK sets the dialog result to OK, and as AcceptButton it also answers Enter, so
			// ShowDialog returns OK either way.
			this.btnOK.Location = new System.Drawing.Point(122, 68);
			this.btnOK.Name = "btnOK";
			this.btnOK.Text = "OK";
			// 
			// About
			// 
			this.AcceptButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(320, 100);
			this.Controls.Add(this.lblProgram);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			// Centers the dialog on its owner when it is shown with one.
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About";
			this.ResumeLayout(false);
		}
	}
}
