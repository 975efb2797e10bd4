/*
 * Lays out the Run Scripts dialog. Two grids bound to the RunScripts data set list masters and
 * scripts, each row with a Run checkbox, and a panel below holds the values a run needs. The value
 * controls are public so the caller can read them after OK.
 */
using System;
using System.Windows.Forms;

namespace RalveTec
{
	/// <summary>
	/// The Run Scripts dialog: the masters and scripts to tick, and the values that the Script
	/// message carries to each ticked master.
	/// </summary>
	public class RunScriptsForm : System.Windows.Forms.Form
	{
		public RalveTec.RunScripts runScripts;
		public System.Windows.Forms.TextBox txtBaseURL;
		public System.Windows.Forms.DateTimePicker dtpStart;
		public System.Windows.Forms.DateTimePicker dtpStop;
		public System.Windows.Forms.NumericUpDown nudRunners;
		public System.Windows.Forms.NumericUpDown nudRunCount;
		public System.Windows.Forms.NumericUpDown nudTimeout;
		public System.Windows.Forms.NumericUpDown nudErrors;
		public System.Windows.Forms.ComboBox cbLogLevel;
		private System.Windows.Forms.DataGrid dgMasters;
		private System.Windows.Forms.DataGrid dgScripts;
		private System.Windows.Forms.Panel panelValues;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public RunScriptsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Builds a grid style for one table: a two-state Run checkbox bound to Selected, a
		/// read-only Name and one read-only extra column, such as IPAddress headed Address for
		/// masters.
		/// </summary>
		private static DataGridTableStyle TableStyle(string table, string column, string header)
		{
			DataGridTableStyle style = new DataGridTableStyle();
			style.MappingName = table;
			DataGridBoolColumn selected = new DataGridBoolColumn();
			selected.MappingName = "Selected";
			selected.HeaderText = "Run";
			selected.AllowNull = false;
			selected.Width = 40;
			DataGridTextBoxColumn name = new DataGridTextBoxColumn();
			name.MappingName = "Name";
			name.HeaderText = "Name";
			name.ReadOnly = true;
			name.Width = 110;
			DataGridTextBoxColumn other = new DataGridTextBoxColumn();
			other.MappingName = column;
			other.HeaderText = header;
			other.ReadOnly = true;
			other.Width = 150;
			style.GridColumnStyles.AddRange(new DataGridColumnStyle[] {selected, name, other});
			return style;
		}

		/// <summary>
		/// Places a label and its control on a grid of 28-pixel rows and 250-pixel columns; for row
		/// 1, column 1 the label sits at (258, 38) and the control at (360, 36). Only row 0, column
		/// 0, the base URL box, is 380 wide; every other control is 130.
		/// </summary>
		private void AddValue(string label, Control control, int row, int column)
		{
			Label text = new Label();
			text.Text = label;
			text.Location = new System.Drawing.Point(8 + column * 250, 10 + row * 28);
			text.Size = new System.Drawing.Size(100, 20);
			control.Location = new System.Drawing.Point(110 + column * 250, 8 + row * 28);
			control.Size = new System.Drawing.Size(column == 0 && row == 0 ? 380 : 130, 20);
			panelValues.Controls.Add(text);
			panelValues.Controls.Add(control);
		}

		/// <summary>
		/// A spin box from 1 to maximum that starts at 1, so none of the counts can be zero.
		/// </summary>
		private static NumericUpDown Number(decimal maximum)
		{
			NumericUpDown number = new NumericUpDown();
			number.Minimum = 1;
			number.Maximum = maximum;
			number.Value = 1;
			return number;
		}

		private void InitializeComponent()
		{
			this.runScripts = new RalveTec.RunScripts();
			this.dgMasters = new System.Windows.Forms.DataGrid();
			this.dgScripts = new System.Windows.Forms.DataGrid();
			this.panelValues = new System.Windows.Forms.Panel();
			this.txtBaseURL = new System.Windows.Forms.TextBox();
			this.dtpStart = new System.Windows.Forms.DateTimePicker();
			this.dtpStop = new System.Windows.Forms.DateTimePicker();
			this.nudRunners = Number(10000);
			this.nudRunCount = Number(10000000);
			this.nudTimeout = Number(3600);
			this.nudErrors = Number(10000000);
			this.cbLogLevel = new System.Windows.Forms.ComboBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.runScripts)).BeginInit();
			this.SuspendLayout();
			// 
			// runScripts
			// 
			this.runScripts.DataSetName = "RunScripts";
			this.runScripts.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// dgMasters
			// 
			this.dgMasters.CaptionText = "Masters";
			this.dgMasters.DataMember = "Master";
			this.dgMasters.DataSource = this.runScripts;
			this.dgMasters.Location = new System.Drawing.Point(8, 8);
			this.dgMasters.Name = "dgMasters";
			this.dgMasters.Size = new System.Drawing.Size(328, 150);
			this.dgMasters.TableStyles.Add(TableStyle("Master", "IPAddress", "Address"));
			// 
			// dgScripts
			// 
			this.dgScripts.CaptionText = "Scripts";
			this.dgScripts.DataMember = "Script";
			this.dgScripts.DataSource = this.runScripts;
			this.dgScripts.Location = new System.Drawing.Point(344, 8);
			this.dgScripts.Name = "dgScripts";
			this.dgScripts.Size = new System.Drawing.Size(328, 150);
			this.dgScripts.TableStyles.Add(TableStyle("Script", "Description", "Description"));
			// 
			// values
			// 
			this.dtpStart.ShowCheckBox = true;
			this.dtpStart.Checked = false;
			this.dtpStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtpStart.CustomFormat = "yyyy-MM-dd HH:mm:ss";
			this.dtpStop.ShowCheckBox = true;
			this.dtpStop.Checked = false;
			this.dtpStop.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dtpStop.CustomFormat = "yyyy-MM-dd HH:mm:ss";
			this.cbLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbLogLevel.Items.AddRange(new object[] {
															"Off",
															"Severe",
															"Error",
															"Warning",
															"Information",
															"Trace",
															"Detailed Trace",
															"High Trace",
															"All"});
			this.panelValues.Location = new System.Drawing.Point(8, 166);
			this.panelValues.Size = new System.Drawing.Size(664, 150);
			AddValue("Base URL:", this.txtBaseURL, 0, 0);
			AddValue("Start time:", this.dtpStart, 1, 0);
			AddValue("Stop time:", this.dtpStop, 2, 0);
			AddValue("Log level:", this.cbLogLevel, 3, 0);
			AddValue("Runners:", this.nudRunners, 1, 1);
			AddValue("Run count:", this.nudRunCount, 2, 1);
			AddValue("Timeout (s):", this.nudTimeout, 3, 1);
			AddValue("Stop after errors:", this.nudErrors, 4, 1);
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(512, 324);
			this.btnOK.Name = "btnOK";
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(596, 324);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Text = "Cancel";
			// 
			// RunScriptsForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(680, 356);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.dgMasters, this.dgScripts, this.panelValues, this.btnOK, this.btnCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RunScriptsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Run Scripts";
			((System.ComponentModel.ISupportInitialize)(this.runScripts)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
