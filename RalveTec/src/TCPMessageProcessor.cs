/*
 * Keeps the admin's picture of all masters up to date from their TCP messages. The shared
 * statistic document holds a Masters element with one Master element per master. Each handler
 * changes it under a lock on the document, queues an UpdateElement on UpdatesQueue for the form
 * and pulses the document to wake one waiting thread. MasterActive is answered with RegisterAdmin,
 * the RegisterMaster reply is recorded and answered with GetStatistic, that reply's Master message
 * fills the tree, and later Update messages patch single nodes.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Threading;
using Cylarel.Server;
using Cylarel.Utilities;

namespace RalveTec
{
	public class TCPMessageProcessor : AbstractProcessor
	{
		/// <summary>
		/// Must be assigned, with a Masters element, before messages arrive; it is also the lock
		/// and the pulse object for every change.
		/// </summary>
		public static XmlDocument statistic = null;
		public static Hashtable masters = new Hashtable();
		public TCPMessageProcessor(QueueManager queueManager, SortedList processors) : base(queueManager, processors)
		{
		}
		
		public override void Process(object message)
		{
			Queue updatesQueue = (Queue)queueManager["UpdatesQueue"];
			if (message != null)
			{
				TCPServer.SendReceiveElement myMessage = (TCPServer.SendReceiveElement)message;
				if (myMessage.message != null && myMessage.message.Length > 0)
				{
					try
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(myMessage.message);

						switch (doc.DocumentElement.LocalName)
						{
							case "MasterActive":
								lock (statistic)
								{
									myMessage.client.Send(@"<RegisterAdmin Name=""" + System.Net.Dns.GetHostName() + @"""/>");
								}
								break;
							case "RegisterMaster":
								lock (statistic)
								{
									// Masters are matched by name, so a master that registers
									// again from another endpoint updates its existing entry.
									XmlElement master = (XmlElement)statistic.DocumentElement.SelectSingleNode(@"Masters/Master[@Name=""" + doc.DocumentElement.GetAttribute("Name") + @"""]");
									if (master == null)
									{
										// Without a Masters element nothing is written to the
										// document, but the client is still kept and asked for its
										// statistic.
										XmlElement mastersElement = (XmlElement)statistic.DocumentElement.SelectSingleNode("Masters");
										if (mastersElement != null)
										{
											master = (XmlElement)mastersElement.AppendChild(statistic.CreateElement("Master"));
											master.SetAttribute("Name", doc.DocumentElement.GetAttribute("Name"));
										}
									}
									if (master != null)
									{
										master.SetAttribute("IPAddress", myMessage.client.ListenEndPoint.ToString());
										master.SetAttribute("State", "Active");
										lock (updatesQueue)
										{
											updatesQueue.Enqueue(new RalveTecForm.UpdateElement(RalveTecForm.UpdateMode.MasterAndView, master));
										}
										Monitor.Pulse(statistic);
									}
								}
								lock (masters)
								{
									masters[myMessage.client.ListenEndPoint.ToString()] = myMessage.client;
								}
								Thread.Sleep(500);
								myMessage.client.Send(@"<GetStatistic />");
								break;
							case "UnRegisterMaster":
								lock (statistic)
								{
									// Unlike registration, this finds the master by the sender's
									// endpoint, which was stored in IPAddress.
									XmlElement master = (XmlElement)statistic.DocumentElement.SelectSingleNode(@"Masters/Master[@IPAddress=""" + myMessage.client.ListenEndPoint.ToString() + @"""]");
									if (master != null)
									{
										master.SetAttribute("State", "Stopped");
										lock (updatesQueue)
										{
											updatesQueue.Enqueue(new RalveTecForm.UpdateElement(RalveTecForm.UpdateMode.MastersTable, master));
										}
										Monitor.Pulse(statistic);
									}
								}
								lock (masters)
								{
									masters.Remove(myMessage.client.ListenEndPoint.ToString());
								}	
								break;
							case "Update":
								lock (statistic)
								{
									// NodeView when the node already existed; SubTree when
									// CreateTree had to build missing nodes.
									RalveTecForm.UpdateMode mode = RalveTecForm.UpdateMode.NodeView;
									// A master sends paths that begin with its own Master step, so
									// the //Masters/ prefix resolves them inside this document.
									string xPath = @"//Masters/" + doc.DocumentElement.GetAttribute("XPath");
									XmlElement oldElement = (XmlElement)statistic.SelectSingleNode(xPath);
									if (oldElement == null)
									{
										oldElement = CreateTree(xPath);
										mode = RalveTecForm.UpdateMode.SubTree;
									}
									if (oldElement != null)
									{
										// Ordinary nodes take the new attribute values in place,
										// while Error nodes are replaced by the received element.
										// ReplaceChild leaves oldElement pointing at the detached
										// node, so the new node is found again by its Name.
										if (oldElement.LocalName != "Error")
										{
											XMLResourcesLoader.CopyAttributes((XmlElement)doc.DocumentElement.FirstChild, oldElement);
										}
										else
										{
											XmlNode element = oldElement.ParentNode;
											element.ReplaceChild(statistic.ImportNode(doc.DocumentElement.FirstChild, true), oldElement);
											oldElement = (XmlElement)element.SelectSingleNode("Error[@Name=\"" + oldElement.GetAttribute("Name") + "\"]");
										}
									}
									lock (updatesQueue)
									{
										updatesQueue.Enqueue(new RalveTecForm.UpdateElement(mode, oldElement));
									}
									Monitor.Pulse(statistic);
								}
								break;
							case "Master":
								lock (statistic)
								{
									string xPath = @"//Masters/Master[@Name=""" + doc.DocumentElement.GetAttribute("Name") + @"""]";
									XmlElement oldElement = (XmlElement)statistic.SelectSingleNode(xPath);
									if (oldElement == null)
									{
										oldElement = CreateTree(xPath);
									}
									if (oldElement != null)
									{
										// The sender's endpoint is stamped on the received
										// statistic before the whole Master element replaces the
										// old one; the new element is then found again by Name.
										doc.DocumentElement.SetAttribute("IPAddress", myMessage.client.ListenEndPoint.ToString());
										XmlNode element = oldElement.ParentNode;
										element.ReplaceChild(statistic.ImportNode(doc.DocumentElement, true), oldElement);
										oldElement = (XmlElement)element.SelectSingleNode("Master[@Name=\"" + oldElement.GetAttribute("Name") + "\"]");
									}
									lock (updatesQueue)
									{
										updatesQueue.Enqueue(new RalveTecForm.UpdateElement(RalveTecForm.UpdateMode.MasterAndView, oldElement));
									}
									Monitor.Pulse(statistic);
								}
								break;
						}
					}
					catch (Exception ex)
					{
						Logger.CommonWrite(LogLevel.ERROR, ex.Message + "\n\t" + myMessage.message);
					}
				}
			}
		}

		private XmlElement CreateTree(string xPath)
		{
			string subPath;
			string deepPath = "";
			subPath = xPath;
			while (statistic.SelectSingleNode(subPath) == null && subPath.Length > 0)
			{
				int startIndex = subPath.LastIndexOf("/");
				deepPath = subPath.Substring(startIndex + 1) + (deepPath.Length > 0 ? "/" : "") + deepPath;
				subPath = subPath.Substring(0, startIndex);
			}
			XmlElement parent;
			if (subPath.Length > 0)
			{
				parent = (XmlElement)statistic.SelectSingleNode(subPath);
			}
			else
			{
				parent = statistic.DocumentElement;
			}
			string element;
			XmlElement result = null;
			while (deepPath.Length > 0)
			{
				int index = deepPath.IndexOf("/");
				if (index >= 0)
				{
					element = deepPath.Substring(0, index);
					deepPath = deepPath.Substring(index + 1);
				}
				else
				{
					element = deepPath;
					deepPath = "";
				}
				if (element.Length > 0)
				{
					index = element.IndexOf("[");
					string name;
					if (index >= 0)
					{
						name = element.Substring(0, index);
					}
					else
					{
						name = element;
					}
					result = (XmlElement)parent.AppendChild(statistic.CreateElement(name));
					if (index >= 0)
					{
						string attributes = element.Substring(index + 1);
						attributes = attributes.Substring(0, attributes.IndexOf("]"));
						string attribute = attributes.Substring(attributes.IndexOf("@") + 1);
						attribute = attribute.Substring(0, attribute.IndexOf("="));
						// Skips the = and the opening quote, then reads up to the closing quote,
						// so [@Name="H"] yields Name and H.
						string value = attributes.Substring(attributes.IndexOf("=") + 2);
						value = value.Substring(0, value.IndexOf("\""));
						result.SetAttribute(attribute, value);
					}
					parent = result;
				}
			}
			return result;
		}
	}
}
