/*
 * Runs RALMEFENMasterService as a background process under mono-service and drives it over TCP as
 * an administrator would. Service deploys a copy with the TCP port and admin address written into
 * its config and starts it. It takes the process id from the lock file and ends the process with
 * kill. Each MasterServiceTests instance takes three fresh ports and starts the admin peer before
 * the service, so the service's first announcement reaches it. It then checks replies, runner
 * statuses, log files and the request count at the test site.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The service deployed into a folder of its own and started as its host starts it:
	/// mono-service runs OnStart, and kill (SIGTERM) runs OnStop.
	/// </summary>
	public sealed class Service : IDisposable
	{
		public readonly string Dir;
		readonly int pid;

		public Service(int port, int adminPort)
		{
			Dir = FormHost.Deploy("RALMEFENMasterService", config =>
			{
				FormHost.Set(config, "resources/TCPServer", "Port", port.ToString());
				FormHost.Set(config, "resources/Admins/Admin", "IPAddress", "localhost:" + adminPort);
			});

			// -l names the lock file where mono-service records the service's process id; the
			// launcher itself exits once the service is up.
			ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:service.lock RALMEFENMasterService.exe");
			start.WorkingDirectory = Dir;
			start.UseShellExecute = false;
			// MONO_IOMAP=all has Mono resolve file paths without regard to case or separator
			// style.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			Process.Start(start).WaitForExit();
			string lockFile = Path.Combine(Dir, "service.lock");
			// The lock file can appear before the id is written, so the wait lasts until it holds
			// text.
			Wait.Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, "the service's lock file");
			pid = int.Parse(File.ReadAllText(lockFile).Trim());
		}

		public void Stop(string signal = "-TERM")
		{
			// TERM lets the service run OnStop, while Dispose sends KILL. Standard error is
			// redirected so kill's complaint about an ended process stays out of the output.
			Process.Start(new ProcessStartInfo("kill", signal + " " + pid) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
		}

		/// <summary>
		/// Linux keeps a /proc entry for each live process id.
		/// </summary>
		public bool Running { get { return Directory.Exists("/proc/" + pid); } }

		public string Log(string name = "RALMEFENMaster")
		{
			// One file per log name and day under Log; runner logs pass a sub-path such as
			// Runners/S_SR0.
			string file = Path.Combine(Dir, "Log", name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			// A missing file reads as empty, so polling callers just keep waiting.
			if (!File.Exists(file))
				return "";
			// ReadWrite sharing allows reading while the service still has the file open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		public void Dispose()
		{
			Stop("-KILL");
		}
	}

	public class MasterServiceTests : IDisposable
	{
		/// <summary>
		/// Each instance takes three ports counting up from 6400, so no two tests' services share a
		/// port.
		/// </summary>
		static int nextPort = 6400;
		readonly int servicePort, adminPort;
		readonly string host = System.Net.Dns.GetHostName();
		readonly Site site;
		readonly Isolated<TcpPeer> admin = new Isolated<TcpPeer>();
		readonly Service service;

		public MasterServiceTests()
		{
			servicePort = nextPort++;
			adminPort = nextPort++;
			site = new Site(nextPort++);
			admin.Value.Start(adminPort);
			service = new Service(servicePort, adminPort);
			// Construction ends only after the service's MasterActive, so every test starts with a
			// live service.
			Wait.Until(() => Received().Contains("<MasterActive Name=\"" + host + "\"/>"), "MasterActive");
		}

		public void Dispose()
		{
			// The service goes first, so it never talks to an admin peer that is gone.
			service.Dispose();
			admin.Dispose();
			site.Dispose();
		}

		string Log(string name = "RALMEFENMaster") { return service.Log(name); }

		string[] Received() { return admin.Value.Messages(); }

		void Send(string message) { admin.Value.SendTo(servicePort, message); }

		void Register()
		{
			Assert.True(admin.Value.Login(servicePort, "<Login/>"));
			Send("<RegisterAdmin Name=\"Admin1\"/>");
			Wait.Until(() => Received().Contains("<RegisterMaster Name=\"" + host + "\"/>"), "RegisterMaster");
		}

		string Script(string name, int runners, int runCount, string url)
		{
			// Each runner repeats the one test RunCount times, pausing a constant 500 ms after
			// each request.
			return "<Script Name=\"" + name + "\" BaseURL=\"" + site.BaseURL + "\" Runners=\"" + runners + "\" RunCount=\"" + runCount + "\" LogLevel=\"5\">"
				+ "<Test ID=\"1\" URL=\"" + url + "\"><Delay After=\"500\" AfterType=\"Constant\"/></Test></Script>";
		}

		/// <summary>ScriptRunner statuses from the service's Master document, as "script id status".</summary>
		string[] Statuses()
		{
			// Messages already received are skipped, so only the Master document answering this
			// request is read.
			int before = Received().Length;
			Send("<GetStatistic />");
			Wait.Until(() => Received().Skip(before).Any(m => m.StartsWith("<Master ")), "the Master document");
			XmlDocument statistic = new XmlDocument();
			statistic.LoadXml(Received().Skip(before).First(m => m.StartsWith("<Master ")));
			Assert.Equal(host, statistic.DocumentElement.GetAttribute("Name"));
			// The fields are joined by spaces; callers split out the ThreadId as the second field.
			return statistic.SelectNodes("Master/Script/ScriptRunner").Cast<XmlElement>()
				.Select(r => r.GetAttribute("Name") + " " + r.GetAttribute("ThreadId") + " " + r.GetAttribute("Status")).ToArray();
		}

		[Fact]
		public void OnStartLogsAndTellsTheConfiguredAdmins()
		{
			Assert.Contains(" INFO Logger started", Log());
			Assert.Contains(" INFO TCP server starts on port " + servicePort, Log());
		}

		[Fact]
		public void AdministratorsRegisterAndUnregister()
		{
			Register();
			Wait.Until(() => Log().Contains(" registered"), "the registration in the log");
			Send("<UnregisterAdmin Name=\"Admin1\"/>");
			Wait.Until(() => Log().Contains(" unregistered"), "the unregistration in the log");
			service.Stop();
			Wait.Until(() => !service.Running, "the service's end");
			// After the admin unregisters, stopping the service must not send it UnRegisterMaster.
			Assert.DoesNotContain("<UnRegisterMaster/>", Received());
		}

		[Fact]
		public void ScriptRunnersLogToTheirOwnFiles()
		{
			Register();
			Send(Script("S", 2, 3, "xml"));
			// Two runners times RunCount 3 make six requests to xml.
			Wait.Until(() => Statuses().Count(s => s.EndsWith(" Finished")) == 2, "two finished runners");
			Assert.Equal(6, site.Count("xml"));
			foreach (string runner in new[] { "S_SR0", "S_SR1" })
				Assert.Contains(" TRACE Test: 1 xml", Log(Path.Combine("Runners", runner)));

			// A name with parent-directory segments is refused and logged, and no runner is added.
			Send(Script("../../evil", 1, 1, "xml"));
			Wait.Until(() => Log().Contains("Invalid script name: ../../evil"), "the refusal");
			Assert.Equal(2, Statuses().Length);
		}

		[Fact]
		public void UpdatesStatisticAndStopForOneRunnerOneScriptOrAll()
		{
			Register();
			// Large run counts keep the runners busy: two for A and one each for B and C, four in
			// all.
			Send(Script("A", 2, 100000, "login"));
			Send(Script("B", 1, 100000, "whoami"));
			Send(Script("C", 1, 100000, "echo"));
			Wait.Until(() => Statuses().Count(s => s.EndsWith(" Running")) == 4, "four running runners");

			Send("<GetUpdates />");
			Wait.Until(() => Received().Any(m => m.StartsWith("<Update XPath=\"Master[@Name=&quot;" + host + "&quot;]/Script[@Name=&quot;A&quot;]/ScriptRunner[@ThreadId=")), "the updates");

			string firstOfA = Statuses().First(s => s.StartsWith("A ")).Split(' ')[1];
			// Script plus ScriptRunner stops one runner, Script alone stops that script's runners,
			// and no attributes stops all.
			Send("<Stop Script=\"A\" ScriptRunner=\"" + firstOfA + "\"/>");
			Wait.Until(() => Statuses().Contains("A " + firstOfA + " StoppedByUser"), "one runner stopped");
			Assert.Equal(3, Statuses().Count(s => s.EndsWith(" Running")));
			Send("<Stop Script=\"B\"/>");
			Wait.Until(() => Statuses().Any(s => s.StartsWith("B ") && s.EndsWith(" StoppedByUser")), "script B stopped");
			Assert.Equal(2, Statuses().Count(s => s.EndsWith(" Running")));
			Send("<Stop/>");
			Wait.Until(() => Statuses().All(s => s.EndsWith(" StoppedByUser")), "all stopped");
		}

		[Fact]
		public void OnStopUnregistersFromTheAdminsAndStopsWhileAScriptRuns()
		{
			Register();
			Send(Script("S", 1, 1000, "echo"));
			Wait.Until(() => site.Count("echo") > 0, "the script's requests");
			// TERM must make the service unregister from the admin, stop the runner and exit; a
			// request count that stays flat for a further second shows the runner stopped.
			service.Stop();
			Wait.Until(() => Received().Contains("<UnRegisterMaster/>"), "UnRegisterMaster");
			Wait.Until(() => !service.Running, "the service's end", 5);
			int requests = site.Count("echo");
			Thread.Sleep(1000);
			Assert.Equal(requests, site.Count("echo"));
			Assert.Contains(" INFO Logger stopped", Log());
		}
	}
}
