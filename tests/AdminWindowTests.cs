/*
 * Drives the administrator window inside the test process without showing it, and checks it end to
 * end against a local master service and a test web site. AdminHost reaches the window's private
 * fields and handlers by name through Field and Call, does window work inside Ui, and finds the
 * modal dialogs that queued clicks open so it can fill and close them. Each AdminWindowTests
 * instance takes three fresh ports from a shared counter, writes four script files and a
 * configuration that points at them, and starts the window before any test body runs. Most tests
 * then start a master with StartMaster and read the statistic document and the trees that the
 * master's updates fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using RalveTec;
using ScriptRunningEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The administrator window made but not shown: its licence check (in Load) refuses here, so
	/// the tests begin behind it and drive its handlers and message processor as the window does.
	/// </summary>
	public class AdminHost : FormHost
	{
		/// <summary>
		/// Builds the window from the given configuration folder; the constructor of the test class
		/// calls it once, before every other member.
		/// </summary>
		public void Start(string configDir) { Run(configDir, () => new RalveTecForm(), false); }

		/// <summary>
		/// Invokes the private ConnectToMasters inside Ui; the first test needs it to reach a
		/// configured master that has not announced itself.
		/// </summary>
		public void Connect() { Ui(() => Call("ConnectToMasters")); }

		public string Statistic()
		{
			// Not on the window's thread: the update thread holds this lock while it invokes the window.
			XmlDocument statistic = (XmlDocument)Field("statistic");
			// Holding the lock while OuterXml is built keeps the text from mixing two states of
			// the document.
			lock (statistic)
				return statistic.OuterXml;
		}

		public string[] Masters()
		{
			// Gives one string per master row, made from its Name and State, which the tests match
			// as the host name followed by Active or Stopped.
			return Ui(() => Rows(((RunnersList)Field("runnersList")).Master, "Name", "State"));
		}

		/// <summary>
		/// Yields every node depth first, each parent before its children, so the lists built from
		/// it keep the tree's visible order.
		/// </summary>
		static IEnumerable<TreeNode> Walk(TreeNodeCollection nodes)
		{
			foreach (TreeNode node in nodes)
			{
				yield return node;
				foreach (TreeNode child in Walk(node.Nodes))
					yield return child;
			}
		}

		/// <summary>Shows a tab, as a click on it does (rebuilt: clicked again), and lists its tree.</summary>
		public string[] Tree(string tab, string tree, bool rebuild = false)
		{
			return Ui(() =>
			{
				TabControl tabs = (TabControl)Field("tcMain");
				// Selecting the tab raises the change that builds its tree; selecting an already
				// selected tab raises nothing, so a rebuild calls the handler directly.
				if (tabs.SelectedTab != Field(tab))
					tabs.SelectedTab = (TabPage)Field(tab);
				else if (rebuild)
					Call("tcMain_SelectedIndexChanged", tabs, EventArgs.Empty);
				// Indents each node by two spaces per level: a root gets none and a grandchild
				// gets four, as the tests' ScriptRunner lines expect.
				return Walk(((TreeView)Field(tree)).Nodes).Select(n => new string(' ', n.Level * 2) + n.Text).ToArray();
			});
		}

		/// <summary>Selects the first node whose text starts so, and returns the detail pane's text.</summary>
		public string Select(string tree, string prefix, string details)
		{
			return Ui(() =>
			{
				TreeView view = (TreeView)Field(tree);
				// First throws when no node's text starts with the prefix, so the test fails at
				// once; the detail pane is read only after the selection, so its text belongs to
				// the chosen node.
				view.SelectedNode = Walk(view.Nodes).First(n => n.Text.StartsWith(prefix));
				return ((RichTextBox)Field(details)).Text;
			});
		}

		public void Click(string button)
		{
			ToolBarButton clicked = (ToolBarButton)Field(button);
			// BeginInvoke queues the click instead of waiting, because the handler may open a
			// modal dialog or message box that blocks until the test closes it.
			form.BeginInvoke(new Action(() => Call("tbMasters_ButtonClick", clicked.Parent, new ToolBarButtonClickEventArgs(clicked))));
		}

		Form Dialog(Func<Form, bool> which)
		{
			Form dialog = null;
			// Polls the visible open forms on the window's thread until one matches; the
			// assignment inside the condition carries the found form out of the lambda.
			Wait.Until(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f)))) != null, "the dialog");
			return dialog;
		}

		public void RunScripts(string script, string baseURL, int runners, int runCount, int timeout, int errors, int logLevel)
		{
			Click("tbbRunScript");
			// The dialog runs modally from the queued click, so it is found among the open forms
			// and not returned by any call.
			RunScriptsForm dialog = (RunScriptsForm)Dialog(f => f is RunScriptsForm);
			Ui(() =>
			{
				// Ticks every master and only the named script, then copies the arguments into the
				// dialog's fields; setting DialogResult to OK ends the modal loop so the window's
				// handler goes on with the run.
				foreach (RunScripts.MasterRow master in dialog.runScripts.Master)
					master.Selected = true;
				foreach (RunScripts.ScriptRow row in dialog.runScripts.Script)
					row.Selected = row.Name == script;
				dialog.txtBaseURL.Text = baseURL;
				dialog.nudRunners.Value = runners;
				dialog.nudRunCount.Value = runCount;
				dialog.nudTimeout.Value = timeout;
				dialog.nudErrors.Value = errors;
				// logLevel is taken as the combo box index; the tests pass 5 and read LogLevel 5
				// back from the master's script element.
				dialog.cbLogLevel.SelectedIndex = logLevel;
				dialog.dtpStart.Checked = true;
				dialog.dtpStart.Value = DateTime.Now;
				dialog.DialogResult = DialogResult.OK;
				// Ui needs a result, so a dummy zero is returned.
				return 0;
			});
		}

		/// <summary>Types a file name into the open or save dialog and presses its button.</summary>
		public void ChooseFile(string dialogField, string path)
		{
			FileDialog fileDialog = (FileDialog)Field(dialogField);
			// The dialog's name box and button are reached through its private fileNameComboBox
			// and openSaveButton fields; if the FileDialog in use lacks those fields, GetField
			// returns null and the call fails.
			Func<string, object> part = name => typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fileDialog);
			// The dialog's form is recognised as the open form that holds the file dialog's name
			// box.
			Dialog(f => f.Controls.Contains((Control)part("fileNameComboBox")));
			// Pressing the open or save button accepts the typed name as if it were chosen by
			// hand, which returns control to the handler that opened the dialog.
			Ui(() =>
			{
				((ComboBox)part("fileNameComboBox")).Text = path;
				((Button)part("openSaveButton")).PerformClick();
				return 0;
			});
		}

		public string CloseMessageBox()
		{
			// Message boxes are matched by type name and read through the private msgbox_text
			// field, giving caption, colon and message, e.g. "Warning: You shoud select Master,
			// Script or ScriptRunner to stop it!".
			Form box = Dialog(f => f.GetType().Name == "MessageBoxForm");
			return Ui(() =>
			{
				string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
				box.Close();
				return text;
			});
		}

		public string About()
		{
			// Queued like Click because the About box is modal; setting its DialogResult closes
			// it.
			form.BeginInvoke(new Action(() => Call("miAbout_Click", null, EventArgs.Empty)));
			Form about = Dialog(f => f is About);
			return Ui(() =>
			{
				// Joins the text of every top-level control after the caption; the test checks
				// only the start.
				string text = about.Text + ": " + string.Join(" ", about.Controls.Cast<Control>().Select(c => c.Text));
				about.DialogResult = DialogResult.OK;
				return text;
			});
		}

		public string[] ConfigurationTab()
		{
			return Ui(() =>
			{
				((TabControl)Field("tcMain")).SelectedTab = (TabPage)Field("tpConfig");
				RalveTec.Configuration configuration = (RalveTec.Configuration)Field("configuration");
				// The first four entries are server port, update timeout, log level index and base
				// URL; master rows come next and script rows last, so the test's Take(5) ends at
				// the first master.
				return new[] { Text("nudTCPServerPort"), Text("nudUpdateTimeout"), ((ComboBox)Field("cbLogLevel")).SelectedIndex.ToString(), Text("txtBaseUrl") }
					.Concat(Rows(configuration.Master, "Name", "IPAddress", "Port"))
					.Concat(Rows(configuration.Script, "Name", "Description", "Path")).ToArray();
			});
		}

		/// <summary>Adds an empty script row, browses for its file and saves the configuration.</summary>
		public void BrowseAndSave(string file, int port)
		{
			Ui(() =>
			{
				RalveTec.Configuration configuration = (RalveTec.Configuration)Field("configuration");
				configuration.Script.AddScriptRow(configuration.Script.NewScriptRow());
				// Moving the binding position to the new last row makes it the current row before
				// Browse runs; the port is set here so that the test can find it in the saved
				// file.
				form.BindingContext[configuration, "Script"].Position = configuration.Script.Count - 1;
				((NumericUpDown)Field("nudTCPServerPort")).Value = port;
				return 0;
			});
			form.BeginInvoke(new Action(() => Call("miBrowse_Click", null, EventArgs.Empty)));
			ChooseFile("ofdScriptPath", file);
			// Seeing the path in the Script table shows that the dialog's choice reached the
			// configuration before Save is clicked.
			Wait.Until(() => ConfigurationRow(file) != null, "the browsed script");
			Click("tbbSaveConfig");
		}

		string ConfigurationRow(string file)
		{
			// Returns the file when some Script row's Path equals it and null otherwise, which is
			// the test Wait.Until needs.
			return Ui(() => Rows(((RalveTec.Configuration)Field("configuration")).Script, "Path").Contains(file) ? file : null);
		}

		public string[] ServicesTab()
		{
			return Ui(() =>
			{
				((TabControl)Field("tcMain")).SelectedTab = (TabPage)Field("tpServices");
				RalveTec.Services services = (RalveTec.Services)Field("services");
				// Domain names come first, then each computer's domain, name and state; the test
				// expects none at all where no Windows domain is found.
				return Rows(services.Domain, "Name").Concat(Rows(services.Computer, "Domain", "Name", "State")).ToArray();
			});
		}

		/// <summary>Closes the window while the update thread, woken by an update, waits for it.</summary>
		public void Closing()
		{
			Ui(() =>
			{
				XmlDocument statistic = (XmlDocument)Field("statistic");
				// Pulse needs the lock held and wakes a thread waiting on the statistic document;
				// the half-second sleep lets it reach its call into the window before the closing
				// handler runs on this thread, and the test then checks that closing still
				// finishes.
				lock (statistic)
					Monitor.Pulse(statistic);
				Thread.Sleep(500);
				return Call("RalveTecForm_Closing", form, new CancelEventArgs());
			});
		}

		/// <summary>A new script of a master that the Masters tab doesn't show; gives that tab's tree after it.</summary>
		public string[] UpdateOtherMaster()
		{
			return Ui(() =>
			{
				XmlDocument statistic = (XmlDocument)Field("statistic");
				XmlElement script;
				lock (statistic)
				{
					// The new elements go into the shared document under its lock, as an update
					// would, below a master named Other for which no tree node exists.
					XmlElement other = (XmlElement)statistic.SelectSingleNode("//Masters").AppendChild(statistic.CreateElement("Master"));
					other.SetAttribute("Name", "Other");
					script = (XmlElement)other.AppendChild(statistic.CreateElement("Script"));
					script.SetAttribute("Name", "S");
				}
				Queue updates = (Queue)Field("updates");
				// A SubTree update for the new script is queued under the queue's lock;
				// UpdateStatistic then handles it on this thread, and the test expects the Masters
				// tree to come back unchanged.
				lock (updates)
					updates.Enqueue(new RalveTecForm.UpdateElement(RalveTecForm.UpdateMode.SubTree, script));
				Call("UpdateStatistic");
				return Walk(((TreeView)Field("tvStatistic")).Nodes).Select(n => new string(' ', n.Level * 2) + n.Text).ToArray();
			});
		}
	}

	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own ports, files, site and
	/// window, and Dispose tears them down.
	/// </summary>
	public class AdminWindowTests : IDisposable
	{
		/// <summary>
		/// Shared by all instances and only incremented, so no port is handed out twice within a
		/// run.
		/// </summary>
		static int nextPort = 6500;
		readonly int adminPort, servicePort;
		readonly string host = System.Net.Dns.GetHostName(), configDir, scripts = Wait.TempDir();
		readonly Site site;
		readonly Isolated<AdminHost> admin = new Isolated<AdminHost>();
		Service service;

		public AdminWindowTests()
		{
			// Three ports in a row for the window's TCP server, the master service and the test
			// site; the first instance gets 6500, 6501 and 6502.
			adminPort = nextPort++;
			servicePort = nextPort++;
			site = new Site(nextPort++);
			// inc.xml includes part.xml before its own test, so a run requests included, second,
			// after; long.xml waits a second after its login test; the URL "missing" in bad.xml
			// draws the 404 that the Errors test reads.
			File.WriteAllText(Path.Combine(scripts, "part.xml"), "<Part><Test ID=\"1\" URL=\"echo?included\"/><Test ID=\"3\" URL=\"echo?second\"/></Part>");
			File.WriteAllText(Path.Combine(scripts, "inc.xml"), "<Script Name=\"Inc\" Description=\"With an include\"><Include Path=\"" + Path.Combine(scripts, "part.xml") + "\"/><Test ID=\"2\" URL=\"echo?after\"/></Script>");
			File.WriteAllText(Path.Combine(scripts, "long.xml"), "<Script Name=\"Long\"><Test ID=\"1\" URL=\"login\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test></Script>");
			File.WriteAllText(Path.Combine(scripts, "bad.xml"), "<Script Name=\"Bad\"><Test ID=\"1\" URL=\"xml\"/><Test ID=\"2\" URL=\"missing\"/></Script>");
			// The edits aim the window's server port, target base URL and its configured master at
			// this instance's ports.
			configDir = FormHost.Config("RalveTec", config =>
			{
				FormHost.Set(config, "resources/TCPServer", "Port", adminPort.ToString());
				FormHost.Set(config, "resources/Target", "BaseURL", site.BaseURL);
				FormHost.Set(config, "resources/Masters/Master", "IPAddress", "localhost:" + servicePort);
				XmlElement list = (XmlElement)config.SelectSingleNode("resources/Scripts");
				// The first script entry is removed so that the list holds exactly Inc, Long and
				// Bad, with paths into the temporary folder.
				list.RemoveChild(list.FirstChild);
				foreach (string name in new[] { "Inc", "Long", "Bad" })
				{
					XmlElement script = (XmlElement)list.AppendChild(config.CreateElement("Script"));
					script.SetAttribute("Name", name);
					script.SetAttribute("Description", name + " script");
					script.SetAttribute("Path", Path.Combine(scripts, name.ToLower() + ".xml"));
				}
			});
			// The window starts last, so it reads the finished configuration.
			admin.Value.Start(configDir);
		}

		public void Dispose()
		{
			// service stays null when the test never started a master.
			if (service != null)
				service.Dispose();
			admin.Dispose();
			site.Dispose();
		}

		/// <summary>A master that announces itself to this administrator when it starts.</summary>
		void StartMaster(bool announce = true)
		{
			// A master that must not announce itself gets an unused port as its administrator's
			// port, so its announcement reaches nobody.
			service = new Service(servicePort, announce ? adminPort : nextPort++);
			if (announce)
			{
				Wait.Until(() => admin.Value.Masters().Contains(host + " Active"), "the master listed");
				// The master's answer to GetStatistic replaces its element about a second later.
				Thread.Sleep(2000);
			}
			else
			{
				// Its MasterActive to nobody fails once its server listens.
				Wait.Until(() => service.Log().Contains(" ERROR "), "the master's server");
			}
		}

		/// <summary>
		/// Parses a copy of the window's statistic, so the test queries it without holding the
		/// window's lock.
		/// </summary>
		XmlDocument Statistic()
		{
			XmlDocument statistic = new XmlDocument();
			statistic.LoadXml(admin.Value.Statistic());
			return statistic;
		}

		string[] Runners()
		{
			// Each runner becomes script name, thread id and status, e.g. "Bad 1 Finished".
			return Statistic().SelectNodes("//Master/Script/ScriptRunner").Cast<XmlElement>()
				.Select(r => r.GetAttribute("Name") + " " + r.GetAttribute("ThreadId") + " " + r.GetAttribute("Status")).ToArray();
		}

		[Fact]
		public void MastersAreListedFromTheConfigurationAndFromMasterActive()
		{
			// The master announces itself to nobody here, so only Connect, working from the
			// configured address, can bring it up as Active.
			StartMaster(false);
			admin.Value.Connect();
			Wait.Until(() => admin.Value.Masters().Contains(host + " Active"), "the configured master");
			Wait.Until(() => service.Log().Contains(" registered"), "RegisterAdmin at the master");
			Wait.Until(() => Statistic().SelectSingleNode("//Masters/Master[@Name='" + host + "' and @State='Active' and @IPAddress]") != null, "the Master document");

			// After the Stopped row, the second StartMaster checks that the master can announce
			// itself again on the same port.
			service.Stop();
			Wait.Until(() => admin.Value.Masters().Contains(host + " Stopped"), "UnRegisterMaster");
			Wait.Until(() => !service.Running, "the service's end");
			StartMaster();
		}

		[Fact]
		public void RunScriptsSendsTheDialogsChoicesToTheTickedMasters()
		{
			StartMaster();
			// Two runners with three runs each request echo three times per run, so 2 × 3 × 3 = 18
			// requests, and 6 of them carry the query "included".
			admin.Value.RunScripts("Inc", site.BaseURL, 2, 3, 5, 4, 5);
			Wait.Until(() => site.Count("echo") == 18, "the script's requests");
			Assert.Equal(6, site.Queries("echo").Count(q => q == "included"));
			List<string> order = site.Queries("echo").ToList();
			// Comparing first occurrences is enough to show that the included tests come before
			// the script's own test.
			Assert.True(order.IndexOf("included") < order.IndexOf("second") && order.IndexOf("second") < order.IndexOf("after"), string.Join(" ", order));
			Wait.Until(() => Statistic().SelectSingleNode("//Master/Script[@Name='Inc']") != null, "the script's update");
			XmlElement script = (XmlElement)Statistic().SelectSingleNode("//Master/Script[@Name='Inc']");
			Assert.Equal(new[] { site.BaseURL, "2", "3", "5", "4", "5" },
				new[] { "BaseURL", "Runners", "RunCount", "Timeout", "StopAfterErrors", "LogLevel" }.Select(a => script.GetAttribute(a)).ToArray());
			Assert.True(script.HasAttribute("StartTime"));
			Assert.False(script.HasAttribute("StopTime"));
		}

		[Fact]
		public void UpdatesFillTheTreesAndTheDetailPane()
		{
			StartMaster();
			// One runner and one run, stopping after one error, so the run ends after the 404 on
			// test 2.
			admin.Value.RunScripts("Bad", site.BaseURL, 1, 1, 1, 1, 5);
			Wait.Until(() => Runners().Contains("Bad 1 Finished") && Statistic().SelectSingleNode("//Error/Test[@ID='2']") != null, "the updates");

			Wait.Until(() => admin.Value.Tree("tpMaster", "tvStatistic").Any(n => n.Contains("Test ID=\"2\" URL=\"missing\"")), "the Masters tree");
			string[] masters = admin.Value.Tree("tpMaster", "tvStatistic");
			Assert.Equal(host, masters[0]);
			Assert.Contains(masters, n => n.StartsWith("    ScriptRunner ThreadId=\"1\" Status=\"Finished\" Run Count=1 Completed=1"));
			Assert.Contains("ID: 2", admin.Value.Select("tvStatistic", "Test ID=\"2\"", "rtbDetails"));
			// An update for a master without a node must leave the Masters tree as it was.
			Assert.Equal(masters, admin.Value.UpdateOtherMaster());

			Assert.Contains(admin.Value.Tree("tpScripts", "tvScripts"), n => n.StartsWith("Script Name=\"Bad\""));
			string[] errors = admin.Value.Tree("tpErrors", "tvErrors");
			// The Errors tree has four fixed group nodes; only HTTP Errors gets a child, for the
			// 404, indented one level.
			Assert.Equal(new[] { "Script Execution Errors", "HTTP Errors", "  Error Type=\"HTTPErrors\" Master: " + host + " Script: Bad Runner: 1", "Timeouts", "Not Valid Responses" }, errors);
			string detail = admin.Value.Select("tvErrors", "Error", "rtbErrorDetail");
			Assert.Contains("Message: The remote server returned an error: (404) Not Found.", detail);
			Assert.Contains("URL: missing", detail);
		}

		[Fact]
		public void StopStopsTheSelectedRunnerScriptOrMaster()
		{
			StartMaster();
			// A thousand runs that each wait a second keep both runners Running while the stops
			// are tried; the tree is rebuilt on each poll so that new Test nodes appear.
			admin.Value.RunScripts("Long", site.BaseURL, 2, 1000, 1, 1, 5);
			Wait.Until(() => Runners().Count(r => r.EndsWith(" Running")) == 2 && admin.Value.Tree("tpMaster", "tvStatistic", true).Count(n => n.Contains("Test ID=")) == 2, "two runners");

			// A Test node is not a stop target, so the window answers with a warning box.
			admin.Value.Select("tvStatistic", "Test ID=", "rtbDetails");
			admin.Value.Click("tbbMastersStop");
			Assert.Equal("Warning: You shoud select Master, Script or ScriptRunner to stop it!", admin.Value.CloseMessageBox());

			// Stopping one runner must leave the other running; a Script node then stops all its
			// runners, and the master node stops the runner of a new run.
			admin.Value.Select("tvStatistic", "ScriptRunner ThreadId=\"1\"", "rtbDetails");
			admin.Value.Click("tbbMastersStop");
			Wait.Until(() => Runners().Contains("Long 1 StoppedByUser"), "the runner stopped");
			Assert.Contains("Long 2 Running", Runners());

			admin.Value.Select("tvStatistic", "Script Name=\"Long\"", "rtbDetails");
			admin.Value.Click("tbbMastersStop");
			Wait.Until(() => Runners().Contains("Long 2 StoppedByUser"), "the script stopped");

			admin.Value.RunScripts("Long", site.BaseURL, 1, 1000, 1, 1, 5);
			// The master keeps counting thread ids, so the new run's runner is 3.
			Wait.Until(() => Runners().Contains("Long 3 Running"), "the third runner: " + string.Join(", ", Runners()));
			admin.Value.Select("tvStatistic", host, "rtbDetails");
			admin.Value.Click("tbbMastersStop");
			Wait.Until(() => Runners().Contains("Long 3 StoppedByUser"), "the master's runners stopped");
		}

		[Fact]
		public void StatisticIsSavedToAFile()
		{
			StartMaster();
			string file = Path.Combine(scripts, "saved.xml");
			// The save dialog opens from the queued click; the file is polled until it is
			// non-empty because the writing may finish after ChooseFile returns.
			admin.Value.Click("tbbMastersSaveStat");
			admin.Value.ChooseFile("sfdStatFile", file);
			Wait.Until(() => File.Exists(file) && new FileInfo(file).Length > 0, "the saved statistic");
			XmlDocument saved = new XmlDocument();
			saved.Load(file);
			Assert.Equal("RALMEFENStatistic", saved.DocumentElement.LocalName);
			Assert.NotNull(saved.SelectSingleNode("RALMEFENStatistic/Masters/Master[@Name='" + host + "']"));
		}

		[Fact]
		public void ConfigurationTabShowsBrowsesAndSaves()
		{
			// Expected values: admin port, update timeout 1, log level index 4, base URL and the
			// single master row; the second call searches the whole list for a script row.
			Assert.Equal(new[] { adminPort.ToString(), "1", "4", site.BaseURL, "Master localhost " + servicePort },
				admin.Value.ConfigurationTab().Take(5).ToArray());
			Assert.Contains("Long Long script " + Path.Combine(scripts, "long.xml"), admin.Value.ConfigurationTab());

			string browsed = Path.Combine(scripts, "browsed.xml");
			File.WriteAllText(browsed, "<Script Name=\"Browsed\" Description=\"Found by Browse\"/>");
			// 5111 is a new port value whose saving is checked below.
			admin.Value.BrowseAndSave(browsed, 5111);
			Wait.Until(() => File.ReadAllText(Path.Combine(configDir, "config.xml")).Contains("Browsed"), "the saved configuration");

			XmlDocument saved = new XmlDocument();
			saved.Load(Path.Combine(configDir, "config.xml"));
			Assert.Equal("5111", ((XmlElement)saved.SelectSingleNode("resources/TCPServer")).GetAttribute("Port"));
			XmlElement script = (XmlElement)saved.SelectSingleNode("resources/Scripts/Script[@Name='Browsed']");
			Assert.Equal("Found by Browse", script.GetAttribute("Description"));
			Assert.Equal(browsed, script.GetAttribute("Path"));
			// The master's address must keep its host:port form through the save.
			Assert.Equal("localhost:" + servicePort, ((XmlElement)saved.SelectSingleNode("resources/Masters/Master[@Name='Master']")).GetAttribute("IPAddress"));
		}

		[Fact]
		public void ServicesTabFindsNoWindowsDomainHere()
		{
			// An empty list means no domains or computers; the failed lookup must show as an ERROR
			// in the window's day log beside the program.
			Assert.Empty(admin.Value.ServicesTab());
			string log = File.ReadAllText(Path.Combine(Application.StartupPath, "Log", "RalveTec_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
			Assert.Contains(" ERROR ", log);
		}

		[Fact]
		public void AboutNamesTheProgramAndClosingUnregisters()
		{
			// Checked first, while no master exists yet.
			Assert.StartsWith("About: Site Center Test Administrator", admin.Value.About());
			StartMaster();
			// Closing runs off the test thread because Ui blocks; the 20-second limit turns a hang
			// into a failed assertion.
			Assert.True(Task.Run(() => admin.Value.Closing()).Wait(20000), "Closing while an update waits");
			// Closing must make the master drop this administrator.
			Wait.Until(() => service.Log().Contains(" unregistered"), "UnregisterAdmin at the master");
		}

		[Fact]
		public void StartedFromAnotherFolderLogsBesideTheProgram()
		{
			// The deployed program gets a fresh server port so it cannot clash with the windows of
			// other tests.
			string dir = FormHost.Deploy("RalveTec", config => FormHost.Set(config, "resources/TCPServer", "Port", (nextPort++).ToString()));
			// Started from an unrelated working folder; the test then expects its log in the Log
			// folder beside the executable.
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "RalveTec.exe")) { WorkingDirectory = Wait.TempDir(), UseShellExecute = false };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start))
				Assert.True(process.WaitForExit(20000), "the program's end at its licence check");
			Assert.Contains(" INFO ", File.ReadAllText(Path.Combine(dir, "Log", "RalveTec_" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
		}
	}
}
