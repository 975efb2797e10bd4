/*
 * Runs the master side of the script runners: it loads config.xml, starts the shared logger, a
 * statistic update queue and a TCP server, then opens ScriptRunnerForm windows on request and
 * tracks them in the RunnersList dataset. TCPMessageProcessor gets its admins table, this form and
 * the update Queue through static fields, and UpdateStatisticProcessor reads from that same Queue.
 * The UpdateStatistic delegate is handed to both the queue manager and the server, so every
 * statistic change reaches UpdateStatistic, which edits the Script, Runner and Administrator rows.
 * Those static fields are set before the server starts. Closing tells each admin the master is
 * leaving, then stops the queue, the server and the logger, in that order.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.Xml;

using Cylarel.Server;
using Cylarel.Utilities;
using Cylarel.WinComponents;
using ScriptRunningEngine;
using static ScriptRunningEngine.Statistic;

namespace RALMEFENMaster
{
	/// <summary>
	/// Master form hosting script runners and collecting their statistic.
	/// </summary>
	public class RALMEFENMasterForm : System.Windows.Forms.Form
	{

		// Controls

		#region Controls

		private System.Windows.Forms.TabPage tpRunners;
		private System.Windows.Forms.TabPage tpAdmins;
		private System.Windows.Forms.TabPage tpConfig;
		private System.Windows.Forms.TabPage tpLog;
		private System.Windows.Forms.Panel panelScripts;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Panel panelRunners;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.DataGrid dgScripts;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.DataGrid dataGrid1;
		private System.Windows.Forms.TextBox txtLog;
		/// <summary>
		/// Dataset behind the Administrators tab; UpdateStatistic adds a row for each RegisterAdmin
		/// and deletes one for each UnregisterAdmin.
		/// </summary>
		private Administrators administrators;
		private System.Windows.Forms.DataGrid dgAdmins;
		private System.Windows.Forms.ToolBar tbConfiguration;
		private System.Windows.Forms.ToolBarButton tbbSaveConfig;
		private System.Windows.Forms.ImageList ilMain;

		private System.Windows.Forms.Panel panelValues;
		private System.Windows.Forms.NumericUpDown nudTCPServerPort;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Panel panelAdmins;
		/// <summary>
		/// Dataset edited on the Configuration tab; it is refilled from config.xml each time that
		/// tab is selected and written back by the save button.
		/// </summary>
		private Configuration configuration;
		private System.Windows.Forms.TabControl tcMain;
		private System.Windows.Forms.ComboBox cbLogLevel;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.DataGrid dgMastersConfig;
		private System.Windows.Forms.DataGridTableStyle dgtsAdmins;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn1;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn2;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn3;
		/// <summary>
		/// Holds the Master, Script and Runner tables; dgScripts binds to "Script" and dataGrid1 to
		/// the "Script.ScriptRunner" relation.
		/// </summary>
		private ScriptRunningEngine.RunnersList runnersList;
		private System.ComponentModel.IContainer components;

		#endregion

		// --------------------------------------------------------------------
		//		CLASS VARIABLES
		// --------------------------------------------------------------------


		#region Local variables

		private QueueManager				updateQueue;
		/// <summary>
		/// Started in the constructor and stopped in Closing; Load uses it to contact each admin
		/// listed in config.xml.
		/// </summary>
		public TCPServer					server;

		/// <summary>
		/// Maps a runner thread ID, as a string, to its ScriptRunnerForm; StopScriptRunners and
		/// ScriptRunnerFormClosed look runners up by that same string key.
		/// </summary>
		private Hashtable					runners;
		/// <summary>
		/// Shared with TCPMessageProcessor; Closing casts every value to TCPServer.Client, so only
		/// client objects may be stored here.
		/// </summary>
		private Hashtable					admins;

		XMLResourcesLoader					resources;

		/// <summary>
		/// Parent row of every Script row this form adds.
		/// </summary>
		static ScriptRunningEngine.RunnersList.MasterRow		masterRow;

		// --------------------------------------------------------------------

		#endregion

		// --------------------------------------------------------------------
		//		CONSTRUCTOR
		// --------------------------------------------------------------------


		#region Constructor

		public RALMEFENMasterForm()
		{

			// Required for Windows Form Designer support
			InitializeComponent();

			// Resolved against the base path that Main sets before constructing the form.
			resources = XMLResourcesLoader.getLoader("config.xml");

			// Initialize the Logger for Masters
			ArrayList listeners = new ArrayList();
			DefaultLogFormatter logFormatter = new DefaultLogFormatter("RALMEFENMaster.RALMEFENMaster", System.Reflection.Assembly.GetExecutingAssembly());

			// check if exists output directory, and create it if not
			if (!System.IO.Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\Log"))
			{
				System.IO.Directory.CreateDirectory(System.Windows.Forms.Application.StartupPath + "\\Log");
			}

			string logPath = System.Windows.Forms.Application.StartupPath + "\\Log\\RALMEFENMaster.log";
			// The stored integer is also what the Configuration tab shows and saves as the log
			// level combo box index.
			LogLevel level = LogLevel.GetLevel(resources.getIntegerValue("Common.LogLevel", LogLevel.INFORMATION.Value));

			FileLogListener fLogListener = new FileLogListener(logPath, level, logFormatter);
			listeners.Add(fLogListener);
			// Mirrors the file log into the text box on the Log tab, filtered at the same level.
			TextBoxLogListener tbLogListener = new TextBoxLogListener(this.txtLog, logFormatter, level);
			listeners.Add(tbLogListener);

			Logger.StartCommonLogger(listeners);
			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStarted");
			// end of logger initalization

			System.Net.ServicePointManager.DefaultConnectionLimit = 1000;

			// Initialize runners Hashtable
				
			runners = new Hashtable();
			//
			// Add the master line into Statistic database
			//
		
		
			masterRow = runnersList.Master.NewMasterRow();
			// The master row takes the host name and the first address that name resolves to.
			masterRow.Name = System.Net.Dns.GetHostName();
			masterRow.IPAddress = System.Net.Dns.Resolve(masterRow.Name).AddressList[0].ToString();
			masterRow.State = "Active";
			this.runnersList.Master.Rows.Add(masterRow);

			// Mono builds a related binding such as "Script.ScriptRunner" only while its parent
			// table has a row (it reads the parent's Current); once built, it follows the parent.
			RunnersList.ScriptRow bindingPrimer = runnersList.Script.AddScriptRow(masterRow, "", 0, 0, 0, 0, 0);
			this.BindingContext[runnersList, "Script.ScriptRunner"].ResumeBinding();
			// The placeholder row exists only for the call above; removing it leaves the Script
			// table empty while the built binding remains.
			runnersList.Script.RemoveScriptRow(bindingPrimer);

			// Initialize update Queue
		
			//
			// Define the update method witch ScriptRunner will call when sent UpdateStatistic signal
			//

			UpdateStatisticProcessor.UpdateStatisticDeligate updateStatistic = new UpdateStatisticProcessor.UpdateStatisticDeligate(this.UpdateStatistic);

			//
			// Initiate the update queue
			//
		
			UpdateStatisticProcessor.statisiticUpdates = new Queue();
			
			//
			// Define the update queue manager
			//
			
			Type updateProcessorType = Type.GetType("ScriptRunningEngine.UpdateStatisticProcessor,ScriptRunningEngine");

			this.updateQueue = new QueueManager(updateProcessorType, 1);
			this.updateQueue["UpdateStatistic"] = updateStatistic;
			this.updateQueue["MasterForm"] = this;
			// Started only after both named entries are set, so the processor never sees them
			// missing.
			this.updateQueue.Start();


			// Initialize admin IPs Queue
		
			admins = new Hashtable();
			// Static fields shared by every TCPMessageProcessor instance; they are assigned before
			// server.Start so the first message already finds them.
			TCPMessageProcessor.admins = this.admins;
			TCPMessageProcessor.master = this;
			// The TCP processors and the update processor share one Queue, so network updates flow
			// into the same stream as local ones.
			TCPMessageProcessor.statisiticUpdates = UpdateStatisticProcessor.statisiticUpdates;
			
			
			//
			// Define TCPServer
			//

			Type tcpClientProcessorType = Type.GetType("RALMEFENMaster.TCPMessageProcessor");
			// 5050 is the fallback port when config.xml does not provide one.
			int port = resources.getIntegerValue("TCPServer.Port", 5050);
			string localAddress = resources.getString("TCPServer.LocalAddress", "");
			this.server = new TCPServer(tcpClientProcessorType, port, QueueManager.ThreadingModel.Thread, 
				1, QueueManager.ThreadingModel.Queued, 1);
			// The server gets the same delegate as the update queue, so both paths end in
			// UpdateStatistic.
			this.server["UpdateStatistic"] = updateStatistic;
			this.server.LocalAddress = localAddress;
			this.server.Start();
			
		}

		#endregion

		// --------------------------------------------------------------------
		//		INTERNAL METHODS
		// --------------------------------------------------------------------


		#region Dispose

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(RALMEFENMasterForm));
			this.dgScripts = new System.Windows.Forms.DataGrid();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.dataGrid1 = new System.Windows.Forms.DataGrid();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.panelRunners = new System.Windows.Forms.Panel();
			this.txtLog = new System.Windows.Forms.TextBox();
			this.panelScripts = new System.Windows.Forms.Panel();
			this.tcMain = new System.Windows.Forms.TabControl();
			this.tpRunners = new System.Windows.Forms.TabPage();
			this.tpAdmins = new System.Windows.Forms.TabPage();
			this.tpConfig = new System.Windows.Forms.TabPage();
			this.panelAdmins = new System.Windows.Forms.Panel();
			this.dgMastersConfig = new System.Windows.Forms.DataGrid();
			this.configuration = new RALMEFENMaster.Configuration();
			this.dgtsAdmins = new System.Windows.Forms.DataGridTableStyle();
			this.dataGridTextBoxColumn1 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn2 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn3 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.label4 = new System.Windows.Forms.Label();
			this.panelValues = new System.Windows.Forms.Panel();
			this.cbLogLevel = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.nudTCPServerPort = new System.Windows.Forms.NumericUpDown();
			this.label5 = new System.Windows.Forms.Label();
			this.tbConfiguration = new System.Windows.Forms.ToolBar();
			this.tbbSaveConfig = new System.Windows.Forms.ToolBarButton();
			this.ilMain = new System.Windows.Forms.ImageList(this.components);
			this.administrators = new RALMEFENMaster.Administrators();
			this.dgAdmins = new System.Windows.Forms.DataGrid();
			this.runnersList = new ScriptRunningEngine.RunnersList();
			this.tpLog = new System.Windows.Forms.TabPage();
			((System.ComponentModel.ISupportInitialize)(this.dgScripts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
			this.panelRunners.SuspendLayout();
			this.panelScripts.SuspendLayout();
			this.tcMain.SuspendLayout();
			this.tpRunners.SuspendLayout();
			this.tpAdmins.SuspendLayout();
			this.tpConfig.SuspendLayout();
			this.panelAdmins.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgMastersConfig)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.configuration)).BeginInit();
			this.panelValues.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.nudTCPServerPort)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.administrators)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dgAdmins)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.runnersList)).BeginInit();
			this.tpLog.SuspendLayout();
			this.SuspendLayout();
			// 
			// dgScripts
			// 
			this.dgScripts.AllowNavigation = false;
			this.dgScripts.DataMember = "Script";
			this.dgScripts.DataSource = this.runnersList;
			this.dgScripts.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgScripts.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgScripts.Location = new System.Drawing.Point(0, 23);
			this.dgScripts.Name = "dgScripts";
			this.dgScripts.ReadOnly = true;
			this.dgScripts.Size = new System.Drawing.Size(488, 129);
			this.dgScripts.TabIndex = 6;
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Top;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(488, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Scripts";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.Dock = System.Windows.Forms.DockStyle.Top;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label2.Location = new System.Drawing.Point(0, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(488, 23);
			this.label2.TabIndex = 0;
			this.label2.Text = "Runners";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// dataGrid1
			// 
			this.dataGrid1.DataMember = "Script.ScriptRunner";
			this.dataGrid1.DataSource = this.runnersList;
			this.dataGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid1.Location = new System.Drawing.Point(0, 23);
			this.dataGrid1.Name = "dataGrid1";
			this.dataGrid1.ReadOnly = true;
			this.dataGrid1.Size = new System.Drawing.Size(488, 98);
			this.dataGrid1.TabIndex = 6;
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter1.Location = new System.Drawing.Point(0, 152);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(488, 3);
			this.splitter1.TabIndex = 1;
			this.splitter1.TabStop = false;
			// 
			// panelRunners
			// 
			this.panelRunners.Controls.Add(this.dataGrid1);
			this.panelRunners.Controls.Add(this.label2);
			this.panelRunners.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelRunners.Location = new System.Drawing.Point(0, 155);
			this.panelRunners.Name = "panelRunners";
			this.panelRunners.Size = new System.Drawing.Size(488, 121);
			this.panelRunners.TabIndex = 2;
			// 
			// txtLog
			// 
			this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtLog.Location = new System.Drawing.Point(0, 0);
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.Size = new System.Drawing.Size(488, 276);
			this.txtLog.TabIndex = 0;
			this.txtLog.Text = "";
			// 
			// panelScripts
			// 
			this.panelScripts.Controls.Add(this.dgScripts);
			this.panelScripts.Controls.Add(this.label1);
			this.panelScripts.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelScripts.Location = new System.Drawing.Point(0, 0);
			this.panelScripts.Name = "panelScripts";
			this.panelScripts.Size = new System.Drawing.Size(488, 152);
			this.panelScripts.TabIndex = 0;
			// 
			// tcMain
			// 
			this.tcMain.Controls.Add(this.tpRunners);
			this.tcMain.Controls.Add(this.tpAdmins);
			this.tcMain.Controls.Add(this.tpLog);
			this.tcMain.Controls.Add(this.tpConfig);
			this.tcMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tcMain.Location = new System.Drawing.Point(0, 0);
			this.tcMain.Name = "tcMain";
			this.tcMain.SelectedIndex = 0;
			this.tcMain.Size = new System.Drawing.Size(496, 302);
			this.tcMain.TabIndex = 4;
			this.tcMain.SelectedIndexChanged += new System.EventHandler(this.tcMain_SelectedIndexChanged);
			// 
			// tpRunners
			// 
			this.tpRunners.Controls.Add(this.panelRunners);
			this.tpRunners.Controls.Add(this.splitter1);
			this.tpRunners.Controls.Add(this.panelScripts);
			this.tpRunners.Location = new System.Drawing.Point(4, 22);
			this.tpRunners.Name = "tpRunners";
			this.tpRunners.Size = new System.Drawing.Size(488, 276);
			this.tpRunners.TabIndex = 0;
			this.tpRunners.Text = "Runners";
			// 
			// tpAdmins
			// 
			this.tpAdmins.Controls.Add(this.dgAdmins);
			this.tpAdmins.Location = new System.Drawing.Point(4, 22);
			this.tpAdmins.Name = "tpAdmins";
			this.tpAdmins.Size = new System.Drawing.Size(488, 276);
			this.tpAdmins.TabIndex = 1;
			this.tpAdmins.Text = "Administrators";
			// 
			// tpConfig
			// 
			this.tpConfig.Controls.Add(this.panelAdmins);
			this.tpConfig.Controls.Add(this.panelValues);
			this.tpConfig.Controls.Add(this.tbConfiguration);
			this.tpConfig.Location = new System.Drawing.Point(4, 22);
			this.tpConfig.Name = "tpConfig";
			this.tpConfig.Size = new System.Drawing.Size(488, 276);
			this.tpConfig.TabIndex = 2;
			this.tpConfig.Text = "Configuration";
			// 
			// panelAdmins
			// 
			this.panelAdmins.Controls.Add(this.dgMastersConfig);
			this.panelAdmins.Controls.Add(this.label4);
			this.panelAdmins.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelAdmins.Location = new System.Drawing.Point(0, 78);
			this.panelAdmins.Name = "panelAdmins";
			this.panelAdmins.Size = new System.Drawing.Size(488, 198);
			this.panelAdmins.TabIndex = 3;
			// 
			// dgMastersConfig
			// 
			this.dgMastersConfig.DataMember = "Administrator";
			this.dgMastersConfig.DataSource = this.configuration;
			this.dgMastersConfig.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgMastersConfig.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgMastersConfig.Location = new System.Drawing.Point(0, 16);
			this.dgMastersConfig.Name = "dgMastersConfig";
			this.dgMastersConfig.Size = new System.Drawing.Size(488, 182);
			this.dgMastersConfig.TabIndex = 2;
			this.dgMastersConfig.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																										this.dgtsAdmins});
			// 
			// configuration
			// 
			this.configuration.DataSetName = "Configuration";
			this.configuration.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// dgtsAdmins
			// 
			this.dgtsAdmins.DataGrid = this.dgMastersConfig;
			this.dgtsAdmins.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																										  this.dataGridTextBoxColumn1,
																										  this.dataGridTextBoxColumn2,
																										  this.dataGridTextBoxColumn3});
			this.dgtsAdmins.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgtsAdmins.MappingName = "Administrator";
			// 
			// dataGridTextBoxColumn1
			// 
			this.dataGridTextBoxColumn1.Format = "";
			this.dataGridTextBoxColumn1.FormatInfo = null;
			this.dataGridTextBoxColumn1.HeaderText = "Name";
			this.dataGridTextBoxColumn1.MappingName = "Name";
			this.dataGridTextBoxColumn1.Width = 150;
			// 
			// dataGridTextBoxColumn2
			// 
			this.dataGridTextBoxColumn2.Format = "";
			this.dataGridTextBoxColumn2.FormatInfo = null;
			this.dataGridTextBoxColumn2.HeaderText = "IPAddress";
			this.dataGridTextBoxColumn2.MappingName = "IPAddress";
			this.dataGridTextBoxColumn2.Width = 150;
			// 
			// dataGridTextBoxColumn3
			// 
			this.dataGridTextBoxColumn3.Format = "";
			this.dataGridTextBoxColumn3.FormatInfo = null;
			this.dataGridTextBoxColumn3.HeaderText = "Port";
			this.dataGridTextBoxColumn3.MappingName = "Port";
			this.dataGridTextBoxColumn3.Width = 75;
			// 
			// label4
			// 
			this.label4.Dock = System.Windows.Forms.DockStyle.Top;
			this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label4.Location = new System.Drawing.Point(0, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(488, 16);
			this.label4.TabIndex = 1;
			this.label4.Text = "Administrators";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// panelValues
			// 
			this.panelValues.Controls.Add(this.cbLogLevel);
			this.panelValues.Controls.Add(this.label6);
			this.panelValues.Controls.Add(this.nudTCPServerPort);
			this.panelValues.Controls.Add(this.label5);
			this.panelValues.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelValues.Location = new System.Drawing.Point(0, 42);
			this.panelValues.Name = "panelValues";
			this.panelValues.Size = new System.Drawing.Size(488, 36);
			this.panelValues.TabIndex = 2;
			// 
			// cbLogLevel
			// 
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
			this.cbLogLevel.Location = new System.Drawing.Point(256, 8);
			this.cbLogLevel.Name = "cbLogLevel";
			this.cbLogLevel.Size = new System.Drawing.Size(144, 21);
			this.cbLogLevel.TabIndex = 9;
			// 
			// label6
			// 
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label6.Location = new System.Drawing.Point(192, 8);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(56, 16);
			this.label6.TabIndex = 8;
			this.label6.Text = "Log level:";
			// 
			// nudTCPServerPort
			// 
			this.nudTCPServerPort.Location = new System.Drawing.Point(112, 8);
			this.nudTCPServerPort.Maximum = new System.Decimal(new int[] {
                                                                             65535, 
                                                                             0, 
                                                                             0, 
                                                                             0});
			this.nudTCPServerPort.Minimum = new System.Decimal(new int[] {
                                                                             1, 
                                                                             0, 
                                                                             0, 
                                                                             0});
			this.nudTCPServerPort.Name = "nudTCPServerPort";
			this.nudTCPServerPort.Size = new System.Drawing.Size(64, 20);
			this.nudTCPServerPort.TabIndex = 1;
			this.nudTCPServerPort.Value = new System.Decimal(new int[] {
                                                                           1, 
                                                                           0, 
                                                                           0, 
                                                                           0});
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label5.Location = new System.Drawing.Point(8, 8);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(100, 16);
			this.label5.TabIndex = 0;
			this.label5.Text = "TCP Server Port:";
			// 
			// tbConfiguration
			// 
			this.tbConfiguration.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbConfiguration.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
			   this.tbbSaveConfig});
			this.tbConfiguration.DropDownArrows = true;
			this.tbConfiguration.ImageList = this.ilMain;
			this.tbConfiguration.Location = new System.Drawing.Point(0, 0);
			this.tbConfiguration.Name = "tbConfiguration";
			this.tbConfiguration.ShowToolTips = true;
			this.tbConfiguration.Size = new System.Drawing.Size(488, 42);
			this.tbConfiguration.TabIndex = 1;
			this.tbConfiguration.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbConfiguration_ButtonClick);
			// 
			// tbbSaveConfig
			// 
			this.tbbSaveConfig.ImageIndex = 0;
			this.tbbSaveConfig.ToolTipText = "Save Configuration";
			// 
			// ilMain
			// 
			this.ilMain.ImageSize = new System.Drawing.Size(16, 16);
			this.ilMain.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilMain.ImageStream")));
			this.ilMain.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// administrators
			// 
			this.administrators.DataSetName = "Administrators";
			this.administrators.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// dgAdmins
			// 
			this.dgAdmins.DataMember = "Administrator";
			this.dgAdmins.DataSource = this.administrators;
			this.dgAdmins.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgAdmins.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgAdmins.Location = new System.Drawing.Point(0, 0);
			this.dgAdmins.Name = "dgAdmins";
			this.dgAdmins.ReadOnly = true;
			this.dgAdmins.Size = new System.Drawing.Size(488, 276);
			this.dgAdmins.TabIndex = 0;
			// 
			// runnersList
			// 
			this.runnersList.DataSetName = "RunnersList";
			this.runnersList.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// tpLog
			// 
			this.tpLog.Controls.Add(this.txtLog);
			this.tpLog.Location = new System.Drawing.Point(4, 22);
			this.tpLog.Name = "tpLog";
			this.tpLog.Size = new System.Drawing.Size(488, 276);
			this.tpLog.TabIndex = 3;
			this.tpLog.Text = "Log";
			// 
			// RALMEFENMasterForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 302);
			this.Controls.Add(this.tcMain);
			this.Name = "RALMEFENMasterForm";
			this.Text = "Site Center Test Master";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.RALMEFENMasterForm_Closing);
			this.Load += new System.EventHandler(this.RALMEFENMasterForm_Load);
			this.Closed += new System.EventHandler(this.RALMEFENMasterForm_Closed);
			((System.ComponentModel.ISupportInitialize)(this.dgScripts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();
			this.panelRunners.ResumeLayout(false);
			this.panelScripts.ResumeLayout(false);
			this.tcMain.ResumeLayout(false);
			this.tpRunners.ResumeLayout(false);
			this.tpAdmins.ResumeLayout(false);
			this.tpConfig.ResumeLayout(false);
			this.panelAdmins.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgMastersConfig)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.configuration)).EndInit();
			this.panelValues.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.nudTCPServerPort)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.administrators)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dgAdmins)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.runnersList)).EndInit();
			this.tpLog.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Main trims the executable path to its folder, keeping the trailing separator, e.g.
			// "C:\app\Master.exe" becomes "C:\app\"; with that separator, relative names such as
			// config.xml resolve inside the folder.
			string execPath = System.Windows.Forms.Application.ExecutablePath;
			int lastIndex = execPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
			if (lastIndex != -1)
			{
				execPath = execPath.Substring(0, lastIndex + 1);
				XMLResourcesLoader.setBaseResourcesPath(new Uri(execPath));
			}

			// The constructor starts the logger, queue and server; Run blocks until the form
			// closes.
			System.Windows.Forms.Application.Run(new RALMEFENMasterForm());
		}

		/// <summary>
		/// <c>RALMEFENMasterForm_Load</c> updates master's subrunners configuration
		/// and registers this RALMEFENMaster as active.
		/// </summary>
		/// <param name="sender">core's input parameter.</param>
		/// <param name="e">core's input parameter.</param>
		private void RALMEFENMasterForm_Load(object sender, System.EventArgs e)
		{
			// for each Admin in configuration
			//	try to notify Active Master State
			Hashtable admins = resources.getMap("Admins");

			foreach (DictionaryEntry admin in admins) 
			{
				int colon;
				// Each Admins key has the form "host:port", e.g. "admin1:6000" gives host "admin1"
				// and port 6000; keys without a colon are skipped.
				if ((colon = ((string)admin.Key).IndexOf(":")) >= 0) 
				{
					string hostname = ((string)admin.Key).Substring(0, colon);
					int port = int.Parse(((string)admin.Key).Substring(colon + 1));
					// A failure with one admin is swallowed, so the remaining admins are still
					// contacted.
					try
					{
						// after initial connection, 
						// master is expecting the request for master info (threads level)
						server.InitiateClient(hostname, port, "<Login/>");
						// Sent after the Login handshake, carrying this master's host name.
						server.SendTo(hostname, port, "<MasterActive Name=\"" 
							+ System.Net.Dns.GetHostName() + "\"/>");
					}
					catch(Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Left empty; shutdown work is done in RALMEFENMasterForm_Closing.
		/// </summary>
		private void RALMEFENMasterForm_Closed(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// <c>StartScriptRunner</c> creates new ScriptRunner instances
		/// and starts them.
		/// </summary>
		/// <param name="script">XmlElement to parse for start script runners request.</param>
		public void StartScriptRunner(XmlElement script)
		{
			// The runner count defaults to 1 when the attribute is absent or not a number; a value
			// of 0 or less builds no runner.
			int runners = 1;
			if(script.HasAttribute("Runners"))
			{
				try
				{
					runners = int.Parse(script.GetAttribute("Runners"));
				}
				catch(FormatException)
				{
					runners = 1;
				}
			}
			// Log level for the new runners' own loggers, TRACE unless the request gives a
			// parsable LogLevel.
			int logLevel = LogLevel.TRACE.Value;

			if(script.HasAttribute("LogLevel"))
			{
				try
				{
					logLevel = int.Parse(script.GetAttribute("LogLevel"));
				}
				catch(FormatException)
				{
					logLevel = LogLevel.TRACE.Value;
				}
			}

			// Send startup update

			updateQueue.Enqueue(new StatisticElement(script.GetAttribute("Name"), 0, script, ""));

			//
			// Build required number of runners
			//
		
			for(int i = 0; i < runners; i++)
			{
				// Each runner gets its own Logger that writes only to that runner's text box,
				// apart from the common log.
				ScriptRunnerForm srForm = new ScriptRunnerForm();

				// Set logger with RALMEFENMaster instance specific log file and format

				ArrayList listeners = new ArrayList();
				TextBoxLogListener tbLogListener = new TextBoxLogListener(srForm.txtLog,  new DefaultLogFormatter("RALMEFENMaster.RALMEFENMaster", System.Reflection.Assembly.GetExecutingAssembly()), LogLevel.GetLevel(logLevel));
				listeners.Add(tbLogListener);
				Logger logger = new Logger();
				logger.AddListeners(listeners);
				srForm.Master = this;
				srForm.Show();
				// The form is shown and pending messages are processed before its
				// ScriptRunningThread is created.
				System.Windows.Forms.Application.DoEvents();
				
				srForm.Thread = new ScriptRunningThread(script, logger, srForm, updateQueue);
			
				// Registered under the thread ID string, the key later used to stop, report on or
				// remove this runner.
				this.runners[srForm.Thread.ID.ToString()] = srForm;
				System.Windows.Forms.Application.DoEvents();

				Logger.CommonWrite(LogLevel.TRACE, "RALMEFENMaster.StartRunner", 
					i, script.GetAttribute("Name"), srForm.Thread.ID);
			}
		}

		/// <summary>
		/// <c>UpdateStatistic</c> updates DB in ScriptRunner process
		/// Use ONLY DataTables built knowledge.. While in this method no changes
		/// in other tables are possible..
		/// </summary>
		/// <param name="update"></param>
		public void UpdateStatistic(StatisticElement update)
		{
			Administrators.AdministratorRow adminRow;

			// Current positions are saved and both bindings suspended so the grids ignore the row
			// edits below; both are restored after the switch.
			int scriptPosition = this.BindingContext[runnersList, "Script"].Position;
			int runnerPosition = this.BindingContext[runnersList, "Script.ScriptRunner"].Position;

			this.BindingContext[runnersList, "Script"].SuspendBinding();
			this.BindingContext[runnersList, "Script.ScriptRunner"].SuspendBinding();

			// Only ScriptRunner, RegisterAdmin and UnregisterAdmin change data; any other element
			// just suspends and resumes the bindings.
			switch(update.element.LocalName)
			{
				case "ScriptRunner":
					//
					// find Script row
					//
					RunnersList.ScriptRow script = runnersList.Script.FindByName(update.scriptName);
					// First update for an unknown script: it creates the script row with Runners
					// set to 1 plus a zeroed runner row, then stops, so only Status is taken from
					// this message.
					if(script == null) // there's new Script
					{
						//
						// add script entry
						//
						runnersList.Script.AddScriptRow(masterRow, update.scriptName, 1, 0, 0, 0, 0);

						script = runnersList.Script.FindByName(update.scriptName);

						runnersList.Runner.AddRunnerRow(script, update.threadId, update.element.GetAttribute("Status"), 0, 0, 0, 
							0, 0, 0, 0, 0, 0);

						break;
					}
					//
					// find runner
					//
					RunnersList.RunnerRow runner = runnersList.Runner.FindByScriptID(update.scriptName, update.threadId);
					// A new runner of a known script gets a fresh row with zero error counters and
					// raises the script's runner count.
					if(runner == null) // there's no runner with given ID
					{
						// create new Row
						runner = runnersList.Runner.NewRunnerRow();
						runner.ScriptRow = script;
						runner.ID = update.threadId;
						runner.Status = update.element.GetAttribute("Status");
						runner.ScriptExecutionErrors = 0; 
						runner.HTTPErrors = 0;
						runner.Timeouts = 0;
						runner.NotValid = 0;
						
						// add Row to the table
						
						this.runnersList.Runner.AddRunnerRow(runner);
						script.Runners += 1;
					}

					//
					//update script execution errors counter
					//

					int re = runner.ScriptExecutionErrors;
					int he = runner.HTTPErrors;
					int to = runner.Timeouts;
					int nv = runner.NotValid;
					
					runner.Status = update.element.GetAttribute("Status");

					try
					{
						// GetAttribute returns an empty string for a missing attribute, which
						// fails to parse; RunCount and Completed then keep their previous values.
						runner.RunCount = int.Parse(update.element.GetAttribute("RunCount"));
					}
					catch(FormatException)
					{
					}

					try
					{
						runner.Completed = int.Parse(update.element.GetAttribute("Completed"));
					}
					catch(FormatException)
					{
					}

					// These counters are parsed without a catch; a missing or bad value throws out
					// of UpdateStatistic before the bindings are resumed.
					runner.ScriptExecutionErrors = int.Parse(update.element.GetAttribute("ScriptExecutionErrors"));
					runner.HTTPErrors = int.Parse(update.element.GetAttribute("HTTPErrors"));
					runner.Timeouts = int.Parse(update.element.GetAttribute("Timeouts"));
					runner.NotValid = int.Parse(update.element.GetAttribute("NotValid"));

					runner.Min = int.Parse(update.element.GetAttribute("Min"));
					runner.Max = int.Parse(update.element.GetAttribute("Max"));
					runner.Avg = int.Parse(update.element.GetAttribute("Avg"));

					script.ScriptExecutionErrors += (runner.ScriptExecutionErrors - re);
					script.HTTPErrors += (runner.HTTPErrors - he);
					script.Timeouts += (runner.Timeouts - to);
					script.NotValid += (runner.NotValid - nv);

					break;
				case "RegisterAdmin":

					// find administrator array

					adminRow = administrators.Administrator.FindByIPAddress(update.element.GetAttribute("Name"));

					if(adminRow != null)
						// this admin is already registered with this Master..
						break;

					// register administrator

					administrators.Administrator.AddAdministratorRow(update.element.GetAttribute("Name"));
					// Mono's DataGrid doesn't draw a row added to its empty list, whether its tab page
					// is shown or not; bound again, it does.
					this.dgAdmins.SetDataBinding(null, "");
					this.dgAdmins.SetDataBinding(administrators, "Administrator");

					break;
				case "UnregisterAdmin":
					// find administrator row
					adminRow = administrators.Administrator.FindByIPAddress(update.element.GetAttribute("Name"));

					// Delete only marks the row as deleted; an unknown admin changes nothing.
					if(adminRow != null)
						// unregister admin
						adminRow.Delete();
					break;
			}

			// resume binding after update
			this.BindingContext[runnersList, "Script"].ResumeBinding();
			this.BindingContext[runnersList, "Script.ScriptRunner"].ResumeBinding();

			// Positions are restored after resuming, so the grids keep the rows that were selected
			// before the update.
			this.BindingContext[runnersList, "Script"].Position = scriptPosition;
			this.BindingContext[runnersList, "Script.ScriptRunner"].Position = runnerPosition;
		}

		/// <summary>
		/// <c>RALMEFENMasterForm_Closing</c> provides the core's processing
		/// CancelEvent method.
		/// </summary>
		/// <param name="sender">core's parameter</param>
		/// <param name="e">core's parameter</param>
		private void RALMEFENMasterForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// unregister master from admins
			TCPServer.Client admin;
			// Each registered admin client gets an UnRegisterMaster message before shutdown.
			foreach(DictionaryEntry de in admins)
			{
				admin = (TCPServer.Client)de.Value;

				admin.Send("<UnRegisterMaster/>");
			}

			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStopped");

			// The queue and server stop before the common logger, so anything logged while they
			// stop still has listeners.
			Thread.Sleep(500);
			this.updateQueue.Stop();
			this.server.Stop();
			Thread.Sleep(100);
			
			Logger.StopCommonLogger();
		}


		/// <summary>
		/// <c>ScriptRunnerFormClosed</c> implements closing protocol for
		/// ScriptRunner instances.
		/// </summary>
		/// <param name="scriptName">associated script name.</param>
		/// <param name="threadId">thread identification.</param>
		public void ScriptRunnerFormClosed(string scriptName, int threadId)
		{
			// The key matches the one StartScriptRunner used, so this runner drops out of
			// statistic and stop lookups.
			runners.Remove(threadId.ToString());

			//
			// update scriptRunner
			//
			// The rows are missing while the runner's first updates are still queued.
			RunnersList.ScriptRow script = runnersList.Script.FindByName(scriptName);
			if (script != null)
				script.Runners -= 1;
			
			RunnersList.RunnerRow runner = runnersList.Runner.FindByScriptID(scriptName, threadId);
			if (runner != null)
				runner.Status = "Closed";
		}

		/// <summary>
		/// <c>StopScriptRunners</c> implements stop protocol for script runners, requested
		/// from Admin Client program.
		/// </summary>
		/// <param name="stopRequest">XML Element, containing parameters for stop script runners</param>
		public void StopScriptRunners(XmlElement stopRequest)
		{
			// build XmlDocument with the statistic
			XmlDocument doc = GetStatisticDocument();

			// With no Script attribute every runner matches. Script="Login" plus ScriptRunner="12"
			// gives //ScriptRunner[../@Name="Login" and @ThreadId="12"]; a ScriptRunner attribute
			// without Script is ignored.
			string xq = "//ScriptRunner";

			if(stopRequest.HasAttribute("Script"))
			{
				// specific script stop request
				xq += "[../@Name=\"" + stopRequest.GetAttribute("Script") + "\"";

				if(stopRequest.HasAttribute("ScriptRunner"))
				{
					// specific runner of given script stop request
					xq += " and @ThreadId=\"" + stopRequest.GetAttribute("ScriptRunner") + "\"]";
				}
				else
				{
					xq += "]";
				}
			}

			// xq string is built now.

			XmlNodeList runners = doc.SelectNodes(xq);

			foreach(XmlElement runner in runners)
			{
				// A runner whose form has already left the table gives null and is skipped.
				ScriptRunnerForm scriptRunner = (ScriptRunnerForm)this.runners[runner.GetAttribute("ThreadId")];

				if(scriptRunner != null)
				{
					scriptRunner.Thread.Stop();
				}
			}
		}
		
		/// <summary>
		/// <c>GetStatisticDocument</c> returns XmlDocument with all runners statistic .
		/// </summary>
		/// <returns>XmlDocument with the Content of Runners collection.</returns>
		private XmlDocument GetStatisticDocument()
		{
			XmlDocument doc = new XmlDocument();

			// The root Master element carries this host's name and state; Script elements are
			// added under it.
			XmlElement master = (XmlElement)doc.AppendChild(doc.CreateElement("Master"));
			master.SetAttribute("Name", System.Net.Dns.GetHostName());
			master.SetAttribute("State", "Active");

			foreach(DictionaryEntry de in this.runners)
			{
				ScriptRunnerForm form = (ScriptRunnerForm)de.Value;

				XmlElement scriptRunner = form.Thread.GetStatistic();


				// Runners are grouped by the Name attribute of their statistic element: the first
				// runner of a script creates its Script element, and later ones reuse it.
				master = (XmlElement)doc.SelectSingleNode("//Script[@Name=\"" + scriptRunner.GetAttribute("Name") + "\"]");
				
				if(master == null)
				{
					// create new script element
					master = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("Script"));
					master.SetAttribute("Name", scriptRunner.GetAttribute("Name"));
				}

				// ImportNode with deep copy is needed because each runner's element belongs to
				// another document.
				master.AppendChild(doc.ImportNode(scriptRunner, true));
			}

			return doc;
		}

		/// <summary>
		/// <c>GetStatistic</c> return all statistic for running Scripts.
		/// </summary>
		/// <returns>String containing XML encoded statistic for all running scripts.</returns>
		public string GetStatistic()
		{
			return GetStatisticDocument().OuterXml;
		}

		/// <summary>
		/// Selecting the Configuration tab reloads every field from config.xml, which drops any
		/// unsaved edits.
		/// </summary>
		private void tcMain_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// fetch properties
			if(this.tcMain.SelectedTab.Equals(this.tpConfig))
			{
				// TCP server port
				this.nudTCPServerPort.Value = resources.getIntegerValue("TCPServer.Port", 5050);

				// Log Level
				this.cbLogLevel.SelectedIndex = resources.getIntegerValue("Common.LogLevel", LogLevel.INFORMATION.Value);

				// Administrators information
				configuration.Administrator.Clear();

				Hashtable admins = resources.getMap("Admins");

				foreach (DictionaryEntry admin in admins) 
				{
					int colon;
					if ((colon = ((string)admin.Key).IndexOf(":")) >= 0) 
					{
						string hostname = ((string)admin.Key).Substring(0, colon);
						// Admin keys are split as in Load; each row gets the map value as its
						// Name, plus the host and port.
						int port = int.Parse(((string)admin.Key).Substring(colon + 1));

						configuration.Administrator.AddAdministratorRow((string)admin.Value, hostname, port);
					}
				}
			}
		}

		private void tbConfiguration_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Only the save button acts; other toolbar buttons are ignored.
			if(e.Button.Equals(tbbSaveConfig))
			{
				resources.setProperty("TCPServer.Port", nudTCPServerPort.Value.ToString());
				resources.setProperty("Common.LogLevel", cbLogLevel.SelectedIndex.ToString());

				// Remove original Admins Node
				
				XmlElement admins = (XmlElement)resources.Document.SelectSingleNode("//Admins");
				// RemoveAll clears child elements and attributes alike, so the map attributes are
				// set again below.
				admins.RemoveAll();

				// Build new Admins Node
				
				admins.SetAttribute("pairTag", "Admin");
				// The attributes describe the layout written below: Admin elements keyed by
				// IPAddress with Name as the value, the map Load and the Configuration tab read
				// back.
				admins.SetAttribute("keyTag", "IPAddress");
				admins.SetAttribute("valueTag", "Name");
				
				// Commits a row still being edited in the grid so it is included in the loop.
				this.BindingContext[configuration, "Administrator"].EndCurrentEdit();

				foreach(Configuration.AdministratorRow admin in configuration.Administrator)
				{
					XmlElement adminNode = (XmlElement)admins.AppendChild(resources.Document.CreateElement("Admin"));
					adminNode.SetAttribute("Name", admin.Name);
					// Written as "host:port", the same key form that Load and the Configuration
					// tab split on the colon.
					adminNode.SetAttribute("IPAddress", admin.IPAddress + ":" + admin.Port.ToString());
				}

				// Only the constructor and the Configuration tab read these values back in this
				// form, so the new port and log level apply at the next start.
				resources.Save();
			}
		}
	}
}
