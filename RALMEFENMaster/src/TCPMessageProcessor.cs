/*
 * Handles the admin messages that reach this master over TCP, and hands anything that touches the
 * window to the master form's thread through Invoke. RegisterAdmin and UnregisterAdmin update the
 * shared admins table, keyed by the admin's listen endpoint, and also pass an update to the
 * UpdateStatistic delegate from the queue manager. Script starts runners on the form, GetUpdates
 * drains the shared update queue to the admin, and GetStatistic and Stop go straight to the form.
 * The static master, admins and statisiticUpdates must be assigned before construction and before
 * messages arrive.
 */
using System;
using System.Collections;
using System.Xml;
using Cylarel.Server;
using static ScriptRunningEngine.Statistic;

namespace RALMEFENMaster {
	public class TCPMessageProcessor:AbstractProcessor {
		public TCPMessageProcessor(QueueManager queueManager, SortedList processors):base(queueManager, processors) {
			// Bound once to the form's StartScriptRunner, so master must already be assigned when
			// a processor is built.
			startScript = new StartScriptDeligate(master.StartScriptRunner);
		}
		
		public static Hashtable admins;
		public static RALMEFENMasterForm master;
		public static Queue statisiticUpdates;

		delegate void StartScriptDeligate(XmlElement script);

		StartScriptDeligate startScript;

		public override void Process(object message) {
            if (message == null) {
				return;
			}
			ScriptRunningEngine.UpdateStatisticProcessor.UpdateStatisticDeligate du = (ScriptRunningEngine.UpdateStatisticProcessor.UpdateStatisticDeligate)queueManager["UpdateStatistic"];
			StatisticElement se;
			TCPServer.SendReceiveElement sre = (TCPServer.SendReceiveElement)message;
			if (sre.message != null && sre.message.Length > 0) {
				try{
					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.XmlResolver = null;
					xmlDoc.LoadXml(sre.message);
					switch(xmlDoc.DocumentElement.LocalName) {
						case "RegisterAdmin":
							lock(admins) {							
								admins[sre.client.ListenEndPoint.ToString()] = sre.client;
							}
							// The reply carries this machine's host name, which the admin records
							// as the master's name.
							sre.client.Send("<RegisterMaster Name=\"" + System.Net.Dns.GetHostName() + "\"/>");							
							Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.RegisterAdmin", sre.client.ListenEndPoint);
							se = new StatisticElement("", -1, xmlDoc.DocumentElement, "");
							master.Invoke(du, new object[] {se});
							break;
						case "UnregisterAdmin":
							lock (admins) {							
								admins.Remove(sre.client.ListenEndPoint.ToString());
								Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.UnregisterAdmin", sre.client.ListenEndPoint);
								se = new StatisticElement("", -1, xmlDoc.DocumentElement, "");
								master.Invoke(du, new object[] {se});
							}
							break;
						case "Script":
							master.Invoke(startScript, new object[] {xmlDoc.DocumentElement});
							Logger.CommonWrite(LogLevel.INFORMATION, "RALMEFENMaster.RunScript", xmlDoc.DocumentElement.GetAttribute("Name"));
							break;
						case "GetUpdates":
							lock (statisiticUpdates) {
								while (statisiticUpdates.Count > 0) {
									XmlElement statUpdate = (XmlElement)statisiticUpdates.Dequeue();
									// On host H an update whose XPath is P leaves as
									// Master[@Name="H"]/P, so the admin can place it among all its
									// masters.
									statUpdate.SetAttribute("XPath", "Master[@Name=\"" + System.Net.Dns.GetHostName() + "\"]/" + statUpdate.GetAttribute("XPath"));
									sre.client.Send(statUpdate.OuterXml);
								}
							}
							break;
						case "GetStatistic":
							System.Threading.Thread.Sleep(500);
							sre.client.Send(master.GetStatistic());
							break;
						case "Stop":
							master.StopScriptRunners(xmlDoc.DocumentElement);
							break;
					}
				} catch(Exception e) {
					// Any failure, such as malformed XML, is only logged together with the raw
					// message; root names not listed above are ignored.
					Logger.CommonWrite(LogLevel.ERROR, e.Message + "\n\t" + sre.message);
				}
			}
		}
    }
}
