/*
 * Runs the master as a service: it parses each XML message from an admin by its root element and
 * answers on the same TCP client. The protocol is the one the windowed master speaks, but here
 * runners are handled directly. StartScriptRunner creates one ScriptRunningThread per requested
 * runner, each with its own log file, and keeps it in the runners table. StopScriptRunners and
 * GetStatistic both read the document that GetStatisticDocument builds from those threads. The
 * static admins and statisiticUpdates are shared by all instances and must be assigned before
 * messages arrive.
 */
using System;
using Cylarel.Server;
using ScriptRunningEngine;
using static ScriptRunningEngine.Statistic;
using System.Xml;
using System.Collections;
using Cylarel.Utilities;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Net;

namespace RALMEFENMasterService
{
	/// <summary>
	/// Processes messages received from admins over TCP.
	/// </summary>
	public class TCPMessageProcessor : AbstractProcessor
	{
		#region Private Members
		public static Hashtable admins;
		/// <summary>
		/// Keyed by ID.ToString(), which StopScriptRunners matches against the ThreadId attribute
		/// of each runner's statistic.
		/// </summary>
		private Hashtable runners;
		private XMLResourcesLoader resources;
		//statisiticUpdates - queue of updates to send
		public static Queue statisiticUpdates;
		#endregion Private Members

		#region Construction and Destruction
		public TCPMessageProcessor(QueueManager queueManager, SortedList processors) : base(queueManager, processors)
		{
			this.runners = new Hashtable();
			resources = (XMLResourcesLoader)queueManager["Resources"];
		}
		#endregion Construction and Destruction
		#region Message processing
		public override void Process (object message)
		{
			if (message != null)
			{
				TCPServer.SendReceiveElement mes = (TCPServer.SendReceiveElement)message;
				StringReader reader;
				XmlDocument doc;
				XmlElement update;
				if ((mes.message != null) && (mes.message.Length >0))
				{
					try
					{
						doc = new XmlDocument();
						doc.XmlResolver = null;
						reader = new StringReader(mes.message);
						//compose xmldocument from message
						doc.Load(reader);
						switch (doc.DocumentElement.LocalName)
						{
								//% RegisterAdmin
								//************************************************************
							case "RegisterAdmin":
								lock (admins)
								{
									//save new admin for future updates
									admins[mes.client.ListenEndPoint.ToString()] = mes.client;
								}
								//send back "RegisterMaster" message for check
								mes.client.Send("<RegisterMaster Name=\""+Dns.GetHostName()+"\"/>");
								Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.RegisterAdmin", mes.client.ListenEndPoint);
								break;
								//% UnregisterAdmin
								//********************************************************
							case "UnregisterAdmin":
								lock (admins)
								{
									//delete admins from collection
									admins.Remove(mes.client.ListenEndPoint.ToString());
								}
								Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.UnregisterAdmin", mes.client.ListenEndPoint);
								break;
								//% Script
								//********************************************************
							case "Script":
								//start script runners
								StartScriptRunner(doc.DocumentElement);
								Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.RunScript", doc.DocumentElement.GetAttribute("Name"));
								break;
								//% GetUpdates
								//********************************************************
							case "GetUpdates":
								//send all updates of ScriptRunners to admin
								lock (statisiticUpdates)
								{
									while (statisiticUpdates.Count > 0)
									{
										update = (XmlElement)statisiticUpdates.Dequeue();
										// On host H an update whose XPath is P leaves as
										// Master[@Name="H"]/P, which the admin then looks up under
										// //Masters/.
										update.SetAttribute("XPath", "Master[@Name=\""+Dns.GetHostName()+"\"]/"+update.GetAttribute("XPath"));
										mes.client.Send(update.OuterXml);
									}
								}
								break;

								//% GetStatistic
								//********************************************************
							case "GetStatistic":
								//send statistic to admin
								Thread.Sleep(500);
								mes.client.Send(GetStatistic());
								break;
								//% Stop
								//********************************************************
							case "Stop":
								//stop script runners
								StopScriptRunners(doc.DocumentElement);
								break;
						}
					}
					catch (Exception e)
					{
						// Failures, including a bad script name thrown from StartScriptRunner, are
						// logged with the raw message and nothing is sent back to the admin.
						Logger.CommonWrite(LogLevel.ERROR, e.Message+"\n\t"+mes.message);
					}
				} // if
			}
		}
		#endregion Message processing

		#region Script Runner wrapper
		/// <summary>
		/// Reads the runner count and log level from the Runners and LogLevel attributes, falling
		/// back to 1 and TRACE when an attribute is missing or not numeric. A value too large for
		/// int raises OverflowException, which is not caught here, and a count of zero or less
		/// starts no runners. The method announces the script on UpdateQueue. It then gives each
		/// runner a logger writing to Log/Runners/&lt;Name&gt;_SR&lt;i&gt;.log beside the executing
		/// assembly.
		/// </summary>
		public void StartScriptRunner(XmlElement script)
		{
			int runnerCount = 1;
			if (script.HasAttribute("Runners"))
			{
				try
				{
					runnerCount = int.Parse(script.GetAttribute("Runners"));
				}
				catch (FormatException)
				{
					runnerCount = 1;
				}
			}
			int logLevel = LogLevel.TRACE.Value;
			if (script.HasAttribute("LogLevel"))
			{
				try
				{
					logLevel = int.Parse(script.GetAttribute("LogLevel"));
				}
				catch (FormatException)
				{
					logLevel = LogLevel.TRACE.Value;
				}
			}

			Assembly assembly = Assembly.GetExecutingAssembly();
			string path = Path.GetDirectoryName(assembly.Location) + Path.DirectorySeparatorChar;
			string runnersDir = path+"Log"+Path.DirectorySeparatorChar+"Runners"+Path.DirectorySeparatorChar;
			// Called for index 0 only to check the name: a name that leads outside the runners
			// directory throws here, before anything is queued or created.
			GetRunnerLogFile(runnersDir, script.GetAttribute("Name"), 0);

			QueueManager updateQueue = (QueueManager)queueManager["UpdateQueue"];
			updateQueue.Enqueue(new StatisticElement(script.GetAttribute("Name"), 0, script, ""));
			if (!Directory.Exists(path+"Log"+Path.DirectorySeparatorChar+"Runners"))
				Directory.CreateDirectory(path+"Log"+Path.DirectorySeparatorChar+"Runners");

			DefaultLogFormatter customFormat = new DefaultLogFormatter("RALMEFENMasterService.RALMEFENMaster", Assembly.GetExecutingAssembly());
			LogLevel level = LogLevel.GetLevel(logLevel);

			for (int i=0; i<runnerCount; i++)
			{
				ArrayList writers = new ArrayList();
				string file = GetRunnerLogFile(runnersDir, script.GetAttribute("Name"), i);
				FileLogListener writer = new FileLogListener(file, level, customFormat);
				writers.Add(writer);

				Logger logger = new Logger();
				logger.AddListeners(writers);

				ScriptRunningThread thread = new ScriptRunningThread(script, logger, null, updateQueue);
				this.runners[thread.ID.ToString()] = thread;
				Logger.CommonWrite(LogLevel.TRACE, "RALMEFENMaster.StartRunner", i, script.GetAttribute("Name"), thread.ID);
			}
		}

		/// <summary>
		/// Builds the full path, so name "Login" with index 2 gives
		/// &lt;runnersDir&gt;Login_SR2.log. It throws ArgumentException when the resolved path does
		/// not begin with the full runners directory, compared without regard to case, as with a
		/// name holding "..\" steps.
		/// </summary>
		private static string GetRunnerLogFile(string runnersDir, string name, int index)
		{
			string baseDir = Path.GetFullPath(runnersDir);
			string file = Path.GetFullPath(runnersDir + name + "_SR" + index + ".log");
			if (!file.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid script name: " + name);
			return file;
		}

		public void StopScriptRunners(XmlElement stopRequest)
		{
			XmlDocument stat = this.GetStatisticDocument();
			string xpath = "//ScriptRunner";
			if (stopRequest.HasAttribute("Script"))
			{
				xpath = xpath + "[../@Name=\""+stopRequest.GetAttribute("Script")+"\"";
				if (stopRequest.HasAttribute("ScriptRunner"))
				{
					xpath = xpath + " and @ThreadId=\""+stopRequest.GetAttribute("ScriptRunner")+"\"]";
				}
				else
					xpath += "]";
			}
			XmlNodeList runnerNodes = stat.SelectNodes(xpath);
			foreach (XmlElement runner in runnerNodes)
			{
				ScriptRunningThread thread = (ScriptRunningThread)this.runners[runner.GetAttribute("ThreadId")];
				if (thread != null)
					thread.Stop();
			}
		}

		/// <summary>
		/// Builds a new Master element named after this host with State Active and copies each
		/// runner's statistic under a Script element for the runner's Name. That Script element is
		/// created the first time the name is seen, so two runners of script A share one Script
		/// Name="A". The masterNode variable is reused to hold the Script element.
		/// </summary>
		private XmlDocument GetStatisticDocument()
		{
			XmlDocument res = new XmlDocument();
			XmlElement masterNode = (XmlElement)res.AppendChild(res.CreateElement("Master"));
			masterNode.SetAttribute("Name", Dns.GetHostName());
			masterNode.SetAttribute("State", "Active");
			ScriptRunningThread thread;
			XmlElement scriptRunner;
			foreach (DictionaryEntry entry in runners)
			{
				thread = (ScriptRunningThread)entry.Value;
				scriptRunner = thread.GetStatistic();
				masterNode = (XmlElement)res.SelectSingleNode("//Script[@Name=\""+scriptRunner.GetAttribute("Name")+"\"]");
				if (masterNode == null)
				{
					masterNode = (XmlElement)res.DocumentElement.AppendChild(res.CreateElement("Script"));
					masterNode.SetAttribute("Name", scriptRunner.GetAttribute("Name"));
				}
				masterNode.AppendChild(res.ImportNode(scriptRunner, true));
			}
			return res;
		}

		/// <summary>
		/// The serialized document has a Master root, which the admin's processor handles as its
		/// Master message.
		/// </summary>
		public string GetStatistic()
		{
			return this.GetStatisticDocument().OuterXml;
		}

		#endregion Script Runner wrapper
	}
}
