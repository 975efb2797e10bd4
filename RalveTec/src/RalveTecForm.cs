/*
 * Runs a Windows Forms console that connects over TCP to the masters listed in config.xml, sends
 * them scripts and stop commands, and shows what they report. The statistic document and the
 * masters connection table go to TCPMessageProcessor through static fields. Changes come back to
 * the form as UpdateElement items in a shared queue. A background thread, woken each time the
 * statistic object is pulsed, invokes UpdateStatistic on the UI thread, which rebuilds the masters
 * grid and patches or rebuilds the tree of the visible tab. Each tree node's Tag holds its
 * statistic element, and that element's Cylarel.* attributes keep the expanded and selected state
 * across rebuilds.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text;
using System.Timers;
using System.IO;
using System.Net;
using Cylarel.Server;
using Cylarel.Utilities;
using Cylarel.WinComponents;
using System.DirectoryServices;
using System.ServiceProcess;
using ScriptRunningEngine;

namespace RalveTec
{
	public class RalveTecForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Listens on the configured port and also carries the outgoing connections to the masters.
		/// It is started in the constructor and stopped in RalveTecForm_Closing.
		/// </summary>
		private Cylarel.Server.TCPServer	server;
		/// <summary>
		/// Accessor for config.xml. It is read at start, by the Configuration tab and by the run
		/// dialog, and the Save Configuration button writes to it. Its keys are dotted paths such
		/// as "TCPServer.Port".
		/// </summary>
		private XMLResourcesLoader	resources;
		/// <summary>
		/// Everything the masters report, rooted at RALMEFENStatistic/Masters. It is also the
		/// monitor object that UpdateThread waits on and RalveTecForm_Closing pulses. Tree nodes
		/// keep references to its elements in their Tag.
		/// </summary>
		private XmlDocument		statistic;
		private System.Windows.Forms.TabControl tcMain;
		private System.Windows.Forms.TabPage tpMaster;
		private System.Windows.Forms.ToolBar tbMasters;
		private System.Windows.Forms.Panel mastersPanel;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Panel masterPanel;
		private System.Windows.Forms.DataGrid dgMasters;
		private System.Timers.Timer updateTimer;
		private System.Windows.Forms.ToolBarButton tbbRunScript;
		private System.Windows.Forms.ImageList ilMain;
		private System.Windows.Forms.Panel detailPanel;
		private System.Windows.Forms.Panel panelTree;
		private System.Windows.Forms.Splitter splitter2;
		private System.Windows.Forms.Panel panelView;
		private System.Windows.Forms.TreeView tvStatistic;
		private System.Windows.Forms.RichTextBox rtbDetails;
		private System.Windows.Forms.TabPage tpScripts;
		private System.Windows.Forms.TabPage tpErrors;
		private System.Windows.Forms.TabPage tpLog;
		private System.Windows.Forms.TabPage tpConfig;
		private System.Windows.Forms.ToolBar tbScripts;
		private System.Windows.Forms.ToolBarButton tbbScriptsRunScript;
		private System.Windows.Forms.Panel panelScripts;
		private System.Windows.Forms.Splitter splitter3;
		private System.Windows.Forms.Panel panelScriptsDetail;
		private System.Windows.Forms.TreeView tvScripts;
		private System.Windows.Forms.RichTextBox rtbScriptDetails;
		private System.Windows.Forms.ToolBar tbConfiguration;
		private System.Windows.Forms.ToolBarButton tbbSaveConfig;
		private System.Windows.Forms.Panel panelValues;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NumericUpDown nudTCPServerPort;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown nudUpdateTimeout;
		private System.Windows.Forms.Panel panelMasters;
		private System.Windows.Forms.Splitter splitter4;
		private System.Windows.Forms.Panel panelScriptsConfig;
		private System.Windows.Forms.TextBox txtBaseUrl;
		private RalveTec.Configuration configuration;
		private System.Windows.Forms.DataGrid dgMastersConfig;
		private System.Windows.Forms.DataGrid dgScriptsConfig;
		private System.Windows.Forms.DataGridTableStyle dgtsScriptsConfig;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn1;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn2;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.DataGridTableStyle dgtsMasters;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn4;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn5;
		private System.Windows.Forms.DataGridTextBoxColumn dataGridTextBoxColumn6;
		private System.Windows.Forms.ContextMenu cmScriptsConfig;
		private System.Windows.Forms.MenuItem miBrowse;
		private System.Windows.Forms.OpenFileDialog ofdScriptPath;
		private System.Windows.Forms.ToolBar tbErrors;
		private System.Windows.Forms.ToolBarButton tbbErrorsSaveStat;
		private System.Windows.Forms.ToolBarButton tbbMastersSaveStat;
		private System.Windows.Forms.ToolBarButton tbbScriptsSaveStat;
		private System.Windows.Forms.Panel panelErrors;
		private System.Windows.Forms.Splitter splitter5;
		private System.Windows.Forms.Panel panelErrorDetail;
		private System.Windows.Forms.TreeView tvErrors;
		private System.Windows.Forms.RichTextBox rtbErrorDetail;
		private System.Windows.Forms.TextBox txtLog;
		private System.Windows.Forms.SaveFileDialog sfdStatFile;
		private System.Windows.Forms.ToolBarButton tbbMastersStop;
		private System.Windows.Forms.ToolBarButton tbbScriptsStop;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox cbLogLevel;
		private System.Windows.Forms.TabPage tpServices;
		/// <summary>
		/// Typed data set behind the Services grid. It holds Domain rows with child Computer rows
		/// through the DomainComputer relation, and it is refilled each time the Services tab is
		/// shown.
		/// </summary>
		private RalveTec.Services services;
		private System.DirectoryServices.DirectoryEntry deDomain;
		private System.DirectoryServices.DirectoryEntry deComputer;
		/// <summary>
		/// One controller serves both the Services scan and StartStopMasterService. Each use first
		/// points MachineName at a single computer.
		/// </summary>
		private System.ServiceProcess.ServiceController scMasterService;
		private System.Windows.Forms.DataGrid dgServices;
		private System.Windows.Forms.ToolBar tbServices;
		private System.Windows.Forms.ToolBarButton tbbStartService;
		private System.Windows.Forms.ToolBarButton tbbStopService;
		private System.Windows.Forms.ToolBarButton tbbMastersHelp;
		private System.Windows.Forms.ContextMenu cmHelp;
		private System.Windows.Forms.MenuItem miHelp;
		private System.Windows.Forms.MenuItem miAbout;
		private System.Windows.Forms.ToolBarButton tbbScriptsHelp;
		private System.Windows.Forms.ToolBarButton tbbErrorsHelp;
		private System.Windows.Forms.ToolBarButton tbbConfigHelp;
		private System.Windows.Forms.ToolBarButton tbbServicesHelp;
		/// <summary>
		/// License control. Its checks start in RalveTecForm_Load, and each of its failure events
		/// closes the application.
		/// </summary>
		private AxVBOLock.AxLockIt axLockIt;
		/// <summary>
		/// Typed data set that feeds the masters grid. Only its Master table is filled here, from
		/// the statistic document. Its relations Master.MasterScript and Script.ScriptRunner drive
		/// the nested bindings.
		/// </summary>
		private ScriptRunningEngine.RunnersList runnersList;
		/// <summary>
		/// Connections to masters, keyed by the master's IP address, with TCPServer.Client values.
		/// The same table is given to TCPMessageProcessor. The timer, the closing code, StopRunning
		/// and the run-script code all send through it.
		/// </summary>
		Hashtable			masters;
		/// <summary>
		/// UpdateElement items waiting for the UI thread. The queue is registered with the server
		/// as "UpdatesQueue" and emptied by UpdateStatistic under its own lock.
		/// </summary>
		Queue				updates;
		System.Threading.Thread		updateThread;
		/// <summary>
		/// Loop flag of UpdateThread. It is set before the thread starts and cleared in
		/// RalveTecForm_Closing before the final pulse.
		/// </summary>
		bool				runUpdateThread = false;

		/// <summary>
		/// The steps run in a fixed order. Controls come first, because the log listener writes
		/// into txtLog. The logger comes next, so later steps can log. Then the statistic document
		/// and the shared tables, which TCPMessageProcessor needs before the server starts. The
		/// update thread and the timer come last.
		/// </summary>
		public RalveTecForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Initialize logger
			resources		= XMLResourcesLoader.getLoader("config.xml");
			// Two listeners share one formatter and one level: a file in the Log folder next to
			// the executable, and the Log tab's text box.
			ArrayList	loggers		= new ArrayList();
			ILogFormatter	adminFormatter	= new DefaultLogFormatter("RalveTec.RalveTec", System.Reflection.Assembly.GetExecutingAssembly());
			if (!Directory.Exists(Application.StartupPath + @"\Log"))
				Directory.CreateDirectory(Application.StartupPath + @"\Log");
			string		adminLogFile	= Application.StartupPath + @"\Log\" + "RalveTec.log";
			// The level is stored as its number. The Configuration tab saves the combo index under
			// this key, but the value is read only here, so a new level applies at the next start.
			LogLevel	adminLogLevel	= LogLevel.GetLevel(resources.getIntegerValue("Common.LogLevel", LogLevel.INFORMATION.Value));
			FileLogListener	adminLogListener= new FileLogListener(adminLogFile, adminLogLevel, adminFormatter);
			loggers.Add(adminLogListener);
			TextBoxLogListener	guiLogListener	= new TextBoxLogListener(txtLog, adminFormatter, adminLogLevel);
			loggers.Add(guiLogListener);
			Logger.StartCommonLogger(loggers);
			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStarted");

			// Initialize controls
			tbbRunScript.Enabled = false;
			// Mono builds a related binding such as "Script.ScriptRunner" only while its parent
			// table has a row (it reads the parent's Current); once built, it follows the parent.
			runnersList.Script.AddScriptRow(runnersList.Master.AddMasterRow("", "", ""), "", 0, 0, 0, 0, 0);
			BindingContext[runnersList, "Master.MasterScript"].ResumeBinding();
			BindingContext[runnersList, "Script.ScriptRunner"].ResumeBinding();
			// Clear drops the placeholder rows again, so the grids start empty while the relation
			// bindings stay built.
			runnersList.Clear();
			// The handler is subscribed only after the placeholder rows are gone, so adding and
			// removing them does not rebuild any tree. From here on, each change of the selected
			// master calls UpdateTreeView.
			BindingContext[runnersList, "Master"].PositionChanged += new System.EventHandler(this.Master_PositionChanged);

			// Initialize statistic
			statistic = new XmlDocument();
			// The root's Name and IPAddress attributes describe this computer. The Masters element
			// under the root collects the master reports, and the queries in this class start from
			// "Masters/Master" or search with "//".
			XmlElement rootStat = (XmlElement)statistic.AppendChild(statistic.CreateElement("RALMEFENStatistic"));
			rootStat.SetAttribute("Name", Dns.GetHostName());
			// Only the first address that name resolution returns for the host name is recorded.
			rootStat.SetAttribute("IPAddress", Dns.Resolve(Dns.GetHostName()).AddressList[0].ToString());
			rootStat.AppendChild(statistic.CreateElement("Masters"));

			// Initialize variables
			masters				= new Hashtable();
			updates				= new Queue();
			// The server is given only the processor's type, so the shared document and connection
			// table reach the processor through these static fields. They must be set before
			// server.Start.
			TCPMessageProcessor.statistic	= statistic;
			TCPMessageProcessor.masters	= masters;
			// Type.GetType takes the full name as a string and returns null when no such type is
			// found, so renaming the class breaks this only at run time.
			Type	messageProcessor	= Type.GetType("RalveTec.TCPMessageProcessor");
			// Port 5010 is used when config.xml has no TCPServer.Port. An empty LocalAddress is
			// passed to the server as it is.
			int	tcpPort			= resources.getIntegerValue("TCPServer.Port", 5010);
			string	localAddress		= resources.getString("TCPServer.LocalAddress", "");
			server	=  new Cylarel.Server.TCPServer(messageProcessor, tcpPort, 
										QueueManager.ThreadingModel.Userbound, 1, 
										QueueManager.ThreadingModel.OnePerProcessor, 1);
			server.UserCount	= 5;
			server.LocalAddress	= localAddress;
			// The queue is stored in the server under the "UpdatesQueue" key. That key is the link
			// between message handling and UpdateStatistic.
			server["UpdatesQueue"]	= updates;
			server.Start();
			runUpdateThread		= true;
			// The delegate must exist before the thread starts, because UpdateThread passes it to
			// Invoke after its first wake-up.
			updateStatisticDeligate	= new UpdateStatisticDeligate(UpdateStatistic);
			updateThread		= new System.Threading.Thread(new System.Threading.ThreadStart(UpdateThread));
			updateThread.Start();

			// The setting is in seconds: 1 gives 1000 ms and 60 gives 60000 ms. It is read only
			// here, so a new value applies after a restart.
			updateTimer.Interval	= resources.getIntegerValue("Common.GetUpdateTimeout", 1) * 1000;
			updateTimer.Start();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(RalveTecForm));
			this.tcMain = new System.Windows.Forms.TabControl();
			this.tpMaster = new System.Windows.Forms.TabPage();
			this.axLockIt = new AxVBOLock.AxLockIt();
			this.masterPanel = new System.Windows.Forms.Panel();
			this.detailPanel = new System.Windows.Forms.Panel();
			this.panelView = new System.Windows.Forms.Panel();
			this.rtbDetails = new System.Windows.Forms.RichTextBox();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.panelTree = new System.Windows.Forms.Panel();
			this.tvStatistic = new System.Windows.Forms.TreeView();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.mastersPanel = new System.Windows.Forms.Panel();
			this.dgMasters = new System.Windows.Forms.DataGrid();
			this.runnersList = new ScriptRunningEngine.RunnersList();
			this.tbMasters = new System.Windows.Forms.ToolBar();
			this.tbbRunScript = new System.Windows.Forms.ToolBarButton();
			this.tbbMastersStop = new System.Windows.Forms.ToolBarButton();
			this.tbbMastersSaveStat = new System.Windows.Forms.ToolBarButton();
			this.tbbMastersHelp = new System.Windows.Forms.ToolBarButton();
			this.cmHelp = new System.Windows.Forms.ContextMenu();
			this.miHelp = new System.Windows.Forms.MenuItem();
			this.miAbout = new System.Windows.Forms.MenuItem();
			this.ilMain = new System.Windows.Forms.ImageList(this.components);
			this.tpScripts = new System.Windows.Forms.TabPage();
			this.panelScriptsDetail = new System.Windows.Forms.Panel();
			this.rtbScriptDetails = new System.Windows.Forms.RichTextBox();
			this.splitter3 = new System.Windows.Forms.Splitter();
			this.panelScripts = new System.Windows.Forms.Panel();
			this.tvScripts = new System.Windows.Forms.TreeView();
			this.tbScripts = new System.Windows.Forms.ToolBar();
			this.tbbScriptsRunScript = new System.Windows.Forms.ToolBarButton();
			this.tbbScriptsStop = new System.Windows.Forms.ToolBarButton();
			this.tbbScriptsSaveStat = new System.Windows.Forms.ToolBarButton();
			this.tbbScriptsHelp = new System.Windows.Forms.ToolBarButton();
			this.tpErrors = new System.Windows.Forms.TabPage();
			this.panelErrorDetail = new System.Windows.Forms.Panel();
			this.rtbErrorDetail = new System.Windows.Forms.RichTextBox();
			this.splitter5 = new System.Windows.Forms.Splitter();
			this.panelErrors = new System.Windows.Forms.Panel();
			this.tvErrors = new System.Windows.Forms.TreeView();
			this.tbErrors = new System.Windows.Forms.ToolBar();
			this.tbbErrorsSaveStat = new System.Windows.Forms.ToolBarButton();
			this.tbbErrorsHelp = new System.Windows.Forms.ToolBarButton();
			this.tpLog = new System.Windows.Forms.TabPage();
			this.txtLog = new System.Windows.Forms.TextBox();
			this.tpConfig = new System.Windows.Forms.TabPage();
			this.panelScriptsConfig = new System.Windows.Forms.Panel();
			this.label5 = new System.Windows.Forms.Label();
			this.dgScriptsConfig = new System.Windows.Forms.DataGrid();
			this.cmScriptsConfig = new System.Windows.Forms.ContextMenu();
			this.miBrowse = new System.Windows.Forms.MenuItem();
			this.configuration = new RalveTec.Configuration();
			this.dgtsScriptsConfig = new System.Windows.Forms.DataGridTableStyle();
			this.dataGridTextBoxColumn1 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn2 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn3 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.splitter4 = new System.Windows.Forms.Splitter();
			this.panelMasters = new System.Windows.Forms.Panel();
			this.label4 = new System.Windows.Forms.Label();
			this.dgMastersConfig = new System.Windows.Forms.DataGrid();
			this.dgtsMasters = new System.Windows.Forms.DataGridTableStyle();
			this.dataGridTextBoxColumn4 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn5 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.dataGridTextBoxColumn6 = new System.Windows.Forms.DataGridTextBoxColumn();
			this.panelValues = new System.Windows.Forms.Panel();
			this.cbLogLevel = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.nudUpdateTimeout = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.txtBaseUrl = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.nudTCPServerPort = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.tbConfiguration = new System.Windows.Forms.ToolBar();
			this.tbbSaveConfig = new System.Windows.Forms.ToolBarButton();
			this.tbbConfigHelp = new System.Windows.Forms.ToolBarButton();
			this.tpServices = new System.Windows.Forms.TabPage();
			this.dgServices = new System.Windows.Forms.DataGrid();
			this.services = new RalveTec.Services();
			this.tbServices = new System.Windows.Forms.ToolBar();
			this.tbbStartService = new System.Windows.Forms.ToolBarButton();
			this.tbbStopService = new System.Windows.Forms.ToolBarButton();
			this.tbbServicesHelp = new System.Windows.Forms.ToolBarButton();
			this.updateTimer = new System.Timers.Timer();
			this.ofdScriptPath = new System.Windows.Forms.OpenFileDialog();
			this.sfdStatFile = new System.Windows.Forms.SaveFileDialog();
			this.deDomain = new System.DirectoryServices.DirectoryEntry();
			this.deComputer = new System.DirectoryServices.DirectoryEntry();
			// The name goes through the constructor: Mono's ServiceName setter calls the service
			// control manager, which it does not implement.
			this.scMasterService = new System.ServiceProcess.ServiceController("RALMEFENMasterService");
			this.tcMain.SuspendLayout();
			this.tpMaster.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.axLockIt)).BeginInit();
			this.masterPanel.SuspendLayout();
			this.detailPanel.SuspendLayout();
			this.panelView.SuspendLayout();
			this.panelTree.SuspendLayout();
			this.mastersPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgMasters)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.runnersList)).BeginInit();
			this.tpScripts.SuspendLayout();
			this.panelScriptsDetail.SuspendLayout();
			this.panelScripts.SuspendLayout();
			this.tpErrors.SuspendLayout();
			this.panelErrorDetail.SuspendLayout();
			this.panelErrors.SuspendLayout();
			this.tpLog.SuspendLayout();
			this.tpConfig.SuspendLayout();
			this.panelScriptsConfig.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgScriptsConfig)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.configuration)).BeginInit();
			this.panelMasters.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgMastersConfig)).BeginInit();
			this.panelValues.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.nudUpdateTimeout)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudTCPServerPort)).BeginInit();
			this.tpServices.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgServices)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.services)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.updateTimer)).BeginInit();
			this.SuspendLayout();
			// 
			// tcMain
			// 
			this.tcMain.Controls.Add(this.tpMaster);
			this.tcMain.Controls.Add(this.tpScripts);
			this.tcMain.Controls.Add(this.tpErrors);
			this.tcMain.Controls.Add(this.tpLog);
			this.tcMain.Controls.Add(this.tpConfig);
			this.tcMain.Controls.Add(this.tpServices);
			this.tcMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tcMain.Location = new System.Drawing.Point(0, 0);
			this.tcMain.Name = "tcMain";
			this.tcMain.SelectedIndex = 0;
			this.tcMain.Size = new System.Drawing.Size(576, 294);
			this.tcMain.TabIndex = 0;
			this.tcMain.SelectedIndexChanged += new System.EventHandler(this.tcMain_SelectedIndexChanged);
			// 
			// tpMaster
			// 
			this.tpMaster.Controls.Add(this.axLockIt);
			this.tpMaster.Controls.Add(this.masterPanel);
			this.tpMaster.Controls.Add(this.splitter1);
			this.tpMaster.Controls.Add(this.mastersPanel);
			this.tpMaster.Controls.Add(this.tbMasters);
			this.tpMaster.Location = new System.Drawing.Point(4, 22);
			this.tpMaster.Name = "tpMaster";
			this.tpMaster.Size = new System.Drawing.Size(568, 268);
			this.tpMaster.TabIndex = 0;
			this.tpMaster.Text = "Masters";
			// 
			// axLockIt
			// 
			this.axLockIt.ContainingControl = this;
			this.axLockIt.Location = new System.Drawing.Point(496, 0);
			this.axLockIt.Name = "axLockIt";
			this.axLockIt.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axLockIt.OcxState")));
			this.axLockIt.Size = new System.Drawing.Size(75, 45);
			this.axLockIt.TabIndex = 4;
			this.axLockIt.OnExpired += new System.EventHandler(this.axLockIt_OnExpired);
			this.axLockIt.OnBackDate += new System.EventHandler(this.axLockIt_OnBackDate);
			this.axLockIt.OnIllegal += new System.EventHandler(this.axLockIt_OnIllegal);
			this.axLockIt.OnMaxtimes += new System.EventHandler(this.axLockIt_OnMaxtimes);
			this.axLockIt.OnMissing += new System.EventHandler(this.axLockIt_OnMissing);
			// 
			// masterPanel
			// 
			this.masterPanel.Controls.Add(this.detailPanel);
			this.masterPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.masterPanel.Location = new System.Drawing.Point(251, 28);
			this.masterPanel.Name = "masterPanel";
			this.masterPanel.Size = new System.Drawing.Size(317, 240);
			this.masterPanel.TabIndex = 3;
			// 
			// detailPanel
			// 
			this.detailPanel.Controls.Add(this.panelView);
			this.detailPanel.Controls.Add(this.splitter2);
			this.detailPanel.Controls.Add(this.panelTree);
			this.detailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.detailPanel.Location = new System.Drawing.Point(0, 0);
			this.detailPanel.Name = "detailPanel";
			this.detailPanel.Size = new System.Drawing.Size(317, 240);
			this.detailPanel.TabIndex = 2;
			// 
			// panelView
			// 
			this.panelView.Controls.Add(this.rtbDetails);
			this.panelView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelView.Location = new System.Drawing.Point(0, 103);
			this.panelView.Name = "panelView";
			this.panelView.Size = new System.Drawing.Size(317, 137);
			this.panelView.TabIndex = 2;
			// 
			// rtbDetails
			// 
			this.rtbDetails.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbDetails.Location = new System.Drawing.Point(0, 0);
			this.rtbDetails.Name = "rtbDetails";
			this.rtbDetails.Size = new System.Drawing.Size(317, 137);
			this.rtbDetails.TabIndex = 0;
			this.rtbDetails.Text = "";
			// 
			// splitter2
			// 
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point(0, 100);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(317, 3);
			this.splitter2.TabIndex = 1;
			this.splitter2.TabStop = false;
			// 
			// panelTree
			// 
			this.panelTree.Controls.Add(this.tvStatistic);
			this.panelTree.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelTree.Location = new System.Drawing.Point(0, 0);
			this.panelTree.Name = "panelTree";
			this.panelTree.Size = new System.Drawing.Size(317, 100);
			this.panelTree.TabIndex = 0;
			// 
			// tvStatistic
			// 
			this.tvStatistic.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tvStatistic.ImageIndex = -1;
			this.tvStatistic.Location = new System.Drawing.Point(0, 0);
			this.tvStatistic.Name = "tvStatistic";
			this.tvStatistic.SelectedImageIndex = -1;
			this.tvStatistic.Size = new System.Drawing.Size(317, 100);
			this.tvStatistic.TabIndex = 0;
			this.tvStatistic.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterExpand);
			this.tvStatistic.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterCollapse);
			this.tvStatistic.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterSelect);
			this.tvStatistic.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.tvStatistic_BeforeSelect);
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(248, 28);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(3, 240);
			this.splitter1.TabIndex = 2;
			this.splitter1.TabStop = false;
			// 
			// mastersPanel
			// 
			this.mastersPanel.Controls.Add(this.dgMasters);
			this.mastersPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.mastersPanel.Location = new System.Drawing.Point(0, 28);
			this.mastersPanel.Name = "mastersPanel";
			this.mastersPanel.Size = new System.Drawing.Size(248, 240);
			this.mastersPanel.TabIndex = 1;
			// 
			// dgMasters
			// 
			this.dgMasters.AllowNavigation = false;
			this.dgMasters.DataMember = "Master";
			this.dgMasters.DataSource = this.runnersList;
			this.dgMasters.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgMasters.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgMasters.Location = new System.Drawing.Point(0, 0);
			this.dgMasters.Name = "dgMasters";
			this.dgMasters.ReadOnly = true;
			this.dgMasters.Size = new System.Drawing.Size(248, 240);
			this.dgMasters.TabIndex = 0;
			// 
			// runnersList
			// 
			this.runnersList.DataSetName = "RunnersList";
			this.runnersList.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// tbMasters
			// 
			this.tbMasters.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbMasters.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						 this.tbbRunScript,
																						 this.tbbMastersStop,
																						 this.tbbMastersSaveStat,
																						 this.tbbMastersHelp});
			this.tbMasters.DropDownArrows = true;
			this.tbMasters.ImageList = this.ilMain;
			this.tbMasters.Location = new System.Drawing.Point(0, 0);
			this.tbMasters.Name = "tbMasters";
			this.tbMasters.ShowToolTips = true;
			this.tbMasters.Size = new System.Drawing.Size(568, 28);
			this.tbMasters.TabIndex = 0;
			this.tbMasters.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbMasters_ButtonClick);
			// 
			// tbbRunScript
			// 
			this.tbbRunScript.ImageIndex = 0;
			this.tbbRunScript.ToolTipText = "Run Scripts";
			// 
			// tbbMastersStop
			// 
			this.tbbMastersStop.ImageIndex = 2;
			this.tbbMastersStop.ToolTipText = "Stop running";
			// 
			// tbbMastersSaveStat
			// 
			this.tbbMastersSaveStat.ImageIndex = 1;
			this.tbbMastersSaveStat.ToolTipText = "Save statistic";
			// 
			// tbbMastersHelp
			// 
			this.tbbMastersHelp.DropDownMenu = this.cmHelp;
			this.tbbMastersHelp.ImageIndex = 3;
			this.tbbMastersHelp.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.tbbMastersHelp.ToolTipText = "Help";
			// 
			// cmHelp
			// 
			this.cmHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.miHelp,
																				   this.miAbout});
			// 
			// miHelp
			// 
			this.miHelp.Index = 0;
			this.miHelp.Text = "Help";
			// 
			// miAbout
			// 
			this.miAbout.Index = 1;
			this.miAbout.Text = "About ...";
			this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
			// 
			// ilMain
			// 
			this.ilMain.ImageSize = new System.Drawing.Size(16, 16);
			this.ilMain.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilMain.ImageStream")));
			this.ilMain.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// tpScripts
			// 
			this.tpScripts.Controls.Add(this.panelScriptsDetail);
			this.tpScripts.Controls.Add(this.splitter3);
			this.tpScripts.Controls.Add(this.panelScripts);
			this.tpScripts.Controls.Add(this.tbScripts);
			this.tpScripts.Location = new System.Drawing.Point(4, 22);
			this.tpScripts.Name = "tpScripts";
			this.tpScripts.Size = new System.Drawing.Size(568, 268);
			this.tpScripts.TabIndex = 1;
			this.tpScripts.Text = "Scripts";
			// 
			// panelScriptsDetail
			// 
			this.panelScriptsDetail.Controls.Add(this.rtbScriptDetails);
			this.panelScriptsDetail.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelScriptsDetail.Location = new System.Drawing.Point(203, 42);
			this.panelScriptsDetail.Name = "panelScriptsDetail";
			this.panelScriptsDetail.Size = new System.Drawing.Size(365, 226);
			this.panelScriptsDetail.TabIndex = 3;
			// 
			// rtbScriptDetails
			// 
			this.rtbScriptDetails.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbScriptDetails.Location = new System.Drawing.Point(0, 0);
			this.rtbScriptDetails.Name = "rtbScriptDetails";
			this.rtbScriptDetails.Size = new System.Drawing.Size(365, 226);
			this.rtbScriptDetails.TabIndex = 0;
			this.rtbScriptDetails.Text = "";
			// 
			// splitter3
			// 
			this.splitter3.Location = new System.Drawing.Point(200, 42);
			this.splitter3.Name = "splitter3";
			this.splitter3.Size = new System.Drawing.Size(3, 226);
			this.splitter3.TabIndex = 2;
			this.splitter3.TabStop = false;
			// 
			// panelScripts
			// 
			this.panelScripts.Controls.Add(this.tvScripts);
			this.panelScripts.Dock = System.Windows.Forms.DockStyle.Left;
			this.panelScripts.Location = new System.Drawing.Point(0, 42);
			this.panelScripts.Name = "panelScripts";
			this.panelScripts.Size = new System.Drawing.Size(200, 226);
			this.panelScripts.TabIndex = 1;
			// 
			// tvScripts
			// 
			this.tvScripts.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tvScripts.ImageIndex = -1;
			this.tvScripts.Location = new System.Drawing.Point(0, 0);
			this.tvScripts.Name = "tvScripts";
			this.tvScripts.SelectedImageIndex = -1;
			this.tvScripts.Size = new System.Drawing.Size(200, 226);
			this.tvScripts.TabIndex = 0;
			this.tvScripts.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterExpand);
			this.tvScripts.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterCollapse);
			this.tvScripts.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterSelect);
			this.tvScripts.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.tvStatistic_BeforeSelect);
			// 
			// tbScripts
			// 
			this.tbScripts.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbScripts.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						 this.tbbScriptsRunScript,
																						 this.tbbScriptsStop,
																						 this.tbbScriptsSaveStat,
																						 this.tbbScriptsHelp});
			this.tbScripts.DropDownArrows = true;
			this.tbScripts.ImageList = this.ilMain;
			this.tbScripts.Location = new System.Drawing.Point(0, 0);
			this.tbScripts.Name = "tbScripts";
			this.tbScripts.ShowToolTips = true;
			this.tbScripts.Size = new System.Drawing.Size(568, 42);
			this.tbScripts.TabIndex = 0;
			this.tbScripts.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbMasters_ButtonClick);
			// 
			// tbbScriptsRunScript
			// 
			this.tbbScriptsRunScript.ImageIndex = 0;
			this.tbbScriptsRunScript.ToolTipText = "Run Scripts";
			// 
			// tbbScriptsStop
			// 
			this.tbbScriptsStop.ImageIndex = 2;
			// 
			// tbbScriptsSaveStat
			// 
			this.tbbScriptsSaveStat.ImageIndex = 1;
			this.tbbScriptsSaveStat.ToolTipText = "Save statistic";
			// 
			// tbbScriptsHelp
			// 
			this.tbbScriptsHelp.DropDownMenu = this.cmHelp;
			this.tbbScriptsHelp.ImageIndex = 3;
			this.tbbScriptsHelp.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.tbbScriptsHelp.ToolTipText = "Help";
			// 
			// tpErrors
			// 
			this.tpErrors.Controls.Add(this.panelErrorDetail);
			this.tpErrors.Controls.Add(this.splitter5);
			this.tpErrors.Controls.Add(this.panelErrors);
			this.tpErrors.Controls.Add(this.tbErrors);
			this.tpErrors.Location = new System.Drawing.Point(4, 22);
			this.tpErrors.Name = "tpErrors";
			this.tpErrors.Size = new System.Drawing.Size(568, 268);
			this.tpErrors.TabIndex = 2;
			this.tpErrors.Text = "Errors";
			// 
			// panelErrorDetail
			// 
			this.panelErrorDetail.Controls.Add(this.rtbErrorDetail);
			this.panelErrorDetail.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelErrorDetail.Location = new System.Drawing.Point(203, 42);
			this.panelErrorDetail.Name = "panelErrorDetail";
			this.panelErrorDetail.Size = new System.Drawing.Size(365, 226);
			this.panelErrorDetail.TabIndex = 3;
			// 
			// rtbErrorDetail
			// 
			this.rtbErrorDetail.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbErrorDetail.Location = new System.Drawing.Point(0, 0);
			this.rtbErrorDetail.Name = "rtbErrorDetail";
			this.rtbErrorDetail.Size = new System.Drawing.Size(365, 226);
			this.rtbErrorDetail.TabIndex = 0;
			this.rtbErrorDetail.Text = "";
			// 
			// splitter5
			// 
			this.splitter5.Location = new System.Drawing.Point(200, 42);
			this.splitter5.Name = "splitter5";
			this.splitter5.Size = new System.Drawing.Size(3, 226);
			this.splitter5.TabIndex = 2;
			this.splitter5.TabStop = false;
			// 
			// panelErrors
			// 
			this.panelErrors.Controls.Add(this.tvErrors);
			this.panelErrors.Dock = System.Windows.Forms.DockStyle.Left;
			this.panelErrors.Location = new System.Drawing.Point(0, 42);
			this.panelErrors.Name = "panelErrors";
			this.panelErrors.Size = new System.Drawing.Size(200, 226);
			this.panelErrors.TabIndex = 1;
			// 
			// tvErrors
			// 
			this.tvErrors.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tvErrors.ImageIndex = -1;
			this.tvErrors.Location = new System.Drawing.Point(0, 0);
			this.tvErrors.Name = "tvErrors";
			this.tvErrors.SelectedImageIndex = -1;
			this.tvErrors.Size = new System.Drawing.Size(200, 226);
			this.tvErrors.TabIndex = 0;
			this.tvErrors.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterExpand);
			this.tvErrors.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterCollapse);
			this.tvErrors.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvStatistic_AfterSelect);
			this.tvErrors.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.tvStatistic_BeforeSelect);
			// 
			// tbErrors
			// 
			this.tbErrors.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbErrors.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.tbbErrorsSaveStat,
																						this.tbbErrorsHelp});
			this.tbErrors.DropDownArrows = true;
			this.tbErrors.ImageList = this.ilMain;
			this.tbErrors.Location = new System.Drawing.Point(0, 0);
			this.tbErrors.Name = "tbErrors";
			this.tbErrors.ShowToolTips = true;
			this.tbErrors.Size = new System.Drawing.Size(568, 42);
			this.tbErrors.TabIndex = 0;
			this.tbErrors.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbMasters_ButtonClick);
			// 
			// tbbErrorsSaveStat
			// 
			this.tbbErrorsSaveStat.ImageIndex = 1;
			this.tbbErrorsSaveStat.ToolTipText = "Save statistic";
			// 
			// tbbErrorsHelp
			// 
			this.tbbErrorsHelp.DropDownMenu = this.cmHelp;
			this.tbbErrorsHelp.ImageIndex = 3;
			this.tbbErrorsHelp.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.tbbErrorsHelp.ToolTipText = "Help";
			// 
			// tpLog
			// 
			this.tpLog.Controls.Add(this.txtLog);
			this.tpLog.Location = new System.Drawing.Point(4, 22);
			this.tpLog.Name = "tpLog";
			this.tpLog.Size = new System.Drawing.Size(568, 268);
			this.tpLog.TabIndex = 3;
			this.tpLog.Text = "Log";
			// 
			// txtLog
			// 
			this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtLog.Location = new System.Drawing.Point(0, 0);
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtLog.Size = new System.Drawing.Size(568, 268);
			this.txtLog.TabIndex = 0;
			this.txtLog.Text = "";
			// 
			// tpConfig
			// 
			this.tpConfig.Controls.Add(this.panelScriptsConfig);
			this.tpConfig.Controls.Add(this.splitter4);
			this.tpConfig.Controls.Add(this.panelMasters);
			this.tpConfig.Controls.Add(this.panelValues);
			this.tpConfig.Controls.Add(this.tbConfiguration);
			this.tpConfig.Location = new System.Drawing.Point(4, 22);
			this.tpConfig.Name = "tpConfig";
			this.tpConfig.Size = new System.Drawing.Size(568, 268);
			this.tpConfig.TabIndex = 4;
			this.tpConfig.Text = "Configuration";
			// 
			// panelScriptsConfig
			// 
			this.panelScriptsConfig.Controls.Add(this.label5);
			this.panelScriptsConfig.Controls.Add(this.dgScriptsConfig);
			this.panelScriptsConfig.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelScriptsConfig.Location = new System.Drawing.Point(0, 185);
			this.panelScriptsConfig.Name = "panelScriptsConfig";
			this.panelScriptsConfig.Size = new System.Drawing.Size(568, 83);
			this.panelScriptsConfig.TabIndex = 4;
			// 
			// label5
			// 
			this.label5.Dock = System.Windows.Forms.DockStyle.Top;
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label5.Location = new System.Drawing.Point(0, 0);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(568, 16);
			this.label5.TabIndex = 1;
			this.label5.Text = "Scripts";
			this.label5.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// dgScriptsConfig
			// 
			this.dgScriptsConfig.ContextMenu = this.cmScriptsConfig;
			this.dgScriptsConfig.DataMember = "Script";
			this.dgScriptsConfig.DataSource = this.configuration;
			this.dgScriptsConfig.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgScriptsConfig.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgScriptsConfig.Location = new System.Drawing.Point(0, 0);
			this.dgScriptsConfig.Name = "dgScriptsConfig";
			this.dgScriptsConfig.Size = new System.Drawing.Size(568, 83);
			this.dgScriptsConfig.TabIndex = 0;
			this.dgScriptsConfig.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																										this.dgtsScriptsConfig});
			// 
			// cmScriptsConfig
			// 
			this.cmScriptsConfig.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.miBrowse});
			this.cmScriptsConfig.Popup += new System.EventHandler(this.cmScriptsConfig_Popup);
			// 
			// miBrowse
			// 
			this.miBrowse.Index = 0;
			this.miBrowse.Shortcut = System.Windows.Forms.Shortcut.CtrlB;
			this.miBrowse.Text = "Browse ...";
			this.miBrowse.Click += new System.EventHandler(this.miBrowse_Click);
			// 
			// configuration
			// 
			this.configuration.DataSetName = "Configuration";
			this.configuration.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// dgtsScriptsConfig
			// 
			this.dgtsScriptsConfig.DataGrid = this.dgScriptsConfig;
			this.dgtsScriptsConfig.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																												this.dataGridTextBoxColumn1,
																												this.dataGridTextBoxColumn2,
																												this.dataGridTextBoxColumn3});
			this.dgtsScriptsConfig.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgtsScriptsConfig.MappingName = "Script";
			// 
			// dataGridTextBoxColumn1
			// 
			this.dataGridTextBoxColumn1.Format = "";
			this.dataGridTextBoxColumn1.FormatInfo = null;
			this.dataGridTextBoxColumn1.HeaderText = "Name";
			this.dataGridTextBoxColumn1.MappingName = "Name";
			this.dataGridTextBoxColumn1.Width = 75;
			// 
			// dataGridTextBoxColumn2
			// 
			this.dataGridTextBoxColumn2.Format = "";
			this.dataGridTextBoxColumn2.FormatInfo = null;
			this.dataGridTextBoxColumn2.HeaderText = "Description";
			this.dataGridTextBoxColumn2.MappingName = "Description";
			this.dataGridTextBoxColumn2.Width = 200;
			// 
			// dataGridTextBoxColumn3
			// 
			this.dataGridTextBoxColumn3.Format = "";
			this.dataGridTextBoxColumn3.FormatInfo = null;
			this.dataGridTextBoxColumn3.HeaderText = "Path";
			this.dataGridTextBoxColumn3.MappingName = "Path";
			this.dataGridTextBoxColumn3.Width = 200;
			// 
			// splitter4
			// 
			this.splitter4.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter4.Location = new System.Drawing.Point(0, 182);
			this.splitter4.Name = "splitter4";
			this.splitter4.Size = new System.Drawing.Size(568, 3);
			this.splitter4.TabIndex = 3;
			this.splitter4.TabStop = false;
			// 
			// panelMasters
			// 
			this.panelMasters.Controls.Add(this.label4);
			this.panelMasters.Controls.Add(this.dgMastersConfig);
			this.panelMasters.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelMasters.Location = new System.Drawing.Point(0, 110);
			this.panelMasters.Name = "panelMasters";
			this.panelMasters.Size = new System.Drawing.Size(568, 72);
			this.panelMasters.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.Dock = System.Windows.Forms.DockStyle.Top;
			this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label4.Location = new System.Drawing.Point(0, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(568, 16);
			this.label4.TabIndex = 1;
			this.label4.Text = "Masters";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// dgMastersConfig
			// 
			this.dgMastersConfig.DataMember = "Master";
			this.dgMastersConfig.DataSource = this.configuration;
			this.dgMastersConfig.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgMastersConfig.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgMastersConfig.Location = new System.Drawing.Point(0, 0);
			this.dgMastersConfig.Name = "dgMastersConfig";
			this.dgMastersConfig.Size = new System.Drawing.Size(568, 72);
			this.dgMastersConfig.TabIndex = 0;
			this.dgMastersConfig.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																										this.dgtsMasters});
			// 
			// dgtsMasters
			// 
			this.dgtsMasters.DataGrid = this.dgMastersConfig;
			this.dgtsMasters.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																										  this.dataGridTextBoxColumn4,
																										  this.dataGridTextBoxColumn5,
																										  this.dataGridTextBoxColumn6});
			this.dgtsMasters.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgtsMasters.MappingName = "Master";
			// 
			// dataGridTextBoxColumn4
			// 
			this.dataGridTextBoxColumn4.Format = "";
			this.dataGridTextBoxColumn4.FormatInfo = null;
			this.dataGridTextBoxColumn4.HeaderText = "Name";
			this.dataGridTextBoxColumn4.MappingName = "Name";
			this.dataGridTextBoxColumn4.Width = 150;
			// 
			// dataGridTextBoxColumn5
			// 
			this.dataGridTextBoxColumn5.Format = "";
			this.dataGridTextBoxColumn5.FormatInfo = null;
			this.dataGridTextBoxColumn5.HeaderText = "Host";
			this.dataGridTextBoxColumn5.MappingName = "IPAddress";
			this.dataGridTextBoxColumn5.Width = 150;
			// 
			// dataGridTextBoxColumn6
			// 
			this.dataGridTextBoxColumn6.Format = "";
			this.dataGridTextBoxColumn6.FormatInfo = null;
			this.dataGridTextBoxColumn6.HeaderText = "Port";
			this.dataGridTextBoxColumn6.MappingName = "Port";
			this.dataGridTextBoxColumn6.Width = 75;
			// 
			// panelValues
			// 
			this.panelValues.Controls.Add(this.cbLogLevel);
			this.panelValues.Controls.Add(this.label6);
			this.panelValues.Controls.Add(this.nudUpdateTimeout);
			this.panelValues.Controls.Add(this.label3);
			this.panelValues.Controls.Add(this.txtBaseUrl);
			this.panelValues.Controls.Add(this.label2);
			this.panelValues.Controls.Add(this.nudTCPServerPort);
			this.panelValues.Controls.Add(this.label1);
			this.panelValues.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelValues.Location = new System.Drawing.Point(0, 42);
			this.panelValues.Name = "panelValues";
			this.panelValues.Size = new System.Drawing.Size(568, 68);
			this.panelValues.TabIndex = 1;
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
			this.cbLogLevel.Location = new System.Drawing.Point(416, 8);
			this.cbLogLevel.Name = "cbLogLevel";
			this.cbLogLevel.Size = new System.Drawing.Size(144, 21);
			this.cbLogLevel.TabIndex = 7;
			// 
			// label6
			// 
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label6.Location = new System.Drawing.Point(352, 8);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(56, 16);
			this.label6.TabIndex = 6;
			this.label6.Text = "Log level:";
			// 
			// nudUpdateTimeout
			// 
			this.nudUpdateTimeout.Location = new System.Drawing.Point(288, 8);
			this.nudUpdateTimeout.Maximum = new System.Decimal(new int[] {
																			 2000000,
																			 0,
																			 0,
																			 0});
			this.nudUpdateTimeout.Name = "nudUpdateTimeout";
			this.nudUpdateTimeout.Size = new System.Drawing.Size(56, 20);
			this.nudUpdateTimeout.TabIndex = 5;
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label3.Location = new System.Drawing.Point(176, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(112, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "Get Updates Every:";
			// 
			// txtBaseUrl
			// 
			this.txtBaseUrl.Location = new System.Drawing.Point(112, 32);
			this.txtBaseUrl.Name = "txtBaseUrl";
			this.txtBaseUrl.Size = new System.Drawing.Size(448, 20);
			this.txtBaseUrl.TabIndex = 3;
			this.txtBaseUrl.Text = "";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label2.Location = new System.Drawing.Point(8, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Target Base URL:";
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
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "TCP Server Port:";
			// 
			// tbConfiguration
			// 
			this.tbConfiguration.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbConfiguration.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																							   this.tbbSaveConfig,
																							   this.tbbConfigHelp});
			this.tbConfiguration.DropDownArrows = true;
			this.tbConfiguration.ImageList = this.ilMain;
			this.tbConfiguration.Location = new System.Drawing.Point(0, 0);
			this.tbConfiguration.Name = "tbConfiguration";
			this.tbConfiguration.ShowToolTips = true;
			this.tbConfiguration.Size = new System.Drawing.Size(568, 42);
			this.tbConfiguration.TabIndex = 0;
			this.tbConfiguration.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbMasters_ButtonClick);
			// 
			// tbbSaveConfig
			// 
			this.tbbSaveConfig.ImageIndex = 1;
			this.tbbSaveConfig.ToolTipText = "Save Configuration";
			// 
			// tbbConfigHelp
			// 
			this.tbbConfigHelp.DropDownMenu = this.cmHelp;
			this.tbbConfigHelp.ImageIndex = 3;
			this.tbbConfigHelp.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.tbbConfigHelp.ToolTipText = "Help";
			// 
			// tpServices
			// 
			this.tpServices.Controls.Add(this.dgServices);
			this.tpServices.Controls.Add(this.tbServices);
			this.tpServices.Location = new System.Drawing.Point(4, 22);
			this.tpServices.Name = "tpServices";
			this.tpServices.Size = new System.Drawing.Size(568, 268);
			this.tpServices.TabIndex = 5;
			this.tpServices.Text = "Services";
			// 
			// dgServices
			// 
			this.dgServices.DataMember = "Domain";
			this.dgServices.DataSource = this.services;
			this.dgServices.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgServices.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgServices.Location = new System.Drawing.Point(0, 42);
			this.dgServices.Name = "dgServices";
			this.dgServices.Size = new System.Drawing.Size(568, 226);
			this.dgServices.TabIndex = 1;
			// 
			// services
			// 
			this.services.DataSetName = "Services";
			this.services.Locale = new System.Globalization.CultureInfo("en-US");
			// 
			// tbServices
			// 
			this.tbServices.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.tbServices.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						  this.tbbStartService,
																						  this.tbbStopService,
																						  this.tbbServicesHelp});
			this.tbServices.DropDownArrows = true;
			this.tbServices.ImageList = this.ilMain;
			this.tbServices.Location = new System.Drawing.Point(0, 0);
			this.tbServices.Name = "tbServices";
			this.tbServices.ShowToolTips = true;
			this.tbServices.Size = new System.Drawing.Size(568, 42);
			this.tbServices.TabIndex = 0;
			this.tbServices.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbMasters_ButtonClick);
			// 
			// tbbStartService
			// 
			this.tbbStartService.ImageIndex = 0;
			this.tbbStartService.ToolTipText = "Start Service";
			// 
			// tbbStopService
			// 
			this.tbbStopService.ImageIndex = 2;
			this.tbbStopService.ToolTipText = "Stop Service";
			// 
			// tbbServicesHelp
			// 
			this.tbbServicesHelp.DropDownMenu = this.cmHelp;
			this.tbbServicesHelp.ImageIndex = 3;
			this.tbbServicesHelp.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.tbbServicesHelp.ToolTipText = "Help";
			// 
			// updateTimer
			// 
			this.updateTimer.Interval = 1000;
			this.updateTimer.SynchronizingObject = this;
			this.updateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.updateTimer_Elapsed);
			// 
			// sfdStatFile
			// 
			this.sfdStatFile.DefaultExt = "xml";
			this.sfdStatFile.Title = "Save statistic";
			// 
			// RalveTecForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(576, 294);
			this.Controls.Add(this.tcMain);
			this.Name = "RalveTecForm";
			this.Text = "Site Center Test Administrator";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.RalveTecForm_Closing);
			this.Load += new System.EventHandler(this.RalveTecForm_Load);
			this.tcMain.ResumeLayout(false);
			this.tpMaster.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.axLockIt)).EndInit();
			this.masterPanel.ResumeLayout(false);
			this.detailPanel.ResumeLayout(false);
			this.panelView.ResumeLayout(false);
			this.panelTree.ResumeLayout(false);
			this.mastersPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgMasters)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.runnersList)).EndInit();
			this.tpScripts.ResumeLayout(false);
			this.panelScriptsDetail.ResumeLayout(false);
			this.panelScripts.ResumeLayout(false);
			this.tpErrors.ResumeLayout(false);
			this.panelErrorDetail.ResumeLayout(false);
			this.panelErrors.ResumeLayout(false);
			this.tpLog.ResumeLayout(false);
			this.tpConfig.ResumeLayout(false);
			this.panelScriptsConfig.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgScriptsConfig)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.configuration)).EndInit();
			this.panelMasters.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgMastersConfig)).EndInit();
			this.panelValues.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.nudUpdateTimeout)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudTCPServerPort)).EndInit();
			this.tpServices.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgServices)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.services)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.updateTimer)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The trailing separator makes the Uri name a folder, so resources such as
			// "config.xml" resolve inside the executable's folder and not beside it.
			string	path = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar;
			// The loader resolves relative names against this base, so the base must be set before
			// the form's constructor reads "config.xml".
			XMLResourcesLoader.setBaseResourcesPath(new Uri(path));
			Application.Run(new RalveTecForm());
		}

		/// <summary>
		/// Tells UpdateStatistic what to refresh for one queued change. MastersTable rebuilds only
		/// the masters grid. MasterAndView rebuilds the grid and the whole tree of the current tab.
		/// SubTree adds one new element to the tree, and NodeView redraws one existing node. Items
		/// with None are dequeued and dropped.
		/// </summary>
		public enum UpdateMode
		{
			None,
			MasterAndView,
			MastersTable,
			SubTree,
			NodeView
		}

		/// <summary>
		/// One queued change: the refresh mode and the statistic element it concerns.
		/// </summary>
		public class UpdateElement
		{
			private UpdateMode	mode;
			private XmlElement	update;

			/// <summary>
			/// The pair is read-only once built. Readers get the mode and the element through the
			/// two properties below.
			/// </summary>
			public UpdateElement(UpdateMode mode, XmlElement update)
			{
				this.mode	= mode;
				this.update	= update;
			}

			public UpdateMode Mode
			{ get { return mode; } }

			public XmlElement Update
			{ get { return update; } }
		}

		/// <summary>
		/// Bound to UpdateStatistic in the constructor and passed to Invoke, so the queue is
		/// drained on the UI thread.
		/// </summary>
		private delegate void	UpdateStatisticDeligate();
		private UpdateStatisticDeligate	updateStatisticDeligate;

		/// <summary>
		/// Runs the license checks before any master is contacted. The control's OnExpired,
		/// OnBackDate, OnIllegal, OnMaxtimes and OnMissing events are wired to handlers that each
		/// call Application.Exit.
		/// </summary>
		private void RalveTecForm_Load(object sender, System.EventArgs e)
		{
			// Check box
			axLockIt.AntiDump();
			axLockIt.EnhSoftIce();
			axLockIt.AntiCode(true);
			axLockIt.Events(true);
			axLockIt.Visible	= false;
			axLockIt.UseBios(1);
			axLockIt.SetPath(Application.StartupPath);
			axLockIt.Hidden = false;
			axLockIt.SetOrderButton(0);
			axLockIt.GetTrialStatus();

			// Connecting happens here rather than in the constructor, after the server whose
			// InitiateClient and SendTo it uses has already started.
			ConnectToMasters();
		}

		private void ConnectToMasters()
		{
			// Connect to Masters
			Hashtable	masters	= resources.getMap("Masters");
			// The local masters map shadows the field. It holds the configured "address:port" keys
			// with display names as values, not connections.
			foreach (DictionaryEntry de in masters)
			{
				// The key is split at its first colon, so "somehost:5020" gives the address
				// "somehost" and the port 5020. Keys without a colon are skipped. The port is
				// parsed outside the try, so a key such as "somehost:x" throws out of this method.
				int	position	= ((string)de.Key).IndexOf(":");
				if (position >= 0)
				{
					string	ipAddress	= ((string)de.Key).Substring(0, position);
					int	port		= Int32.Parse(((string)de.Key).Substring(position + 1));

					// A master that cannot be reached is skipped silently so the remaining masters
					// are still contacted. The login must go out before RegisterAdmin on the same
					// connection.
					try
					{
						// Try to connect and login
						server.InitiateClient(ipAddress, port, "<Login/>");
						server.SendTo(ipAddress, port, @"<RegisterAdmin Name=""" + Dns.GetHostName() + @"""/>");
					}
					catch(Exception)
					{
					}
				}
			}
		}

		private void RalveTecForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			TCPServer.Client	client;
			// Every connected master gets an UnregisterAdmin message before the server is stopped
			// further down.
			foreach (DictionaryEntry master in masters)
			{
				// The values of the table are the TCPServer.Client connections, one per master.
				client = (TCPServer.Client)master.Value;
				client.Send(@"<UnregisterAdmin Name=""" + Dns.GetHostName() + @"""/>");
			}

			// The flag is cleared before the pulse so the update thread, once woken, leaves its
			// loop. The lock is required because Monitor.Pulse throws unless the caller owns the
			// monitor. The update thread holds it while its Invoke waits for this thread, so the
			// calls waiting here run until the lock comes free.
			runUpdateThread = false;
			while (!System.Threading.Monitor.TryEnter(statistic, 100))
				Application.DoEvents();
			try
			{
				System.Threading.Monitor.Pulse(statistic);
			}
			finally
			{
				System.Threading.Monitor.Exit(statistic);
			}
			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStopped");
			// The server is stopped only after this pause, which follows the unregister sends and
			// the wake-up of the update thread. The logger is stopped last so those steps can
			// still log.
			System.Threading.Thread.Sleep(2000);
			server.Stop();
			System.Threading.Thread.Sleep(100);
			Logger.StopCommonLogger();
		}

		/// <summary>
		/// Runs on the UI thread through Invoke. It holds the updates lock for the whole drain, so
		/// whoever fills the queue must lock the same Queue object. It stops once Count reaches
		/// zero, and an empty queue does nothing.
		/// </summary>
		private void UpdateStatistic()
		{
			// Locks updates, not statistic. UpdateThread already holds the statistic lock while
			// its Invoke waits for this method.
			lock(updates)
			{
				while (updates.Count > 0)
				{
					// Items leave the queue in the order they were added, so several changes to
					// one element are applied in sequence.
					UpdateElement	updElement = (UpdateElement)updates.Dequeue();

					if (updElement.Mode != UpdateMode.None)
					{
						if (updElement.Mode == UpdateMode.MastersTable || 
							updElement.Mode == UpdateMode.MasterAndView)
						{
							// remember position for Masters
							int	servPos	= BindingContext[runnersList, "Master"].Position;
							// remember position for Master -> Script
							int	scrPos	= BindingContext[runnersList, "Master.MasterScript"].Position;
							// remember position for Script -> Runners
							int	runPos	= BindingContext[runnersList, "Script.ScriptRunner"].Position;

							// Binding is suspended while the table is rebuilt so the grids and
							// PositionChanged do not react to each intermediate row.
							BindingContext[runnersList, "Master"].SuspendBinding();
							BindingContext[runnersList, "Master.MasterScript"].SuspendBinding();
							BindingContext[runnersList, "Script.ScriptRunner"].SuspendBinding();

							// DataSet.Clear empties every table, but only Master rows are added
							// back. The script and runner tables therefore stay empty after a
							// rebuild.
							runnersList.Clear();
							// Each Master element of the statistic gives one grid row with Name,
							// IPAddress and State. Other attributes and child elements are not
							// copied.
							XmlNodeList	nl = statistic.DocumentElement.SelectNodes("Masters/Master");
							foreach (XmlElement node in nl)
							{
								RunnersList.MasterRow	master = runnersList.Master.NewMasterRow();
								master.Name		= node.GetAttribute("Name");
								master.IPAddress	= node.GetAttribute("IPAddress");
								master.State		= node.GetAttribute("State");
								runnersList.Master.Rows.Add(master);
							}

							// Running a script needs at least one known master.
							if (runnersList.Master.Rows.Count > 0)
								tbbRunScript.Enabled = true;
							else
								tbbRunScript.Enabled = false;

							BindingContext[runnersList, "Master"].ResumeBinding();
							BindingContext[runnersList, "Master.MasterScript"].ResumeBinding();
							BindingContext[runnersList, "Script.ScriptRunner"].ResumeBinding();

							// Positions are restored by index, not by master name. If the rebuilt
							// list orders the masters differently, the same row number is
							// selected, which may then be another master.
							BindingContext[runnersList, "Master"].Position				= servPos;
							BindingContext[runnersList, "Master.MasterScript"].Position	= scrPos;
							BindingContext[runnersList, "Script.ScriptRunner"].Position	= runPos;
						}

						// NodeView and SubTree change only part of the tree of the visible tab.
						// MasterAndView rebuilds that tree completely.
						if (updElement.Mode == UpdateMode.NodeView || updElement.Mode == UpdateMode.SubTree)
							UpdateTreeView(updElement);
						else if (updElement.Mode == UpdateMode.MasterAndView)
							UpdateTreeView();
					}
				}
			}
		}

		/// <summary>
		/// Adds one top-level node in tvErrors for an error type and lists every Error of that type
		/// below it. UpdateTreeView calls this in a fixed order, ScriptExecutionErrors, HTTPErrors,
		/// Timeouts, NotValid, and the SubTree branch relies on that order when it picks a root
		/// node by index.
		/// </summary>
		private void AddErrors(string errorType)
		{
			string		errorsName;
			switch (errorType)
			{
				case "ScriptExecutionErrors":
					errorsName	= "Script Execution Errors";
					break;
				case "HTTPErrors":
					errorsName	= "HTTP Errors";
					break;
				case "Timeouts":
					errorsName	= "Timeouts";
					break;
				case "NotValid":
					errorsName	= "Not Valid Responses";
					break;
				default:
					errorsName	= "Unknown error";
					break;
			}
			// Nodes.Add returns the new node's index, which is used to fetch the node back. The
			// group node gets no Tag, so its expanded state is not stored in the statistic.
			int		index		= tvErrors.Nodes.Add(new TreeNode(errorsName));
			TreeNode	errorNode	= tvErrors.Nodes[index];
			XPathNavigator	xpn		= statistic.CreateNavigator();
			// The error type is inserted into the XPath literal as it stands.
			XPathExpression	xpe		= xpn.Compile(@"//Error[@Type=""" + errorType + @"""]");
			// Error sits four levels below Master (Master/Script/ScriptRunner/Errors/Error). The
			// sort is therefore by master name, then script name, then runner ThreadId compared as
			// a number.
			xpe.AddSort("../../../../@Name",	XmlSortOrder.Ascending, XmlCaseOrder.None, "", XmlDataType.Text);
			xpe.AddSort("../../../@Name",		XmlSortOrder.Ascending, XmlCaseOrder.None, "", XmlDataType.Text);
			xpe.AddSort("../../@ThreadId",		XmlSortOrder.Ascending, XmlCaseOrder.None, "", XmlDataType.Number);
			// Example of the sort: errors of master "a" come before those of "b". Within one
			// script, runner 10 comes after runner 9, because ThreadId is compared as a number,
			// not as text.
			XPathNodeIterator	xpni		= xpn.Select(xpe);
			TreeNode		errorsNode;

			while (xpni.MoveNext())
			{
				index		= errorNode.Nodes.Add(new TreeNode());
				errorsNode	= errorNode.Nodes[index];
				// The "Error" mode makes SetNodeView append the master, script and runner to the
				// caption, since the node sits directly under its group.
				SetNodeView(errorsNode, (XmlElement)((IHasXmlNode) xpni.Current).GetNode(), "Error");
			}
		}

		/// <summary>
		/// Finds the tree node whose Tag stands for the same statistic element as statNode. Nodes
		/// are matched by comparing element name and ID attribute up the chain of ancestors, not by
		/// reference. With a null treeNode it searches the tree of the selected tab. It returns
		/// null when nothing matches or when another tab is shown.
		/// </summary>
		private TreeNode GetTreeViewNode(XmlElement statNode, TreeNode treeNode)
		{
			TreeNode	retval	= null;
			if (treeNode == null)
			{
				// With no starting node, the visible tab decides which tree is searched. The Log,
				// Configuration and Services tabs fall through and return null.
				if (tcMain.SelectedTab.Equals(tpMaster))
				{
					// Only the first root is searched, because the Masters tree shows a single
					// master; it is empty while no master is shown.
					if (tvStatistic.Nodes.Count > 0)
						retval	= GetTreeViewNode(statNode, tvStatistic.Nodes[0]);
				}
				else if (tcMain.SelectedTab.Equals(tpScripts))
				{
					foreach (TreeNode node in tvScripts.Nodes)
					{
						// Roots are searched in order, and the first match wins.
						retval	= GetTreeViewNode(statNode, node);
						if (retval != null)
							break;
					}
				}
				else if (tcMain.SelectedTab.Equals(tpErrors))
				{
					foreach (TreeNode node in tvErrors.Nodes)
					{
						retval	= GetTreeViewNode(statNode, node);
						if (retval != null)
							break;
					}
				}
			}
			else
			{
				bool		nodeFound	= true;
				XmlElement	node		= (XmlElement)treeNode.Tag;
				// A node without a Tag, such as an error group root, cannot match itself, but its
				// children are still searched.
				if (node != null)
				{
					XmlElement	parentNode	= statNode;
					string		idAttr;
					// The walk climbs both chains in step and stops at the first parent that is
					// the document. A match therefore needs equal names and IDs at every level
					// until one chain ends.
					do
					{
						idAttr	= Statistic.GetIDAttribute(parentNode.LocalName, true);
						// Example: a ScriptRunner statNode matches a node tagged with a
						// ScriptRunner only if their IDs agree. Then the two Script parents must
						// agree, then the two Masters, and so on up to the root element. The two
						// element objects may be different.
						if (parentNode.LocalName != node.LocalName || 
							parentNode.GetAttribute(idAttr) != node.GetAttribute(idAttr))
						{
							nodeFound	= false;
							break;
						}
						if (node.ParentNode.NodeType == XmlNodeType.Document || parentNode.ParentNode.NodeType == XmlNodeType.Document)
							break;
						node		= (XmlElement)node.ParentNode;
						parentNode	= (XmlElement)parentNode.ParentNode;
					} while (node.NodeType != XmlNodeType.Document && parentNode.NodeType != XmlNodeType.Document);
				}
				else
					nodeFound	= false;
				// On a miss the children are searched depth first, so any match under an earlier
				// child is found before one under a later sibling.
				if (nodeFound)
					retval	= treeNode;
				else
					foreach (TreeNode t in treeNode.Nodes)
					{
						retval	= GetTreeViewNode(statNode, t);
						if (retval != null)
							break;
					}
			}
			return retval;
		}

		/// <summary>
		/// Applies one partial change to the tree of the visible tab. Changes that concern another
		/// tab are ignored, because switching tabs rebuilds that tab's tree.
		/// </summary>
		private void UpdateTreeView(UpdateElement update)
		{
			string	mode	= "";
			TreeView tv	= null;
			// Only the Masters, Scripts and Errors tabs have a tree. On the other tabs tv stays
			// null, and the NodeView branch never reaches it there, because GetTreeViewNode
			// returns null for those tabs.
			if (tcMain.SelectedTab.Equals(tpMaster))
			{
				mode	= "Master";
				tv	= tvStatistic;
			}
			else if (tcMain.SelectedTab.Equals(tpScripts))
			{
				mode	= "Script";
				tv	= tvScripts;
			}
			else if (tcMain.SelectedTab.Equals(tpErrors))
			{
				mode	= "Error";
				tv	= tvErrors;
			}

			if (update.Mode == UpdateMode.NodeView)
			{
				TreeNode	tn	= GetTreeViewNode(update.Update, null);
				if (tn != null)
				{
					// The caption and Tag are refreshed in place. The node's children are left as
					// they are.
					SetNodeView(tn, update.Update, mode);
					// The detail pane is redrawn only when the updated node is the selected one.
					if (tv.SelectedNode == tn)
						ShowNodeInfo(tn);
				}
			}
			else if (update.Mode == UpdateMode.SubTree)
			{
				// The loop climbs until an ancestor is already shown. The branch between that
				// ancestor and the changed element is then added as one new child subtree.
				if (tcMain.SelectedTab.Equals(tpMaster))
				{
					// Example: a new ScriptRunner arrives under a Script that is not shown yet.
					// The Script parent is not found, so elementUpd becomes that Script and the
					// search moves on to the Master, the root of tvStatistic. The Script is then
					// added under it with all its children, including the runner.
					XmlElement	parent		= (XmlElement)update.Update.ParentNode;
					XmlElement	elementUpd	= update.Update;
					TreeNode	tn		= null;
					// Above the root element, the document ends the climb.
					while(parent != null && (tn = GetTreeViewNode(parent, null)) == null)
					{
						elementUpd	= parent;
						// For an update under a master that is not shown, the climb passes Masters
						// and the root element. The document above them is not an XmlElement, so
						// parent becomes null and nothing is added.
						parent		= parent.ParentNode as XmlElement;
					}
					if (tn != null)
					{
						int		index	= tn.Nodes.Add(new TreeNode());
						TreeNode	child	= tn.Nodes[index];
						// AddNode creates the children before SetNodeView runs, so a stored
						// expanded state is applied to a node that already has them.
						AddNode(elementUpd, child, mode);
						SetNodeView(child, elementUpd, mode);
					}
				}
				else if (tcMain.SelectedTab.Equals(tpScripts))
				{
					XmlElement	realParent;
					// A new Master adds nothing to the Scripts tree, since that tree is grouped by
					// script and a master appears only under its scripts.
					if (update.Update.LocalName == "Master")
					{
						realParent		= null;
					}
					else if (update.Update.LocalName == "Script")
					{
						realParent		= null;
						// A new Script gets its own root, with one child for each master that has
						// a Script of that name. Each child is tagged with its Master and holds
						// that master's copy of the script's children.
						int		index	= tvScripts.Nodes.Add(new TreeNode());
						TreeNode	root	= tvScripts.Nodes[index];
						// The script name is inserted into the XPath string as it stands.
						XmlNodeList	maList	= statistic.SelectNodes(@"//Master[Script/@Name=""" + update.Update.GetAttribute("Name") + @"""]");
						foreach (XmlElement maNode in maList)
						{
							index		= root.Nodes.Add(new TreeNode());
							TreeNode child	= root.Nodes[index];
							XmlNode	scNode	= maNode.SelectSingleNode(@"Script[@Name=""" + update.Update.GetAttribute("Name") + @"""]");
							AddNode(scNode, child, "Script");
							SetNodeView(child, maNode, "Script");
						}
						SetNodeView(root, update.Update, "Script");
					}
					else if (update.Update.LocalName == "ScriptRunner")
					{
						// In the Scripts tree, runners hang under the master node inside each
						// script root. The search therefore starts from the runner's own Master.
						realParent	= (XmlElement)update.Update.ParentNode.ParentNode;
					}
					else
						realParent	= (XmlElement)update.Update.ParentNode;
					if (realParent != null)
					{
						XmlElement	elementUpd	= update.Update;
						TreeNode	tn		= null;
						while(realParent != null && (tn = GetTreeViewNode(realParent, null)) == null)
						{
							elementUpd	= realParent;
							realParent	= realParent.ParentNode as XmlElement;
						}
						if (tn != null)
						{
							int		index	= tn.Nodes.Add(new TreeNode());
							TreeNode	child	= tn.Nodes[index];
							AddNode(elementUpd, child, mode);
							SetNodeView(child, elementUpd, mode);
						}
					}
				}
				else if (tcMain.SelectedTab.Equals(tpErrors) && update.Update.LocalName == "Error")
				{
					// These indexes must match the order of the AddErrors calls in UpdateTreeView,
					// which builds the roots of tvErrors.
					int		iType;
					switch (update.Update.GetAttribute("Type"))
					{
						case "ScriptExecutionErrors":
							iType	= 0;
							break;
						case "HTTPErrors":
							iType	= 1;
							break;
						case "Timeouts":
							iType	= 2;
							break;
						case "NotValid":
							iType	= 3;
							break;
						default:
							// UpdateTreeView makes no root for another type, so it isn't shown.
							return;
					}
					// The new error goes to the end of its group, without the sort AddErrors
					// applies. The order is sorted again at the next full rebuild.
					TreeNode	root	= tvErrors.Nodes[iType];
					iType			= root.Nodes.Add(new TreeNode());
					TreeNode	errorNode	= root.Nodes[iType];
					SetNodeView(errorNode, update.Update, "Error");
				}
			}
		}

		/// <summary>
		/// Rebuilds the content of the selected tab from scratch. It runs on tab changes, on master
		/// selection changes and for MasterAndView updates.
		/// </summary>
		private void UpdateTreeView()
		{
			if (tcMain.SelectedTab.Equals(tpMaster))
			{
				int		selPos	= BindingContext[runnersList, "Master"].Position;
				// Position is -1 when the masters grid is empty. The tree is then left as it was.
				if (selPos >= 0)
				{
					tvStatistic.Nodes.Clear();
					// The master is looked up by name in the statistic, so the tree always shows
					// the statistic element rather than the grid row.
					XmlElement	masterNode	= (XmlElement)statistic.SelectSingleNode(@"//Master[@Name=""" + runnersList.Master[selPos].Name + @"""]");
					tvStatistic.Nodes.Add(new TreeNode());
					TreeNode	root		= tvStatistic.Nodes[0];
					AddNode(masterNode, root, "Master");
					SetNodeView(root, masterNode, "Master");
				}
			}
			else if (tcMain.SelectedTab.Equals(tpScripts))
			{
				// A scratch document records which script names already have a root. A script run
				// by several masters therefore gets a single root, with one child for each master.
				XmlDocument	addedNodes	= new XmlDocument();
				addedNodes.AppendChild(addedNodes.CreateElement("root"));
				tvScripts.Nodes.Clear();
				// Example: masters m1 and m2 both run "load". The first "load" element creates a
				// root with children for m1 and m2. The second is then found in addedNodes and
				// skipped.
				XmlNodeList	scriptList	= statistic.SelectNodes("//Script");
				foreach (XmlElement scNode in scriptList)
					if (addedNodes.SelectSingleNode(@"//Script[@Name=""" + scNode.GetAttribute("Name") + @"""]") == null)
					{
						int		index	= tvScripts.Nodes.Add(new TreeNode());
						TreeNode	root	= tvScripts.Nodes[index];
						XmlNodeList	maList	= statistic.SelectNodes(@"//Master[Script/@Name=""" + scNode.GetAttribute("Name") + @"""]");
						foreach (XmlElement maNode in maList)
						{
							index		= root.Nodes.Add(new TreeNode());
							TreeNode child	= root.Nodes[index];
							XmlNode	sNode	= maNode.SelectSingleNode(@"Script[@Name=""" + scNode.GetAttribute("Name") + @"""]");
							AddNode(sNode, child, "Script");
							SetNodeView(child, maNode, "Script");
						}
						// The root's Tag is the first Script element with that name, so it belongs
						// to one master only. Stop on that root therefore stops the script on that
						// master alone.
						SetNodeView(root, scNode, "Script");
						// ImportNode with deep set to false copies the element and its attributes,
						// which is all the Name lookup needs.
						addedNodes.DocumentElement.AppendChild(addedNodes.ImportNode(scNode, false));
					}
			}
			else if (tcMain.SelectedTab.Equals(tpErrors))
			{
				tvErrors.Nodes.Clear();
				AddErrors("ScriptExecutionErrors");
				AddErrors("HTTPErrors");
				AddErrors("Timeouts");
				AddErrors("NotValid");
			}
			else if (tcMain.SelectedTab.Equals(tpLog))
			{
			}
			else if (tcMain.SelectedTab.Equals(tpConfig))
			{
				// These fallbacks (5050 and 60) differ from those the constructor uses for the
				// same keys (5010 and 1).
				nudTCPServerPort.Value	= resources.getIntegerValue("TCPServer.Port", 5050); 
				nudUpdateTimeout.Value	= resources.getIntegerValue("Common.GetUpdateTimeout", 60); 
				// The combo items are in LogLevel order, so the saved number is used directly as
				// the index, with 4 being "Information".
				cbLogLevel.SelectedIndex= resources.getIntegerValue("Common.LogLevel", LogLevel.INFORMATION.Value); 
				txtBaseUrl.Text		= resources.getString("Target.BaseURL", ""); 
				configuration.Master.Clear();
				Hashtable	masters	= resources.getMap("Masters");
				foreach (DictionaryEntry de in masters)
				{
					int	position	= ((string)de.Key).IndexOf(":");
					if (position >= 0)
					{
						string	ipAddress	= ((string)de.Key).Substring(0, position);
						int	port		= Int32.Parse(((string)de.Key).Substring(position + 1));

						// Example: the key "somehost:5020" with the value "Build" gives a row with
						// Name "Build", IPAddress "somehost" and Port 5020.
						configuration.Master.AddMasterRow((string)de.Value, ipAddress, port);
					}
				}
				configuration.Script.Clear();
				Hashtable	scripts	= resources.getMap("Scripts");
				foreach (DictionaryEntry de in scripts)
				{
					// The Scripts map gives the name and description. The path comes from a second
					// lookup keyed by the script's name.
					configuration.Script.AddScriptRow(
						(string)de.Key, 
						(string)de.Value, 
						resources.getString(@"Scripts.Script[@Name=""" + (string)de.Key + @"""].Path", ""));
				}
			}
			else if (tcMain.SelectedTab.Equals(tpServices))
			{
				services.Clear();

				try
				{
					// The WinNT provider lists the network domains. Each domain's computers are
					// then listed and each computer's services are checked. Any failure ends the
					// whole scan and is only logged, which leaves whatever rows were added before
					// it.
					deDomain.Path				= "WinNT:";
					DirectoryEntries	deDomains	= deDomain.Children;
					deDomains.SchemaFilter.Add("Domain");
					foreach (DirectoryEntry deDom in deDomains)
					{
						Services.DomainRow		domainRow	= services.Domain.NewDomainRow();
						domainRow.Name								= deDom.Name;
						services.Domain.AddDomainRow(domainRow);

						// Trim removes spaces around the domain name before it is put into the
						// WinNT path.
						deComputer.Path							= "WinNT://" + deDom.Name.Trim();
						DirectoryEntries	deComputers				= deComputer.Children;
						deComputers.SchemaFilter.Add("Computer");
						foreach (DirectoryEntry deComp in deComputers)
						{
							Services.ComputerRow	computerRow = services.Computer.NewComputerRow();
							computerRow.DomainRow							= domainRow;
							computerRow.Name							= deComp.Name;

							DirectoryEntries	deServices				= deComp.Children;
							deServices.SchemaFilter.Add("Service");
							// Stays as the state when no service on the computer has the master
							// service's name.
							computerRow.State							= "Not installed";
							foreach (DirectoryEntry deSrv in deServices)
							{
								// Only a service whose name equals the master service's name is
								// queried. Other services on the computer are ignored.
								if (scMasterService.ServiceName == deSrv.Name)
								{
									scMasterService.MachineName			= deComp.Name;
									try
									{
										// Refresh is needed because the same controller is reused
										// with a new MachineName, and Status would otherwise
										// report cached data.
										scMasterService.Refresh();
										ServiceControllerStatus	status	= scMasterService.Status;
										computerRow.State					= Enum.GetName(status.GetType(), status);
									}
									catch(System.ComponentModel.Win32Exception ex)
									{
										computerRow.State					= ex.Message;
									}
									catch(System.InvalidOperationException)
									{
										computerRow.State					= "Not Installed";
									}
								}
							}

							// The row is added only after its services are scanned. A failure
							// during that scan ends the whole scan and leaves this computer out.
							services.Computer.AddComputerRow(computerRow);
						}
					}
				}
				catch(Exception ex)
				{
					Logger.CommonWrite(LogLevel.ERROR, ex.Message);
				}
			}
		}

		/// <summary>
		/// Sets a tree node's Tag and caption from a statistic element. It also restores the
		/// expanded and selected state kept in the element's Cylarel.* attributes, so that state
		/// survives when trees are rebuilt.
		/// </summary>
		private void SetNodeView(TreeNode node, XmlElement element, string mode)
		{
			// The Tag is set first, because the selection handlers and GetTreeViewNode read it.
			node.Tag			= element;
			// Example: if the ID attribute is "Id" and its value is "7", an element named Step
			// gets the caption Step Id="7".
			string	idAttr	= Statistic.GetIDAttribute(element.LocalName, false);
			if (idAttr != null)
				node.Text		= element.LocalName + " " + idAttr + @"=""" + element.GetAttribute(idAttr) + @"""";
			else
				node.Text		= element.LocalName;

			switch(element.LocalName)
			{
				case "Master":
					node.Text		= element.GetAttribute("Name");
					break;
				case "Test":
					node.Text		+= @" URL=""" + element.GetAttribute("URL") + @"""";
					break;
				// The four ParentNode steps rely on the Master/Script/ScriptRunner/Errors/Error
				// nesting. In the Errors tab the caption then ends like " Master: m Script: load
				// Runner: 3".
				case "Error":
					// Only the Errors tab shows owner details, because there an error node is not
					// nested under its master, script and runner.
					if (mode == "Error")
						node.Text	= node.Text + " Master: " + ((XmlElement)element.ParentNode.ParentNode.ParentNode.ParentNode).GetAttribute("Name") + 
									              " Script: " + ((XmlElement)element.ParentNode.ParentNode.ParentNode).GetAttribute("Name") + 
												  " Runner: " + ((XmlElement)element.ParentNode.ParentNode).GetAttribute("ThreadId");
					break;
				case "ScriptRunner":
					// Runner captions include the Status, RunCount and Completed attributes, so
					// NodeView updates show progress without rebuilding the tree.
					node.Text		+= @" Status=""" + element.GetAttribute("Status") + @"""" + 
						" Run Count=" + element.GetAttribute("RunCount") + 
						" Completed=" + element.GetAttribute("Completed");
					break;
			}

			// The Cylarel.* attributes live on the statistic elements, so Save statistic writes
			// them out too.
			if (element.GetAttribute("Cylarel.Expanded") == "1")
				node.Expand();
			// node.TreeView is used here, so the node must already belong to a tree. Every caller
			// adds the node before this call.
			if (element.GetAttribute("Cylarel.Selected") == "1")
				node.TreeView.SelectedNode	= node;
		}

		/// <summary>
		/// Copies the children of an element into the tree, recursively. Errors is kept out of the
		/// child loop and added last, so it always follows the other children. Error elements are
		/// not expanded further, since their content is shown in the detail pane.
		/// </summary>
		private void AddNode(XmlNode inXmlNode, TreeNode inTreeNode, string mode)
		{
			// An Error element stops the recursion even when it has children. A Master without
			// children gets nothing here, and its caller sets its view.
			if (inXmlNode.HasChildNodes && inXmlNode.LocalName != "Error")
			{
				TreeNode	tNode;
				int	index;
				foreach(XmlNode xNode in inXmlNode.ChildNodes)
				{
					if (xNode.LocalName != "Errors")
					{
						index					= inTreeNode.Nodes.Add(new TreeNode());
						tNode					= inTreeNode.Nodes[index];
						AddNode(xNode, tNode, mode);
						SetNodeView(tNode, (XmlElement)xNode, mode);
					}
				}

				// Only the first Errors child is used, and it is added after all the other
				// children.
				XmlElement	errorsElement	= (XmlElement)inXmlNode.SelectSingleNode("Errors");
				if (errorsElement != null)
				{
					index						= inTreeNode.Nodes.Add(new TreeNode("Errors"));
					tNode						= inTreeNode.Nodes[index];
					tNode.Tag					= errorsElement;
					AddNode(errorsElement, tNode, mode);
					SetNodeView(tNode, errorsElement, mode);
				}
			}
			else if (inXmlNode.LocalName != "Master")
				SetNodeView(inTreeNode, (XmlElement)inXmlNode, mode);
		}

		/// <summary>
		/// Sends a Stop message to the master that owns the selected Master, Script or
		/// ScriptRunner. The Script and ScriptRunner attributes narrow the stop: &lt;Stop/&gt;
		/// stops the whole master, and &lt;Stop Script="x" ScriptRunner="7"/&gt; stops one runner.
		/// </summary>
		private void StopRunning()
		{
			// Despite its name, runner holds whichever element is to be stopped: a Master, a
			// Script or a ScriptRunner.
			XmlElement	runner	= null;
			if (tcMain.SelectedTab.Equals(tpMaster))
			{
				// A selected tree node takes precedence. With none selected, the master chosen in
				// the grid is stopped. The Errors tab leaves runner null, so Stop there only shows
				// the warning.
				if (tvStatistic.SelectedNode != null)
					runner		= (XmlElement)tvStatistic.SelectedNode.Tag;
				else
				{
					int	position	= BindingContext[runnersList, "Master"].Position;
					if (position >= 0)
					{
						runner		= (XmlElement)statistic.SelectSingleNode(@"//Master[@Name=""" + runnersList.Master[position].Name + @"""]");
					}
				}
			}
			else if (tcMain.SelectedTab.Equals(tpScripts))
			{
				// In the Scripts tree, a master child is tagged with its Master element, so
				// choosing it stops that whole master. Test or Errors nodes below a runner are
				// refused by the check further down.
				if (tvScripts.SelectedNode != null)
					runner		= (XmlElement)tvScripts.SelectedNode.Tag;
			}
				
			if (runner == null || 
				(runner.LocalName != "Master" && 
				 runner.LocalName != "Script" && 
				 runner.LocalName != "ScriptRunner"))
			{
				MessageBox.Show("You shoud select Master, Script or ScriptRunner to stop it!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			XmlDocument	stopMessage	= new XmlDocument();
			XmlElement	root		= (XmlElement)stopMessage.AppendChild(stopMessage.CreateElement("Stop"));
			TCPServer.Client	client		= null;

			switch(runner.LocalName)
			{
				case "Master":
					// Connections are keyed by the master's IP address in the masters table, which
					// TCPMessageProcessor shares.
					client						= (TCPServer.Client)masters[runner.GetAttribute("IPAddress")];
					break;
				case "Script":
					client						= (TCPServer.Client)masters[((XmlElement)runner.ParentNode).GetAttribute("IPAddress")];
					stopMessage.DocumentElement.SetAttribute("Script", runner.GetAttribute("Name"));
					break;
				case "ScriptRunner":
					client						= (TCPServer.Client)masters[((XmlElement)runner.ParentNode.ParentNode).GetAttribute("IPAddress")];
					stopMessage.DocumentElement.SetAttribute("Script", ((XmlElement)runner.ParentNode).GetAttribute("Name"));
					stopMessage.DocumentElement.SetAttribute("ScriptRunner", runner.GetAttribute("ThreadId"));
					break;
			}

			client.Send(stopMessage.InnerXml);
		}

		#region Event handlers
		/// <summary>
		/// Runs on the UI thread because SynchronizingObject is the form. The timer is stopped
		/// during the sends so slow sends do not cause overlapping ticks.
		/// </summary>
		private void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			updateTimer.Stop();
			TCPServer.Client	client;
			foreach (DictionaryEntry master in masters)
			{
				client = (TCPServer.Client)master.Value;
				client.Send("<GetUpdates />");
			}
			updateTimer.Start();
		}

		/// <summary>
		/// Every toolbar shares this handler, so the clicked button decides the action. Each branch
		/// compares buttons by reference.
		/// </summary>
		private void tbMasters_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button.Equals(tbbRunScript) || e.Button.Equals(tbbScriptsRunScript))
			{
				// Show dialog for scripts
				RunScriptsForm		rsForm				= new RunScriptsForm();
				// The dialog lists the masters now in the grid and every script in config.xml, all
				// unselected.
				foreach (RunnersList.MasterRow master in runnersList.Master.Rows)
					rsForm.runScripts.Master.AddMasterRow(false, master.Name, master.IPAddress);
				XmlNodeList		scripts				= resources.getNodeList("Scripts.Script");
				foreach (XmlElement script in scripts)
					rsForm.runScripts.Script.AddScriptRow(false, script.GetAttribute("Name"), script.GetAttribute("Description"));
				// Attributes below are added only when set, or when greater than 1, so otherwise
				// the master's own defaults apply.
				rsForm.txtBaseURL.Text				= resources.getProperty("Target.BaseURL");

				if (rsForm.ShowDialog() == DialogResult.OK)
				{
					// Each selected master is combined with each selected script. For example, 2
					// masters and 3 scripts send 6 messages, and the script file is loaded and
					// preprocessed again for every pair.
					foreach (RunScripts.MasterRow master in rsForm.runScripts.Master.Rows)
						if (master.Selected)
						{
							// Match master
							foreach (RunScripts.ScriptRow script in rsForm.runScripts.Script.Rows)
								if (script.Selected)
								{
									string	file	= resources.getProperty(@"Scripts.Script[@Name=""" + script.Name + @"""].Path");

									// A script with no stored path, or whose file is missing, is
									// skipped without a message.
									if (file != null && File.Exists(file))
									{
										XmlDocument	runScriptMessage	= new XmlDocument();
										// With no resolver, external DTDs and entities in the
										// script file are not fetched.
										runScriptMessage.XmlResolver	= null;
										try
										{
											runScriptMessage.Load(file);
											Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENAdmin.RunScript", 
												new object [] { runScriptMessage.DocumentElement.GetAttribute("Name"), master.Name, master.IPAddress});

											// The include table is reset for each script sent, so
											// each message gets its own includes.
											InitiatePreprocessor();
											Preprocessor(runScriptMessage);

											runScriptMessage.DocumentElement.SetAttribute("BaseURL", rsForm.txtBaseURL.Text);

											// Dates are written with DateTime.ToString, so their
											// text follows the current culture.
											if (rsForm.dtpStart.Checked)
												runScriptMessage.DocumentElement.SetAttribute("StartTime", rsForm.dtpStart.Value.ToString());
											if (rsForm.dtpStop.Checked)
												runScriptMessage.DocumentElement.SetAttribute("StopTime", rsForm.dtpStop.Value.ToString());
											if (rsForm.nudRunners.Value > 1)
												runScriptMessage.DocumentElement.SetAttribute("Runners", rsForm.nudRunners.Value.ToString());
											if (rsForm.nudRunCount.Value > 1)
												runScriptMessage.DocumentElement.SetAttribute("RunCount", rsForm.nudRunCount.Value.ToString());
											if (rsForm.nudTimeout.Value > 1)
												runScriptMessage.DocumentElement.SetAttribute("Timeout", rsForm.nudTimeout.Value.ToString());
											if (rsForm.nudErrors.Value > 1)
												runScriptMessage.DocumentElement.SetAttribute("StopAfterErrors", rsForm.nudErrors.Value.ToString());
											// The log level is sent as the combo index. An index
											// of -1 means no choice, and then nothing is sent.
											if (rsForm.cbLogLevel.SelectedIndex >= 0)
												runScriptMessage.DocumentElement.SetAttribute("LogLevel", rsForm.cbLogLevel.SelectedIndex.ToString());

											// A master with no connection stored under its address
											// leaves client null. The exception from Send is then
											// caught below and logged, and the loops continue.
											TCPServer.Client	client		= (TCPServer.Client)masters[master.IPAddress];
											client.Send(runScriptMessage.InnerXml);
										}
										catch (Exception ex)
										{
											Logger.CommonWrite(LogLevel.ERROR, ex.Message);
										}
									}
								}
						}
				}
			}
			else if (e.Button.Equals(tbbSaveConfig))
			{
				// Save configuration
				resources.setProperty(@"TCPServer.Port",			nudTCPServerPort.Value.ToString());
				// The constructor is the only reader of port, update interval and log level, so
				// those apply at the next start. The base URL is read again each time the run
				// dialog opens.
				resources.setProperty(@"Common.GetUpdateTimeout",	nudUpdateTimeout.Value.ToString());
				resources.setProperty(@"Common.LogLevel",			cbLogLevel.SelectedIndex.ToString());
				resources.setProperty(@"Target.BaseURL",			txtBaseUrl.Text);

				// Masters
				XmlElement	mastersNode;
				mastersNode							= (XmlElement)resources.Document.SelectSingleNode(@"//Masters");
				// RemoveAll drops attributes as well as children, so the map attributes are set
				// again. The key is written as "address:port", the form that the loading code
				// splits at the colon.
				mastersNode.RemoveAll();
				mastersNode.SetAttribute("pairTag", "Master");
				mastersNode.SetAttribute("keyTag", "IPAddress");
				mastersNode.SetAttribute("valueTag", "Name");
				// EndCurrentEdit commits a row still being edited in the grid, so it is included
				// in the loop.
				BindingContext[configuration, "Master"].EndCurrentEdit();
				// Example: a row with Name "Build", IPAddress "somehost" and Port 5020 is written
				// as a Master element with Name "Build" and IPAddress "somehost:5020".
				foreach (Configuration.MasterRow master in configuration.Master)
				{
					XmlElement	masterNode	= (XmlElement)mastersNode.AppendChild(resources.Document.CreateElement("Master"));
					masterNode.SetAttribute("Name", master.Name);
					masterNode.SetAttribute("IPAddress", master.IPAddress + ":" + master.Port);
				}

				// Scripts
				XmlElement	scripts;
				scripts								= (XmlElement)resources.Document.SelectSingleNode("//Scripts");
				scripts.RemoveAll();
				scripts.SetAttribute("pairTag", "Script");
				scripts.SetAttribute("keyTag", "Name");
				scripts.SetAttribute("valueTag", "Description");
				BindingContext[configuration, "Script"].EndCurrentEdit();
				foreach (Configuration.ScriptRow script in configuration.Script)
				{
					XmlElement	scriptNode	= (XmlElement)scripts.AppendChild(resources.Document.CreateElement("Script"));
					scriptNode.SetAttribute("Name", script.Name);
					scriptNode.SetAttribute("Description", script.Description);
					scriptNode.SetAttribute("Path", script.Path);
				}
				// The edits above change only the loaded document, and this call writes it out.
				resources.Save();
			}
			else if (e.Button.Equals(tbbMastersStop) || e.Button.Equals(tbbScriptsStop))
			{
				StopRunning();
			}
			else if (e.Button.Equals(tbbMastersSaveStat) || e.Button.Equals(tbbScriptsSaveStat) || e.Button.Equals(tbbErrorsSaveStat))
			{
				if (sfdStatFile.ShowDialog() == DialogResult.OK)
				{
					// A null encoding makes XmlTextWriter write UTF-8 and leave the encoding out
					// of the declaration. The whole statistic is saved, including the Cylarel.*
					// view attributes.
					XmlTextWriter	xtw	= new XmlTextWriter(sfdStatFile.FileName, null);
					xtw.Formatting		= Formatting.Indented;
					statistic.Save(xtw);
					xtw.Close();
				}
			}
			else if (e.Button.Equals(tbbStartService) || e.Button.Equals(tbbStopService))
			{
				// One branch serves both buttons. mode carries the choice into
				// StartStopMasterService.
				string	mode	= e.Button.Equals(tbbStartService) ? "Start" : "Stop";
				int	position	= BindingContext[services, "Domain"].Position;
				// When the grid has drilled into a domain, only the chosen computer is handled.
				// Otherwise every computer of the selected domain is handled.
				if (dgServices.DataMember == "Domain.DomainComputer")
				{
					// Start/Stop Service: connect to computer stored in services
					// The position counts the chosen domain's computers only.
					int		compPos		= BindingContext[services, "Domain.DomainComputer"].Position;
					StartStopMasterService((Services.ComputerRow)services.Domain[position].GetChildRows("DomainComputer")[compPos], mode);
				}
				else
					// Start/Stop Service: connect to all child computers stored in services
					foreach (DataRow dr in services.Domain[position].GetChildRows("DomainComputer"))
					{
						Services.ComputerRow	computerRow	= (Services.ComputerRow)dr;
						StartStopMasterService(computerRow, mode);
					}
			}
		}

		/// <summary>
		/// Starts or stops the master service on one computer and blocks until it leaves the
		/// pending states, checking every 20 ms. A service already in the requested state is left
		/// as it is.
		/// </summary>
		private void StartStopMasterService(Services.ComputerRow computerRow, string mode)
		{
			// The shared controller is pointed at this computer, and Refresh then drops any status
			// it cached for the previous one.
			scMasterService.MachineName					= computerRow.Name;
			try
			{
				scMasterService.Refresh();

				ServiceControllerStatus	status			= scMasterService.Status;
				// Only a Stopped service is started and only a Running one is stopped. Any other
				// state, such as Paused or a pending one, is left alone.
				if (mode == "Start" && status == ServiceControllerStatus.Stopped)
				{
					scMasterService.Start();
					// Setting the pending state by hand makes the loop run at least once, so the
					// row shows the new state even when the change is immediate.
					status	= ServiceControllerStatus.StartPending;
					while(status == ServiceControllerStatus.StartPending || 
						  status == ServiceControllerStatus.StopPending)
					{
						scMasterService.Refresh();
						status			= scMasterService.Status;
						// The loop ends on any settled state, so a start that fails leaves Stopped
						// in the row.
						computerRow.State	= Enum.GetName(status.GetType(), status);
						System.Threading.Thread.Sleep(20);
					}
				}
				else if (mode == "Stop" && status == ServiceControllerStatus.Running)
				{
					scMasterService.Stop();
					status	= ServiceControllerStatus.StopPending;
					while(status == ServiceControllerStatus.StartPending || 
						status == ServiceControllerStatus.StopPending)
					{
						scMasterService.Refresh();
						status			= scMasterService.Status;
						computerRow.State	= Enum.GetName(status.GetType(), status);
						System.Threading.Thread.Sleep(20);
					}
				}
			}
			catch(System.ComponentModel.Win32Exception ex)
			{
				computerRow.State				= ex.Message;
			}
			catch(System.InvalidOperationException)
			{
				computerRow.State				= "Not Installed";
			}
		}

		/// <summary>
		/// Holds the statistic monitor except while it waits. Monitor.Wait releases the lock until
		/// a pulse arrives. After every wake-up, including the one at closing, Invoke runs once
		/// before the flag is checked. Its exceptions are swallowed so the thread keeps running.
		/// </summary>
		private void UpdateThread()
		{
			lock(statistic)
			{
				while(runUpdateThread)
				{
					// Wait update
					System.Threading.Monitor.Wait(statistic);
					try
					{
						// Invoke blocks this thread until UpdateStatistic finishes on the UI
						// thread. The statistic lock stays held meanwhile, because Wait reacquires
						// it before returning.
						Invoke(updateStatisticDeligate);
					}
					catch(Exception)
					{
					}
				}
			}
		}

		private string GetXPath(XmlElement element)
		{
			string	xpath	= element.LocalName;

			string	idAttr	= Statistic.GetIDAttribute(element.LocalName, true);
			if (idAttr != null)
				xpath	= xpath + @"[@" + idAttr + @"=""" + element.GetAttribute(idAttr) + @"""]";

			if (element.LocalName != "Master")
				xpath	= GetXPath((XmlElement)element.ParentNode) + "/" + xpath;

			return xpath;
		}

		/// <summary>
		/// Renders one statistic element through Statistic.xslt and shows the result in the detail
		/// pane of the visible tab. Other tabs get nothing.
		/// </summary>
		private void ShowNodeInfo(TreeNode node)
		{
			if (node.Tag != null)
			{
				XmlElement	element	= (XmlElement)node.Tag;
				try
				{
					// An Error is copied with its content. Other elements are copied without
					// children, so the detail pane shows only their own attributes.
					XmlDocument	doc	= new XmlDocument();
					if (element.LocalName == "Error")
						doc.AppendChild(doc.ImportNode(element, true));
					else
						doc.AppendChild(doc.ImportNode(element, false));
					// Transform XmlDocument with XSLT
					XslTransform	xsl	= new XslTransform();
					// The stylesheet is loaded from the executable's folder on every selection.
					// Transform errors leave the detail pane unchanged.
					xsl.Load(Path.GetDirectoryName(Application.ExecutablePath) + @"\Statistic.xslt");
					StringBuilder	sb	= new StringBuilder();
					StringWriter	sw	= new StringWriter(sb);
					// The transform output is assigned as RTF, so the stylesheet must produce RTF
					// text. Otherwise the assignment throws, and the exception is swallowed below.
					xsl.Transform(doc, null, sw, null);
					if (tcMain.SelectedTab.Equals(tpMaster))
						rtbDetails.Rtf	= sb.ToString();
					else if (tcMain.SelectedTab.Equals(tpScripts))
						rtbScriptDetails.Rtf	= sb.ToString();
					else if (tcMain.SelectedTab.Equals(tpErrors))
						rtbErrorDetail.Rtf	= sb.ToString();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// All three trees share this handler. The flag is stored on the statistic element so that
		/// SetNodeView can restore the selection after a rebuild.
		/// </summary>
		private void tvStatistic_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e.Node.Tag != null)
			{
				XmlElement	element	= (XmlElement)e.Node.Tag;
				element.SetAttribute("Cylarel.Selected", "1");
				ShowNodeInfo(e.Node);
			}
		}

		/// <summary>
		/// Nodes without a Tag, such as the error group roots, keep no expanded state.
		/// </summary>
		private void tvStatistic_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e.Node.Tag != null)
			{
				XmlElement	element	= (XmlElement)e.Node.Tag;
				element.SetAttribute("Cylarel.Expanded", "1");
			}
		}

		private void tvStatistic_AfterCollapse(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (e.Node.Tag != null)
			{
				XmlElement	element	= (XmlElement)e.Node.Tag;
				element.SetAttribute("Cylarel.Expanded", "0");
			}
		}

		/// <summary>
		/// Clears the selected flag of the old node before the new node sets its own. Otherwise two
		/// elements could claim selection when the tree is rebuilt.
		/// </summary>
		private void tvStatistic_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			if (e.Node.TreeView.SelectedNode != null && e.Node.TreeView.SelectedNode.Tag != null)
			{
				XmlElement	element	= (XmlElement)e.Node.TreeView.SelectedNode.Tag;
				element.SetAttribute("Cylarel.Selected", "0");
			}
		}

		/// <summary>
		/// Runs for every new position in the masters list and rebuilds whichever tab is visible,
		/// not only the Masters tree.
		/// </summary>
		private void Master_PositionChanged(object sender, System.EventArgs e)
		{
			UpdateTreeView();
		}

		/// <summary>
		/// Every tab switch rebuilds the new tab. For Services this repeats the whole domain and
		/// computer scan.
		/// </summary>
		private void tcMain_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateTreeView();
		}

		private void cmScriptsConfig_Popup(object sender, System.EventArgs e)
		{
		}

		private void miBrowse_Click(object sender, System.EventArgs e)
		{
			// Position is -1 when the scripts grid has no current row, and then nothing happens.
			int	position	= BindingContext[configuration, "Script"].Position;
			if (position >= 0)
				if (ofdScriptPath.ShowDialog() == DialogResult.OK)
				{
					// A position equal to the row count means the grid's new row is current.
					// EndCurrentEdit adds that row so it can be indexed.
					if (position >= configuration.Script.Rows.Count)
						BindingContext[configuration, "Script"].EndCurrentEdit();
					configuration.Script[position].Path	= ofdScriptPath.FileName;
					// Name and description are taken from the script file's root element only when
					// the row has no name yet.
					if (configuration.Script[position].IsNameNull())
					{
						try
						{
							XmlDocument	doc	= new XmlDocument();
							doc.XmlResolver	= null;
							doc.Load(ofdScriptPath.FileName);
							// GetAttribute returns an empty string when Name is absent, so the row
							// then gets an empty name rather than a null one.
							configuration.Script[position].Name			= doc.DocumentElement.GetAttribute("Name");
							if (doc.DocumentElement.HasAttribute("Description"))
								configuration.Script[position].Description	= doc.DocumentElement.GetAttribute("Description");
						}
						catch(Exception ex)
						{
							Logger.CommonWrite(LogLevel.ERROR, ex.Message);
						}
					}
				}
		}
		#endregion

		#region Preprocessor
		private Hashtable	loadedIncludes;

		private void InitiatePreprocessor()
		{
			// A fresh table for each script message means a file is included at most once in that
			// message, nested includes included.
			loadedIncludes	= new Hashtable();
		}

		/// <summary>
		/// Replaces each Include element that has a Path with the children of that file's root
		/// element. Each included file is preprocessed first. The outer loop repeats until no
		/// Include is left.
		/// </summary>
		private void Preprocessor(XmlDocument script)
		{
			XmlNodeList	nl;
			string		path;
			XmlDocument	include;

			// Loop until have no includes
			do
			{
				// An Include without a Path attribute is not selected and stays in the script.
				// Included content is preprocessed before it is imported, so the next pass
				// normally finds no Include and ends the loop.
				nl		= script.SelectNodes("//Include[@Path]");
				// Example: if a script has two Include elements naming the same file, the file's
				// children go in once, before the first Include, and the second Include is simply
				// removed.
				foreach(XmlElement include_element in nl)
				{
					// Relative paths are resolved against the process's current directory. An
					// Include whose file is missing or already used is removed without adding any
					// content.
					path	= include_element.GetAttribute("Path");
					// Check file
					// Check that the file has not been included already
					if (File.Exists(path) && !loadedIncludes.ContainsKey(path))
					{
						// Load file
						include	= new XmlDocument();
						include.XmlResolver	= null;
						try
						{
							// The path is recorded only after a successful load. A failing file is
							// logged and its Include removed, and a later Include of the same path
							// tries the load again.
							include.Load(path);
							loadedIncludes[path]	= path;
							// Preprocess loaded file before include
							Preprocessor(include);
							// Add loaded document
							foreach(XmlNode xn in include.DocumentElement.ChildNodes)
								include_element.ParentNode.InsertBefore(script.ImportNode(xn, true), include_element);
						}
						catch(Exception ex)
						{
							Logger.CommonWrite(LogLevel.ERROR, ex.Message);
						}
					}
					// Remove include
					include_element.ParentNode.RemoveChild(include_element);
				}
			} while (nl.Count > 0);
		}
		#endregion

		private void miAbout_Click(object sender, System.EventArgs e)
		{
			About	dlgAbout	= new About();
			dlgAbout.ShowDialog();
		}

		#region AxLockIt handlers
		/// <summary>
		/// All five license events end the application the same way. The handlers differ only in
		/// the event they answer.
		/// </summary>
		private void axLockIt_OnBackDate(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void axLockIt_OnExpired(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void axLockIt_OnIllegal(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void axLockIt_OnMaxtimes(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void axLockIt_OnMissing(object sender, System.EventArgs e)
		{
			Application.Exit();
		}
		#endregion
	}
}
