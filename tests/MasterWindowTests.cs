/*
 * Hosts the RALMEFENMaster window inside the test process and drives it over TCP as an
 * administrator. The tests check its replies and what its grids, runner windows and configuration
 * tab show. MasterHost looks up the form's controls and tables by field name and returns their
 * contents as strings. StartAndCloseRunners holds the update lock so runner windows can be closed
 * before any update reaches them. Each MasterWindowTests instance takes three ports from 6300,
 * starts an admin peer, writes a config pointing the master at it and opens the form. The last
 * test instead deploys the master as a separate mono process and closes its window through X11.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using RALMEFENMaster;
using ScriptRunningEngine;
using Xunit;

namespace Tests
{
	public class MasterHost : FormHost
	{
		public void Start(string configDir) { Run(configDir, () => new RALMEFENMasterForm()); }

		public string[] Admins()
		{
			// These are the IPAddress column values of the form's Administrator table, one per
			// registered admin.
			return Ui(() => Rows(((Administrators)Field("administrators")).Administrator, "IPAddress"));
		}

		/// <summary>The rows that the Administrators grid shows once its tab is opened.</summary>
		public string[] AdminsShown()
		{
			return Ui(() =>
			{
				((TabControl)Field("tcMain")).SelectedTab = (TabPage)Field("tpAdmins");
				// Selecting the tab first lets the grid show its rows; each visible row
				// contributes its first cell.
				DataGrid grid = (DataGrid)Field("dgAdmins");
				return Enumerable.Range(0, grid.VisibleRowCount).Select(r => grid[r, 0].ToString()).ToArray();
			});
		}

		public string[] Scripts()
		{
			// One string per script with Name, Runners and HTTPErrors, such as 'S 2 0'.
			return Ui(() => Rows(((RunnersList)Field("runnersList")).Script, "Name", "Runners", "HTTPErrors"));
		}

		public string[] Runners()
		{
			// One string per runner with Script, ID, Status, RunCount and Completed; tests take
			// the ID as the second field and Completed as the fifth.
			return Ui(() => Rows(((RunnersList)Field("runnersList")).Runner, "Script", "ID", "Status", "RunCount", "Completed"));
		}

		public string[] RunnerWindows()
		{
			// Each entry is the window title plus its second control's text with line breaks
			// flattened, so status lines can be matched by substring.
			return Ui(() => ((Hashtable)Field("runners")).Values.Cast<ScriptRunnerForm>()
				.Select(f => f.Text + " | " + f.Controls[1].Text.Replace("\r\n", " ")).ToArray());
		}

		public void CloseRunner(int id)
		{
			// Runner windows are keyed by their ID as a string.
			Ui(() => { ((Form)((Hashtable)Field("runners"))[id.ToString()]).Close(); return 0; });
		}

		/// <summary>Starts a script's runners and closes their windows before their first updates are shown.</summary>
		public void StartAndCloseRunners(string script)
		{
			Ui(() =>
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(script);
				// The update processor waits for this lock before it hands an update to the window.
				lock (UpdateStatisticProcessor.statisiticUpdates)
				{
					((RALMEFENMasterForm)form).StartScriptRunner(doc.DocumentElement);
					// The windows are copied out first, so the loop never walks the live table
					// while windows close.
					foreach (Form runner in ((Hashtable)Field("runners")).Values.Cast<Form>().ToArray())
						runner.Close();
				}
				return 0;
			});
		}

		public string[] ConfigurationTab()
		{
			return Ui(() =>
			{
				((TabControl)Field("tcMain")).SelectedTab = (TabPage)Field("tpConfig");
				// Port, then log level index, then one 'Name IPAddress Port' string per configured
				// administrator.
				return new[] { ((NumericUpDown)Field("nudTCPServerPort")).Value.ToString(), ((ComboBox)Field("cbLogLevel")).SelectedIndex.ToString() }
					.Concat(Rows(((RALMEFENMaster.Configuration)Field("configuration")).Administrator, "Name", "IPAddress", "Port")).ToArray();
			});
		}

		public void SaveConfiguration(int port, int logLevel, string admin, string host, int adminPort)
		{
			Ui(() =>
			{
				((NumericUpDown)Field("nudTCPServerPort")).Value = port;
				((ComboBox)Field("cbLogLevel")).SelectedIndex = logLevel;
				((RALMEFENMaster.Configuration)Field("configuration")).Administrator.AddAdministratorRow(admin, host, adminPort);
				// Calls the toolbar handler with the save button, as a click would, so the form
				// writes config.xml.
				Call("tbConfiguration_ButtonClick", Field("tbConfiguration"), new ToolBarButtonClickEventArgs((ToolBarButton)Field("tbbSaveConfig")));
				return 0;
			});
		}
	}

	public class MasterWindowTests : IDisposable
	{
		/// <summary>
		/// This range starts at 6300, apart from the service tests' 6400, and each instance takes
		/// three ports.
		/// </summary>
		static int nextPort = 6300;
		readonly int masterPort, adminPort;
		readonly string configDir, host = System.Net.Dns.GetHostName();
		readonly Site site;
		readonly Isolated<TcpPeer> admin = new Isolated<TcpPeer>();
		readonly Isolated<MasterHost> master = new Isolated<MasterHost>();

		public MasterWindowTests()
		{
			masterPort = nextPort++;
			adminPort = nextPort++;
			site = new Site(nextPort++);
			// The admin listens before the master starts, so the MasterActive sent at start
			// reaches it.
			admin.Value.Start(adminPort);
			configDir = FormHost.Config("RALMEFENMaster", config =>
			{
				FormHost.Set(config, "resources/TCPServer", "Port", masterPort.ToString());
				FormHost.Set(config, "resources/Admins/Admin", "IPAddress", "localhost:" + adminPort);
			});
			master.Value.Start(configDir);
		}

		public void Dispose()
		{
			master.Dispose();
			admin.Dispose();
			site.Dispose();
		}

		string[] Received() { return admin.Value.Messages(); }

		void Send(string message, int port = 0)
		{
			// Port 0 means the in-process master; the last test passes the port of a separately
			// started one.
			admin.Value.SendTo(port == 0 ? masterPort : port, message);
		}

		void Register(int port = 0)
		{
			Assert.True(admin.Value.Login(port == 0 ? masterPort : port, "<Login/>"));
			Send("<RegisterAdmin Name=\"Admin1\"/>", port);
			Wait.Until(() => Received().Contains("<RegisterMaster Name=\"" + host + "\"/>"), "RegisterMaster");
		}

		string Script(string name, int runners, int runCount, string test)
		{
			// The Test markup is passed in, so each test chooses its URL and delay.
			return "<Script Name=\"" + name + "\" BaseURL=\"" + site.BaseURL + "\" Runners=\"" + runners + "\" RunCount=\"" + runCount + "\" LogLevel=\"5\">" + test + "</Script>";
		}

		[Fact]
		public void StartLogsAndTellsTheConfiguredAdmins()
		{
			Wait.Until(() => Received().Contains("<MasterActive Name=\"" + host + "\"/>"), "MasterActive");
			Wait.Until(() => master.Value.Text("txtLog").Contains(" INFO Logger started"), "the Log tab");
			// The form runs in the test process, so its log lands under that process's startup
			// folder.
			string log = Path.Combine(Application.StartupPath, "Log", "RALMEFENMaster_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Contains("INFO TCP server starts on port " + masterPort, File.ReadAllText(log));
		}

		[Fact]
		public void AdministratorsRegisterAndUnregister()
		{
			Register();
			Wait.Until(() => master.Value.Admins().Contains("Admin1"), "the Administrators table");
			// AdminsShown leaves the Administrators tab open for the rest of the test.
			Assert.Equal(new[] { "Admin1" }, master.Value.AdminsShown());
			Send("<UnregisterAdmin Name=\"Admin1\"/>");
			Wait.Until(() => master.Value.Admins().Length == 0, "the admin gone");
			Assert.Empty(master.Value.AdminsShown());
			// Registered again while the tab is open.
			Send("<RegisterAdmin Name=\"Admin2\"/>");
			Wait.Until(() => master.Value.Admins().Contains("Admin2"), "the second admin");
			Assert.Equal(new[] { "Admin2" }, master.Value.AdminsShown());
		}

		[Fact]
		public void ScriptRunsInRunnerWindowsAndFillsTheGrids()
		{
			Register();
			Send(Script("S", 2, 2, "<Test ID=\"1\" URL=\"xml\"/>"));
			// Two runners times RunCount 2: each row ends 'Finished 2 2', and the site sees four
			// requests.
			Wait.Until(() => master.Value.Runners().Count(r => r.Contains(" Finished 2 2")) == 2, "two finished runners");
			Assert.Equal(4, site.Count("xml"));
			// One script row shows 2 runners and 0 HTTP errors.
			Assert.Equal(new[] { "S 2 0" }, master.Value.Scripts());
			string[] windows = master.Value.RunnerWindows();
			Assert.Equal(2, windows.Length);
			// The windows' text may trail the tables, so the test waits for it instead of
			// asserting at once.
			Wait.Until(() => master.Value.RunnerWindows().All(w => w.StartsWith("Script Runner: S #") && w.Contains("Status: Finished")), "the runner windows");
		}

		[Fact]
		public void UpdatesAndStatisticGoBackToTheAdmin()
		{
			Register();
			Send(Script("S", 1, 1, "<Test ID=\"1\" URL=\"xml\"/>"));
			Wait.Until(() => master.Value.Runners().Any(r => r.Contains(" Finished")), "the runner");
			Send("<GetUpdates />");
			string prefix = "<Update XPath=\"Master[@Name=&quot;" + host + "&quot;]/Script[@Name=&quot;S&quot;]";
			// Updates arrive for the runner, the script itself and each test, each addressed by an
			// XPath whose quotes arrive escaped.
			Wait.Until(() => Received().Any(m => m.StartsWith(prefix + "/ScriptRunner[@ThreadId=") && m.Contains("Status=\"Finished\"")), "the updates");
			Assert.Contains(Received(), m => m.StartsWith(prefix + "\"><Script "));
			Assert.Contains(Received(), m => m.Contains("/Test[@ID=&quot;1&quot;]\"><Test "));

			Send("<GetStatistic />");
			Wait.Until(() => Received().Any(m => m.StartsWith("<Master Name=\"" + host + "\" State=\"Active\"><Script Name=\"S\"><ScriptRunner ")), "the Master document");
		}

		[Fact]
		public void StopEndsOneRunnerOneScriptOrAll()
		{
			Register();
			// A one-second delay after each request keeps these runners running until they are
			// stopped.
			Send(Script("A", 2, 100000, "<Test ID=\"1\" URL=\"login\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test>"));
			Send(Script("B", 1, 100000, "<Test ID=\"1\" URL=\"whoami\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test>"));
			Send(Script("C", 1, 100000, "<Test ID=\"1\" URL=\"echo\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test>"));
			Wait.Until(() => master.Value.Runners().Count(r => r.Contains(" Running ")) == 4, "four running runners");
			string firstOfA = master.Value.Runners().First(r => r.StartsWith("A ")).Split(' ')[1];

			Send("<Stop Script=\"A\" ScriptRunner=\"" + firstOfA + "\"/>");
			// Completed keeps changing until the stop lands, so the expected row takes its fifth
			// field from the current row.
			Wait.Until(() => master.Value.Runners().Contains("A " + firstOfA + " StoppedByUser 100000 " + master.Value.Runners().First(r => r.StartsWith("A " + firstOfA)).Split(' ')[4]), "one runner stopped");
			Assert.Equal(3, master.Value.Runners().Count(r => r.Contains(" Running ")));

			Send("<Stop Script=\"B\"/>");
			Wait.Until(() => master.Value.Runners().Any(r => r.StartsWith("B ") && r.Contains(" StoppedByUser ")), "script B stopped");
			Assert.Equal(2, master.Value.Runners().Count(r => r.Contains(" Running ")));

			Send("<Stop/>");
			// The message lists the rows, so a failure shows which runner kept running.
			Wait.Until(() => master.Value.Runners().All(r => r.Contains(" StoppedByUser ")), "all stopped: " + string.Join(", ", master.Value.Runners()));
		}

		[Fact]
		public void ConfigurationTabShowsAndSavesTheConfiguration()
		{
			// The master port, log level index 4 and one administrator whose address splits into
			// host and port.
			Assert.Equal(new[] { masterPort.ToString(), "4", "Administrator localhost " + adminPort }, master.Value.ConfigurationTab());
			master.Value.SaveConfiguration(5151, 5, "Second", "otherhost", 5011);

			XmlDocument saved = new XmlDocument();
			saved.Load(Path.Combine(configDir, "config.xml"));
			Assert.Equal("5151", ((XmlElement)saved.SelectSingleNode("resources/TCPServer")).GetAttribute("Port"));
			Assert.Equal("5", ((XmlElement)saved.SelectSingleNode("resources/Common")).GetAttribute("LogLevel"));
			// Both the old and the added admin are saved as 'host:port', and the Admins pairTag
			// survives the save.
			Assert.Equal(new[] { "Administrator=localhost:" + adminPort, "Second=otherhost:5011" },
				saved.SelectNodes("resources/Admins/Admin").Cast<XmlElement>().Select(a => a.GetAttribute("Name") + "=" + a.GetAttribute("IPAddress")).ToArray());
			Assert.Equal("Admin", ((XmlElement)saved.SelectSingleNode("resources/Admins")).GetAttribute("pairTag"));
		}

		[Fact]
		public void RunnerWindowClosed()
		{
			Register();
			Send(Script("Done", 1, 1, "<Test ID=\"1\" URL=\"xml\"/>"));
			// 'Done' finishes after one request, while 'Long' keeps running.
			Send(Script("Long", 1, 100000, "<Test ID=\"1\" URL=\"login\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test>"));
			Wait.Until(() => master.Value.Runners().Any(r => r.StartsWith("Done ") && r.Contains(" Finished ")) && master.Value.Runners().Any(r => r.StartsWith("Long ") && r.Contains(" Running ")), "the runners");
			int done = int.Parse(master.Value.Runners().First(r => r.StartsWith("Done ")).Split(' ')[1]);
			int running = int.Parse(master.Value.Runners().First(r => r.StartsWith("Long ")).Split(' ')[1]);

			// Closing a finished runner's window marks it Closed and drops it from its script's
			// runner count, giving 'Done 0 0'.
			master.Value.CloseRunner(done);
			Assert.Contains("Done " + done + " Closed 1 1", master.Value.Runners());
			Assert.Contains("Done 0 0", master.Value.Scripts());
			// Closing a running runner's window must stop that runner.
			master.Value.CloseRunner(running);
			Wait.Until(() => master.Value.Runners().Any(r => r.StartsWith("Long " + running + " StoppedByUser ")), "the closed window's runner stopped");
			Assert.Empty(master.Value.RunnerWindows());

			// Here the window closes before the runner's first update is shown, and the runner
			// must still end StoppedByUser.
			master.Value.StartAndCloseRunners(Script("Quick", 1, 100000, "<Test ID=\"1\" URL=\"login\"><Delay After=\"1000\" AfterType=\"Constant\"/></Test>"));
			Assert.Empty(master.Value.RunnerWindows());
			Wait.Until(() => master.Value.Runners().Any(r => r.StartsWith("Quick ") && r.Contains(" StoppedByUser ")), "the runner closed at once stopped");
		}

		[Fact]
		public void MasterWindowClosedWhileAScriptRunsEndsItsProcess()
		{
			int port = nextPort++;
			string dir = FormHost.Deploy("RALMEFENMaster", config =>
			{
				FormHost.Set(config, "resources/TCPServer", "Port", port.ToString());
				FormHost.Set(config, "resources/Admins/Admin", "IPAddress", "localhost:" + adminPort);
			});
			ProcessStartInfo start = new ProcessStartInfo("mono", "RALMEFENMaster.exe") { WorkingDirectory = dir, UseShellExecute = false };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			string title = "Site Center Test Master";
			// Windows with this title that exist before the start are remembered, so removing them
			// leaves only the new process's window.
			IntPtr[] others = X11.Windows(title);
			using (Process process = Process.Start(start))
			{
				try
				{
					// The in-process master and the new process both announce to the same admin
					// port, so two MasterActive messages are expected.
					Wait.Until(() => Received().Count(m => m == "<MasterActive Name=\"" + host + "\"/>") == 2, "the master process's MasterActive");
					Register(port);
					Send(Script("Long", 1, 1000, "<Test ID=\"1\" URL=\"login\"><Delay After=\"300\" AfterType=\"Constant\"/></Test>"), port);
					Wait.Until(() => site.Count("login") > 0, "the script's requests");

					// Closing the window as a user would must unregister, stop the runner's
					// requests and end the process within five seconds.
					X11.Close(X11.Windows(title).Except(others).Single());
					Wait.Until(() => Received().Contains("<UnRegisterMaster/>"), "UnRegisterMaster");
					Assert.True(process.WaitForExit(5000), "the process's end");
					int requests = site.Count("login");
					Thread.Sleep(1000);
					Assert.Equal(requests, site.Count("login"));
				}
				finally
				{
					// A process that did not exit is killed so it does not outlive the test.
					if (!process.HasExited)
						process.Kill();
				}
			}
		}
	}
}
