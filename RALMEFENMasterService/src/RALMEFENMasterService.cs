/*
 * Runs as a Windows service that, on start, reads config.xml from its own folder, opens a file
 * logger, starts a queue that processes statistic updates and starts a TCP server whose
 * connections are handled by TCPMessageProcessor. It then contacts every configured admin to
 * announce this master. The update queue and the admins table are handed to the message processor
 * through static fields and server entries, so OnStart sets them before the server starts. OnStop
 * sends an unregister message to each admin in the table, then stops the queue, the server and the
 * logger in that order.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;
using Cylarel.Server;
using System.Reflection;
using System.IO;
using ScriptRunningEngine;
using static ScriptRunningEngine.Statistic;
using Cylarel.Utilities;
using System.Net;

namespace RALMEFENMasterService
{
	/// <summary>
	/// This class is RALMEFEN Master Service
	/// </summary>
	public class RALMEFENMasterService : System.ServiceProcess.ServiceBase
	{
		#region Private Members
		private QueueManager updateQueue;
		private TCPServer server;
		/// <summary>
		/// Shared with TCPMessageProcessor through a static field; OnStop locks it and treats each
		/// value as a TCPServer.Client.
		/// </summary>
		private Hashtable admins;
		private XMLResourcesLoader resources;
		private System.ComponentModel.Container components = null;
		#endregion Private Members

		#region Construction and Destruction
		/// <summary>
		/// Creates a new instance of the RALMEFENMasterService Service class.
		/// </summary>
		public RALMEFENMasterService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		/// <summary>
		/// The main entry point for the process
		/// </summary>
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new RALMEFENMasterService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}
		#endregion Construction and Destruction
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// RALMEFENMasterService
			// 
			this.ServiceName = "RALMEFENMasterService";
		}

		#endregion Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Service base members overloading
		protected override void OnStart(string[] args)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The trailing separator lets the config base path, the Log folder and the log file be
			// built by plain string concatenation from the executable's directory.
			string path = Path.GetDirectoryName(assembly.Location) + Path.DirectorySeparatorChar;
			XMLResourcesLoader.setBaseResourcesPath(new Uri(path));
			resources = XMLResourcesLoader.getLoader("config.xml");

			ArrayList writers = new ArrayList();
			DefaultLogFormatter formatter = new DefaultLogFormatter("RALMEFENMasterService.RALMEFENMaster", Assembly.GetExecutingAssembly());
			if (!Directory.Exists(path+"Log"))
				Directory.CreateDirectory(path+"Log");

			string file = path+"Log"+"\\RALMEFENMaster.log";
			// Common.LogLevel in config.xml picks the level, and the INFORMATION value is used
			// when the key is missing.
			LogLevel level = LogLevel.GetLevel(resources.getIntegerValue("Common.LogLevel", LogLevel.INFORMATION.Value));

			FileLogListener writer = new FileLogListener(file, level, formatter);
			writers.Add(writer);

			Logger.StartCommonLogger(writers);
			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStarted");

			// TO RUN TOO MANY PARALEL REQUESTS
			ServicePointManager.DefaultConnectionLimit = 1000;

			// The queue is created before the processor queue starts and before
			// TCPMessageProcessor receives the same reference, so both sides work on one queue.
			UpdateStatisticProcessor.statisiticUpdates = new Queue();

			Type processorType = Type.GetType("ScriptRunningEngine.UpdateStatisticProcessor,ScriptRunningEngine");
			updateQueue = new QueueManager(processorType, 1);
			updateQueue.Start();

			admins = new Hashtable();
			TCPMessageProcessor.admins = this.admins;
			TCPMessageProcessor.statisiticUpdates = UpdateStatisticProcessor.statisiticUpdates;

			// The same variable is reused here to hold the type the TCP server instantiates for
			// incoming messages.
			processorType = Type.GetType("RALMEFENMasterService.TCPMessageProcessor");

			int port = resources.getIntegerValue("TCPServer.Port", 5050);

			string localAddress = resources.getString("TCPServer.LocalAddress", "");

			server = new TCPServer(processorType, port, QueueManager.ThreadingModel.Threading, 1, QueueManager.ThreadingModel.ThreadPool, 1);
			server.LocalAddress = localAddress;

			// These entries are stored on the server before Start, so they are already present
			// when connections begin.
			server["UpdateQueue"] = updateQueue;
			server["Resources"] = resources;
			server.Start();

			Hashtable clients = resources.getMap("Admins");

			foreach (DictionaryEntry entry in clients)
			{
				// Admin keys have the form host:port; for example "adminhost:6000" splits into
				// host "adminhost" and port 6000. Keys without a colon are skipped.
				int colon = ((string)entry.Key).IndexOf(":");
				if (colon >= 0)
				{
					string host = ((string)entry.Key).Substring(0, colon);
					port = int.Parse(((string)entry.Key).Substring(colon+1));
					// Each admin first gets a Login, then a MasterActive message carrying this
					// machine's host name. Any exception is swallowed, so one unreachable admin
					// does not stop the rest.
					try
					{
						server.InitiateClient(host, port, "<Login/>");
						server.SendTo(host, port, "<MasterActive Name=\""+Dns.GetHostName()+"\"/>");
					}
					catch (Exception) {}
				}

			}

		}

		protected override void OnStop()
		{
			TCPServer.Client admin;
			// Holding the lock stops other code that locks the table from changing it during
			// enumeration, which would make the Hashtable enumerator throw.
			lock (admins)
			{
				foreach (DictionaryEntry entry in admins)
				{
					admin = (TCPServer.Client)entry.Value;
					admin.Send("<UnRegisterMaster/>");
				}
			}
			Logger.CommonWrite(LogLevel.INFORMATION, "LoggerStopped");
			System.Threading.Thread.Sleep(500);
			// The queue and the server are stopped before the logger, so their shutdown can still
			// write to the log.
			updateQueue.Stop();
			server.Stop();
			Logger.StopCommonLogger();
		}

		#endregion Service base members overloading
	}
}
