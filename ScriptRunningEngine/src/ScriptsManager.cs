/*
 * Runs scripts defined in XML, one background thread per script, and gathers their timings and
 * errors into a statistics tree. ScriptRunningThread creates a Statistic and Variables, picks a
 * runner for the root element through ScriptElement.GetScriptElement and starts it. The runners
 * walk their XML elements and send HTTP requests that share one CookieContainer per thread,
 * reporting each timing and failure to that thread's Statistic. Statistic keeps an XML document of
 * counters and status, and enqueues a copied StatisticElement with an XPath for the changes it
 * makes. UpdateStatisticProcessor turns those queued copies into Update elements and hands them to
 * a form. Stopping is cooperative: ScriptRunner, SetRunner and TestRunner poll
 * Statistic.ShouldBeStopped.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using Cylarel.Utilities;
using Cylarel.Server;


namespace ScriptRunningEngine
{
	/// <summary>
	/// Summary description for ScriptElement.
	/// </summary>
	public class ScriptElement
	{

		/// <summary>
		/// Chooses the runner class from the element's local name and passes every argument through
		/// unchanged. A name that matches none of the ten cases, such as "Case" or "Delay", yields
		/// null.
		/// </summary>
		public static AbstractScriptElement GetScriptElement(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel)
		{			
			AbstractScriptElement scriptRunningElement = null;
			switch (scriptElement.LocalName)
			{
				case "Script":
					scriptRunningElement = new ScriptRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Test":
					scriptRunningElement = new TestRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Set":
					scriptRunningElement = new SetRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Collection":
					scriptRunningElement = new CollectionRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "If":
					scriptRunningElement = new IfRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Switch":
					scriptRunningElement = new SwitchRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "For":
					scriptRunningElement = new ForRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "While":
					scriptRunningElement = new WhileRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Call":
					scriptRunningElement = new CallRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
				case "Return":
					scriptRunningElement = new ReturnRunner(scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel);
					break;
			}
			return (scriptRunningElement);
		}

		/// <summary>
		/// Entry point for a top-level element: the function name is empty and the function level
		/// is 0.
		/// </summary>
		public static AbstractScriptElement GetScriptElement(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat)
		{
			return (GetScriptElement(scriptElement, baseUrl, container, timeout, variables, stat, "", 0));
		}
	}

	/// <summary>
	/// Summary description for ScriptRunningThread.
	/// </summary>
	public class ScriptRunningThread
	{
		// container collects the cookies created by
		// the remote application; this is a central
		// location for their storage; the container
		// is shared from all the Connections. 
		CookieContainer container;
		/// <summary>
		/// One Statistic and one Variables object per script thread, both handed to the runner tree
		/// below it.
		/// </summary>
		Statistic statistic;
		Variables variables;
		/// <summary>
		/// Static counter shared by every instance; it supplies the thread numbers used in the
		/// statistics tree.
		/// </summary>
		static int lastThreadId = 0;
		private System.Threading.Thread runnerThread;
		private int threadId;
        public int ID
        {
            get
            {
                return threadId;
            }
        }

		/// <summary>
        /// Constructor for the class starts the script runner.
		/// </summary>
		/// <param name="script">Script element for the script to run</param>
		/// <param name="logger">The logger to use for logging</param>
		/// <param name="monitor">The object which will receive the statictics updates</param>
		/// <param name="updateQueue">The object to manage the updates</param>
        public ScriptRunningThread(XmlElement script, Logger logger, IStatisticMonitor monitor, QueueManager updateQueue)
		{
            // The pre-increment gives the first instance ID 1, the second ID 2, and so on.
            threadId = ++lastThreadId;
			container = new CookieContainer();
			statistic = new Statistic(script, threadId, logger, monitor, updateQueue);
			variables = new Variables(statistic);
			// Default request timeout in milliseconds, the unit HttpWebRequest.Timeout expects.
			int timeout = 60000;
			// A Timeout attribute that is not a whole number is reported to the Statistic as a
			// script execution error, and the 60000 default is kept.
			if (script.HasAttribute("Timeout"))
			{
				try
				{
					timeout = int.Parse(script.GetAttribute("Timeout"));
				}
				catch (FormatException exception)
				{
					statistic.Error(script, exception);
				}
			}

			// The root element's BaseURL attribute is passed on as the base that TestRunner
			// resolves its relative URL attributes against.
			AbstractScriptElement runner = ScriptElement.GetScriptElement(script, script.GetAttribute("BaseURL"), container, timeout, variables, statistic);
			System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(runner.Execute));
			// A background thread does not keep the process alive once the foreground threads have
			// ended. No reference to the thread is kept, so the running script can only be stopped
			// through Stop.
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Stop does not interrupt the thread. It marks the status StoppedByUser, which makes
		/// ShouldBeStopped return true at the next poll and stops the logger.
		/// </summary>
		public void Stop()
		{
			statistic.ChangeScriptStatus(Statistic.ScriptStatus.StoppedByUser);
		}

		/// <summary>
		/// Returns the live root element of the statistics document, so the caller sees later
		/// changes as they are made.
		/// </summary>
		public XmlElement GetStatistic()
		{
			return statistic.GetStatistic();
		}

	}



	/// <summary>
	/// Summary description for ScriptRunner.
	/// </summary>
	public class ScriptRunner : AbstractScriptElement
	{
		/// <summary>
		/// Built from the script's Delay child. It wraps every run in SleepBefore and SleepAfter.
		/// </summary>
		private Delay delay = null;
		public ScriptRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel) : base (scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel)
		{
		}

		public ScriptRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat) : this(scriptElement, baseUrl, container, timeout, variables, stat, "", 0)
		{
		}

		/// <summary>
		/// Waits for StartTime, reads RunCount and Timeout, then repeats the script body RunCount
		/// times, recording one timing per run under the script's statistics element.
		/// </summary>
		public override void Execute()
		{
			statistic.Write(LogLevel.TRACE, "Script: " + scriptElement.GetAttribute("Name"));
			statistic.ChangeScriptStatus(Statistic.ScriptStatus.Scheduled);
			// A StartTime in the future puts the thread to sleep until then. A past StartTime
			// starts at once. An unparsable StartTime is reported as an error and the script
			// starts at once.
			if (scriptElement.HasAttribute("StartTime")) 
			{
				try
				{
					DateTime startTime = DateTime.Parse(scriptElement.GetAttribute("StartTime"));
					DateTime now = DateTime.Now;
					if (startTime > now)
					{
						TimeSpan span = startTime - now;
						// Rounding up keeps the thread from waking early: a span of 1500.2 ms
						// sleeps 1501 ms.
						System.Threading.Thread.Sleep((int) Math.Ceiling(span.TotalMilliseconds));
					}
				}
				catch (FormatException exception)
				{
					statistic.Error(scriptElement, exception);
				}
			}

			XmlElement delayElement = (XmlElement) scriptElement.SelectSingleNode("Delay");
			if (delayElement != null) 
			{
				delay = new Delay(delayElement, variables, function, functionLevel);
			}


			// RunCount defaults to 1, and an unparsable value falls back to 1. Zero or a negative
			// count skips the loop and goes straight to Finished.
			int runCount = 1;
			if (scriptElement.HasAttribute("RunCount"))
			{
				try
				{
					runCount = int.Parse(scriptElement.GetAttribute("RunCount"));
				}
				catch (FormatException exception)
				{
					runCount = 1;
					statistic.Error(scriptElement, exception);
				}
			}

			if (scriptElement.HasAttribute("Timeout"))
			{
				try
				{
					// Here Timeout is read in seconds and converted to milliseconds, so "30"
					// becomes 30000.
					timeout = int.Parse(scriptElement.GetAttribute("Timeout")) * 1000;
				}
				catch (FormatException exception)
				{
					timeout = 60000;
					statistic.Error(scriptElement, exception);
				}
			}

			// Written back to the element so that UpdateStatistic can copy RunCount into the
			// script's statistics element.
			scriptElement.SetAttribute("RunCount", runCount.ToString());
			statistic.ChangeScriptStatus(Statistic.ScriptStatus.Running);
			for (int i = 0; i < runCount; i++)
			{
				// The stop check comes before each run, so a stop requested during a run takes
				// effect here only once that run has returned.
				if (statistic.ShouldBeStopped())
				{
					break;
				}
				if (delay != null)
				{
					delay.SleepBefore();
				}
				DateTime start = DateTime.Now;
				// Completed holds the number of finished runs: i while run i is in progress and i
				// + 1 once it ends. During the third run it is 2. UpdateStatistic copies the value
				// after each run.
				scriptElement.SetAttribute("Completed", i.ToString());
				RunBlock(scriptElement);
				scriptElement.SetAttribute("Completed", (i + 1).ToString());
				DateTime stop = DateTime.Now;
				// The measured time covers only the run itself, not the delays before and after
				// it.
				statistic.UpdateStatistic(scriptElement, start, stop);
				if (delay != null)
				{
					delay.SleepAfter();
				}
			}
			// When the user has already stopped the script, ChangeScriptStatus ignores this, and
			// StoppedByUser remains the final status.
			statistic.ChangeScriptStatus(Statistic.ScriptStatus.Finished);
		}
	}

	/// <summary>
	/// Summary description for SetRunner.
	/// </summary>
	public class SetRunner : AbstractScriptElement
	{
		public SetRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel) : base (scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel)
		{
		}

		public SetRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat) : this(scriptElement, baseUrl, container, timeout, variables, stat, "", 0)
		{
		}

		public override void Execute()
		{
			// Skipped once a stop is requested. Otherwise the values are set with an empty string
			// as the response text, since no request belongs to this step.
			if (!statistic.ShouldBeStopped())
			{   
				variables.SetValues(scriptElement, "", function, functionLevel);
			}
		}
	}

	/// <summary>
	/// Summary description for Statistic.
	/// </summary>
	public class Statistic
	{
		/// <summary>
		/// A snapshot of one changed statistics element, queued together with the script name, the
		/// thread number and the XPath that locates it.
		/// </summary>
		public class StatisticElement
		{
			public string scriptName;
			public string updateXPath;
			public int threadId;
			public XmlElement element;

			public StatisticElement(string scriptName, int threadId, XmlElement element, string updateXPath)
			{
				this.scriptName = scriptName;
				this.threadId = threadId;
				// A plain element is copied with its attributes only, while an Error is copied
				// with its children, which hold the imported script element. Either way, later
				// changes to the statistics document do not alter the queued copy.
				if (element.LocalName != "Error")
				{
					this.element = (XmlElement) element.CloneNode(false);
				}
				else
				{
					this.element = (XmlElement) element.CloneNode(true);
				}
				this.updateXPath = updateXPath;
			}
		}

		public enum ScriptStatus 
		{
			Scheduled,
			Running,
			Finished,
			StoppedByUser
		}
		private Logger logger;
		private IStatisticMonitor monitor;
		private XmlDocument statistic;
		private QueueManager updateQueue;
		private XmlElement script;
		/// <summary>
		/// Latches to true and is never reset, so once a script is stopped it stays stopped.
		/// </summary>
		private bool isStopped = false;
		private bool stopTimeUnparsable = false;
		/// <summary>
		/// Sequence number for Error elements: the first error gets Name "1", the next "2".
		/// </summary>
		private int errorId = 0;
		/// <summary>
		/// Zero means no error limit. ShouldBeStopped checks the limit only when it is above zero.
		/// </summary>
		private int stopAfterErrors = 0;
		
		public Statistic(XmlElement script, int threadId, Logger logger, IStatisticMonitor monitor, QueueManager updateQueue)
		{
			this.script = script;
			this.logger = logger;
            this.logger.Start();
			this.monitor = monitor;
			this.updateQueue = updateQueue;

			statistic = new XmlDocument();
			statistic.AppendChild(statistic.CreateElement("ScriptRunner"));
			statistic.DocumentElement.SetAttribute("Name", script.GetAttribute("Name"));
			statistic.DocumentElement.SetAttribute("ThreadId", threadId.ToString());
			statistic.DocumentElement.SetAttribute("ScriptExecutionErrors", "0");
			statistic.DocumentElement.SetAttribute("HTTPErrors", "0");
			statistic.DocumentElement.SetAttribute("Timeouts", "0");
			statistic.DocumentElement.SetAttribute("NotValid", "0");
			// This large starting Min is replaced by the first timing that Math.Min compares
			// against it.
			statistic.DocumentElement.SetAttribute("Min", "99999999");
			statistic.DocumentElement.SetAttribute("Max", "0");
			statistic.DocumentElement.SetAttribute("Avg", "0");
			statistic.DocumentElement.SetAttribute("Sum", "0");
			statistic.DocumentElement.SetAttribute("Itr", "0");

			if (script.HasAttribute("RunCount"))
			{
				statistic.DocumentElement.SetAttribute("RunCount", script.GetAttribute("RunCount"));
			}
			if (script.HasAttribute("StopAfterErrors"))
			{
				try
				{
					// An unparsable StopAfterErrors silently becomes 0, which turns the limit off.
					// No error is reported.
					stopAfterErrors = int.Parse(script.GetAttribute("StopAfterErrors"));
				}
				catch (FormatException)
				{
					stopAfterErrors = 0;
				}
			}

			updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
				statistic.DocumentElement,
				GetUpdateXPath(statistic.DocumentElement, "")));
		}

		public void Write(LogLevel level, string message)
		{
			logger.Write(level, message);
		}
		public void Write(LogLevel level, string message, object[] parameters)
		{
			logger.Write(level, message, parameters);
		}

		public void Write(LogLevel level, string message, object parameter)
		{
			logger.Write(level, message, parameter);
		}

		/// <summary>
		/// Gives the attribute that identifies an element of this name. With the modifier set, an
		/// Error is identified by its sequence number (Name) rather than by its Type. Any other
		/// name returns null.
		/// </summary>
		public static string GetIDAttribute(string localName, bool errorMofifier)
		{
			string idAttribute = null;
			switch (localName)
			{
				case "Master":
				case "Script":
				case "Function":
				case "Collection":
				case "Call":
					idAttribute = "Name";
					break;
				case "Test":
					idAttribute = "ID";
					break;
				case "ScriptRunner":
					idAttribute = "ThreadId";
					break;
				case "Error":
					if (errorMofifier)
					{
						idAttribute = "Name";
					}
					else
					{
						idAttribute = "Type";
					}
					break;
			}
			return (idAttribute);
		}

		private string GetUpdateXPath(XmlElement toUpdate, string childXPath)
		{
			string result;
			XmlElement parent = null;
			if (toUpdate != statistic.DocumentElement)
			{
				parent = (XmlElement) toUpdate.ParentNode;
				// Errors has neither a Name nor an ID, so climbing past it would drop it from the
				// path. An Error therefore stops at Errors, and the result is
				// ScriptRunner[@ThreadId="2"]/Errors/Error[@Name="4"].
				if (parent.LocalName != "Errors")
				{
					while (!(parent.HasAttribute("Name") || parent.HasAttribute("ID")))
					{
						parent = (XmlElement) parent.ParentNode;
					}
				}
			}

			string idAttribute = GetIDAttribute(toUpdate.LocalName, true);

			if (parent != null)
			{
				if (toUpdate.LocalName != "Errors")
				{
					result = GetUpdateXPath(parent, toUpdate.LocalName + "[@" + idAttribute + "=\"" + toUpdate.GetAttribute(idAttribute) + "\"]" + ((childXPath.Length > 0) ? "/" : "") + childXPath);
				}
				else
				{
					result = GetUpdateXPath(parent, "Errors" + ((childXPath.Length > 0) ? "/" : "") + childXPath);
				}
			}
			else
			{
				result = toUpdate.LocalName + "[@" + idAttribute + "=\"" + toUpdate.GetAttribute(idAttribute) + "\"]" + ((childXPath.Length > 0) ? "/" : "") + childXPath;
			}
			return (result);
		}

		/// <summary>
		/// Takes an element of the script, not of the statistics document. It finds the nearest
		/// identified ancestor of that element, gets or creates the matching statistics element for
		/// the ancestor, and appends an empty element of the same name. The recursion ends at the
		/// Script element, which maps to the existing root.
		/// </summary>
		private XmlElement CreateTree(XmlElement toThisChild)
		{
			XmlElement parent = (XmlElement) toThisChild.ParentNode;
			while (!(parent.HasAttribute("Name") || parent.HasAttribute("ID")))
			{
				parent = (XmlElement) parent.ParentNode;
			}
			XmlElement childParent = GetStatisticElement(parent);
			return (XmlElement) childParent.AppendChild(statistic.CreateElement(toThisChild.LocalName));
		}

		/// <summary>
		/// Climbs from the script element to its nearest element with a Name or ID, then finds the
		/// matching statistics element. If there is none, it creates one with fresh counters and
		/// queues it.
		/// </summary>
		private XmlElement GetStatisticElement(XmlElement statElement)
		{
			while (!(statElement.HasAttribute("Name") || statElement.HasAttribute("ID")))
			{
				statElement = (XmlElement) statElement.ParentNode;
			}

			string idAttribute = GetIDAttribute(statElement.LocalName, true);

			XmlElement result;
			if (statElement.LocalName != "Script")
			{
				// Copies of script elements imported under Error records are excluded. Elements
				// with the same name and the same ID value share one statistics element, because
				// the first match is taken.
				result = (XmlElement) statistic.SelectSingleNode("//" + statElement.LocalName + "[@" + idAttribute + "='" + statElement.GetAttribute(idAttribute) + "' and local-name(..)!='Error']");
			}
			else
			{
				result = (XmlElement) statistic.SelectSingleNode("//ScriptRunner[@" + idAttribute + "='" + statElement.GetAttribute(idAttribute) + "']");
			}
			if (result == null)
			{
				// Searches the whole script document, not only below script, for the element to
				// mirror, then builds the missing branch of the statistics tree down to it.
				result = CreateTree((XmlElement) script.SelectSingleNode("//" + statElement.LocalName + "[@" + idAttribute + "='" + statElement.GetAttribute(idAttribute) + "']"));
				result.SetAttribute(idAttribute, statElement.GetAttribute(idAttribute));
				// A child's Min starts at int.MaxValue, so the first timing becomes the minimum.
				result.SetAttribute("Min", int.MaxValue.ToString());
				result.SetAttribute("Max", "0");
				result.SetAttribute("Avg", "0");
				result.SetAttribute("Sum", "0");
				result.SetAttribute("Itr", "0");
				if (statElement.LocalName == "Test")
				{
					result.SetAttribute("URL", statElement.GetAttribute("URL"));
				}
				updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                    int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
					result,
					GetUpdateXPath(result, "")));
			}
			return (result);
		}

		/// <summary>
		/// Synchronized on the Statistic instance. Min 120, Max 300, Sum 840 and Itr 4 with a new
		/// timing of 200 give Min 120, Max 300, Sum 1040, Itr 5 and Avg 208 (integer division).
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void UpdateStatistic(XmlElement statElement, DateTime start, DateTime stop)
		{
			TimeSpan span = stop - start;
			int timeSpent = (int) span.TotalMilliseconds;
			XmlElement updateElement = GetStatisticElement(statElement);
			updateElement.SetAttribute("Min", Math.Min(int.Parse(updateElement.GetAttribute("Min")), timeSpent).ToString());
			updateElement.SetAttribute("Max", Math.Max(int.Parse(updateElement.GetAttribute("Max")), timeSpent).ToString());
			updateElement.SetAttribute("Sum", (int.Parse(updateElement.GetAttribute("Sum")) + timeSpent).ToString());
			updateElement.SetAttribute("Itr", (int.Parse(updateElement.GetAttribute("Itr")) + 1).ToString());
			updateElement.SetAttribute("Avg", (int.Parse(updateElement.GetAttribute("Sum")) / int.Parse(updateElement.GetAttribute("Itr"))).ToString());
			// Only updates at script level copy RunCount and Completed and refresh the monitor
			// view. Test timings are only queued.
			if (statElement.LocalName == "Script")
			{
				if (statElement.HasAttribute("RunCount"))
				{
					updateElement.SetAttribute("RunCount", statElement.GetAttribute("RunCount"));
				}
				if (statElement.HasAttribute("Completed"))
				{
					updateElement.SetAttribute("Completed", statElement.GetAttribute("Completed"));
				}
				if (monitor != null)
				{
					monitor.Show(statistic.DocumentElement);
				}
			}
			updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
				updateElement,
				GetUpdateXPath(updateElement, "")));
		}

		/// <summary>
		/// Applies XMLResourcesLoader.IncreaseAttribute to this element and then, by recursion, to
		/// each ancestor up to the root, where ShouldBeStopped reads the totals. Because the
		/// recursion comes first, the ancestors are queued before this element.
		/// </summary>
		private void IncreaseErrorCount(XmlElement toUpdate, string attribute)
		{
			XMLResourcesLoader.IncreaseAttribute(toUpdate, attribute);
			if (toUpdate != statistic.DocumentElement)
			{
				IncreaseErrorCount((XmlElement) toUpdate.ParentNode, attribute);
			}
			if (monitor != null)
			{
				monitor.Show(statistic.DocumentElement);
			}
			updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
				toUpdate,
				GetUpdateXPath(toUpdate, "")));
		}

		/// <summary>
		/// Creates the single Errors container under the root on the first error and queues it.
		/// Each error then becomes a numbered Error child with a Type and a Message.
		/// </summary>
		private void AddErrorElement(XmlElement errorElement, string type, string message)
		{
			XmlElement parent = (XmlElement) statistic.SelectSingleNode("//Errors");
			if (parent == null)
			{
				parent = (XmlElement) statistic.DocumentElement.AppendChild(statistic.CreateElement("Errors"));
				updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                    int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
					parent,
					GetUpdateXPath(parent, "")));
			}
			XmlElement childElement = (XmlElement) parent.AppendChild(statistic.CreateElement("Error"));
			childElement.SetAttribute("Type", type);
			childElement.SetAttribute("Message", message);
			childElement.SetAttribute("Name", (++errorId).ToString());
			// A Test is imported with its children so the record shows the whole request
			// definition. Any other element is imported with its attributes only.
			if (errorElement.LocalName == "Test")
			{
				childElement.AppendChild(statistic.ImportNode(errorElement, true));
			}
			else
			{
				childElement.AppendChild(statistic.ImportNode(errorElement, false));
			}
			updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
				childElement,
				GetUpdateXPath(childElement, "")));
		}

		/// <summary>
		/// Errors without a category count as script execution errors.
		/// </summary>
		public void Error(XmlElement statElement, string message)
		{
			Error(statElement, message, "ScriptExecutionErrors");
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Error(XmlElement statElement, string message, string attribute)
		{
			// A null element charges the error to the script root.
			if (statElement == null)
			{
				statElement = script;
			}
			AddErrorElement(statElement, attribute, message);
			XmlElement updateElement = GetStatisticElement(statElement);
			IncreaseErrorCount(updateElement, attribute);
			logger.Write(LogLevel.ERROR, message);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Error(XmlElement statElement, WebException exception)
		{
			XmlElement updateElement = GetStatisticElement(statElement);
			string attribute;
			// A timeout status is counted under Timeouts; every other web failure is counted under
			// HTTPErrors. This overload raises the count before adding the Error record, so the
			// count update is queued first.
			if (exception.Status == WebExceptionStatus.Timeout)
			{
				attribute = "Timeouts";
			}
			else
			{
				attribute = "HTTPErrors";
			}
			IncreaseErrorCount(updateElement, attribute);
			AddErrorElement(statElement, attribute, exception.Message);
			logger.Write(LogLevel.ERROR, exception.Message);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Error(XmlElement statElement, ProtocolViolationException exception)
		{
			AddErrorElement(statElement, "HTTPErrors", exception.Message);
			XmlElement updateElement = GetStatisticElement(statElement);
			IncreaseErrorCount(updateElement, "HTTPErrors");
			logger.Write(LogLevel.ERROR, exception.Message);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Error(XmlElement statElement, XmlException exception)
		{
			AddErrorElement(statElement, "ScriptExecutionErrors", exception.Message);
			// The error record names the element given, but the count is charged to the script
			// root rather than to that element.
			XmlElement updateElement = GetStatisticElement(script);
			IncreaseErrorCount(updateElement, "ScriptExecutionErrors");
			logger.Write(LogLevel.ERROR, exception.Message);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Error(XmlElement statElement, FormatException exception)
		{
			AddErrorElement(statElement, "ScriptExecutionErrors", exception.Message);
			XmlElement updateElement = GetStatisticElement(script);
			IncreaseErrorCount(updateElement, "ScriptExecutionErrors");
			logger.Write(LogLevel.ERROR, exception.Message);
		}

		/// <summary>
		/// The synchronized lock is reentrant, so this method can report an unparsable StopTime
		/// through the synchronized Error while it holds the lock.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool ShouldBeStopped()
		{
			if (!isStopped)
			{
				// An unparsable StopTime is reported once, not at every check.
				if (script.HasAttribute("StopTime") && !stopTimeUnparsable)
				{
					try
					{
						DateTime stopTime = DateTime.Parse(script.GetAttribute("StopTime"));
						DateTime now = DateTime.Now;
						// Once StopTime has passed, the script stops at the next poll.
						if (stopTime <= now)
						{
							isStopped = true;
						}
					}
					catch (FormatException exception)
					{
						stopTimeUnparsable = true;
						Error(script, exception);
					}
				}
				if (stopAfterErrors > 0)
				{
					try
					{
						// The limit applies to the sum of all four root counters: with
						// StopAfterErrors 5, two HTTP errors and three timeouts stop the script. A
						// counter that cannot be parsed makes this check do nothing.
						int allErrors = int.Parse(statistic.DocumentElement.GetAttribute("ScriptExecutionErrors"))
							+ int.Parse(statistic.DocumentElement.GetAttribute("HTTPErrors"))
							+ int.Parse(statistic.DocumentElement.GetAttribute("Timeouts"))
							+ int.Parse(statistic.DocumentElement.GetAttribute("NotValid"));
						if (allErrors >= stopAfterErrors)
						{
							isStopped = true;
						}
					}
					catch (FormatException)
					{
					}
				}
			}
			return (isStopped);
		}

		/// <summary>
		/// The status is kept as the enum name in the root's Status attribute. A missing Status
		/// counts as Scheduled.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ChangeScriptStatus(ScriptStatus newStatus)
		{
			// The logger is stopped on Finished or StoppedByUser even when the status itself is
			// not changed below.
			if ((newStatus == ScriptStatus.Finished) || (newStatus == ScriptStatus.StoppedByUser))
			{
				logger.Stop();
			}
			ScriptStatus currentStatus;
			if (statistic.DocumentElement.HasAttribute("Status"))
			{
				currentStatus = (ScriptStatus) Enum.Parse(newStatus.GetType(), statistic.DocumentElement.GetAttribute("Status"));
			}
			else
			{
				currentStatus = ScriptStatus.Scheduled;
			}

			// Finished and StoppedByUser are final. Later changes are ignored, so a Finished that
			// comes after a user stop leaves StoppedByUser in place.
			if ((currentStatus != ScriptStatus.Finished) && (currentStatus != ScriptStatus.StoppedByUser))
			{
				statistic.DocumentElement.SetAttribute("Status", Enum.GetName(newStatus.GetType(), newStatus));
				if (newStatus == ScriptStatus.StoppedByUser)
				{
					isStopped = true;
				}
				if (monitor != null)
				{
					monitor.Show(statistic.DocumentElement);
				}
				updateQueue.Enqueue(new StatisticElement(statistic.DocumentElement.GetAttribute("Name"),
                    int.Parse(statistic.DocumentElement.GetAttribute("ThreadId")),
					statistic.DocumentElement,
					GetUpdateXPath(statistic.DocumentElement, "")));
			}
		}

		public XmlElement GetStatistic()
		{
			// The live document root is returned, not a copy.
			return statistic.DocumentElement;
		}


	}

	/// <summary>
	/// Summary description for SwitchRunner.
	/// </summary>
	public class SwitchRunner : AbstractScriptElement
	{
		public SwitchRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel) : base (scriptElement, baseUrl, container, timeout, variables, stat, function, functionLevel)
		{
		}

		public SwitchRunner(XmlElement scriptElement, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat) : this(scriptElement, baseUrl, container, timeout, variables, stat, "", 0)
		{
		}

		public override void Execute()
		{
			// Without an Expression attribute the element does nothing.
			if (scriptElement.HasAttribute("Expression") )
			{
				statistic.Write(LogLevel.TRACE, "Switch(" + scriptElement.GetAttribute("Expression") + ")");        
				try
				{
					// The expression is resolved through the variables, evaluated, and compared as
					// a plain string with each Value. A Case without a Value attribute compares as
					// an empty string.
					string result = Variables.Eval(variables.GetValues(scriptElement.GetAttribute("Expression"),
						function, functionLevel), statistic);
					// Only the first Case with an equal Value runs, and Otherwise runs when none match.
					XmlElement element = null;
					foreach (XmlElement caseElement in scriptElement.SelectNodes("Case"))
					{
						if (caseElement.GetAttribute("Value") == result)
						{
							element = caseElement;
							break;
						}
					}
					if (element != null)
					{
						RunBlock(element);
					}
					else
					{
						element = (XmlElement) scriptElement.SelectSingleNode("Otherwise");
						if (element != null)
						{
							RunBlock(element);
						}
					}
				}
				catch (FormatException exception)
				{
					statistic.Error(scriptElement, exception);
				}
			}
		}
	}

	/// <summary>
	/// Summary description for TestRunner.
	/// </summary>
	public class TestRunner : AbstractScriptElement
	{
		/// <summary>
		/// Rebuilt from the Delay child at every execution that has one.
		/// </summary>
		private Delay delay = null;
		public TestRunner(XmlElement test, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat, string function, int functionLevel) : base (test, baseUrl, container, timeout, variables, stat, function, functionLevel)
		{
		}

		public TestRunner(XmlElement test, string baseUrl, CookieContainer container, int timeout, Variables variables, Statistic stat) : this(test, baseUrl, container, timeout, variables, stat, "", 0)
		{
		}

		/// <summary>
		/// Sends one request to URL (relative to the base URL) with its Method and the text of its
		/// Data child as form data, then checks its Validators and takes its Set values from the
		/// response. Only a response that arrived is timed.
		/// </summary>
		public override void Execute()
		{
			if (!statistic.ShouldBeStopped())
			{
				// Variables are resolved in this step's own copy, so the script keeps its names.
				variables.GetValues(scriptElement, function, functionLevel, true);
				statistic.Write(LogLevel.TRACE, "Test: " + scriptElement.GetAttribute("ID") + " " + scriptElement.GetAttribute("URL"));
				XmlElement delayDefinition = (XmlElement) scriptElement.SelectSingleNode("Delay");
				if (delayDefinition != null)
				{
					delay = new Delay(delayDefinition, variables, function, functionLevel);
					delay.SleepBefore();
				}

				string response = null;
				try
				{
					HttpWebRequest request = (HttpWebRequest) WebRequest.Create(new Uri(new Uri(baseUrl), scriptElement.GetAttribute("URL")));
					request.Method = scriptElement.HasAttribute("Method") ? scriptElement.GetAttribute("Method") : "GET";
					// Every request on this thread shares the container, so cookies set by one
					// response are sent with the later requests.
					request.CookieContainer = container;
					request.Timeout = timeout;
					// The clock starts before the body is written, so the timing includes the
					// upload and the reading of the whole response.
					DateTime start = DateTime.Now;
					XmlNode data = scriptElement.SelectSingleNode("Data");
					if (data != null)
					{
						byte[] body = Encoding.UTF8.GetBytes(data.InnerText);
						request.ContentType = "application/x-www-form-urlencoded";
						// ContentLength is set before the request stream is opened, because it
						// cannot be changed once writing has begun.
						request.ContentLength = body.Length;
						using (Stream stream = request.GetRequestStream())
						{
							stream.Write(body, 0, body.Length);
						}
					}
					using (WebResponse webResponse = request.GetResponse())
					using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
					{
						response = reader.ReadToEnd();
					}
					// Reached only when a response was read completely. A failed request is
					// counted as an error instead of a timing.
					statistic.UpdateStatistic(scriptElement, start, DateTime.Now);
				}
				catch (WebException exception)
				{
					statistic.Error(scriptElement, exception);
				}
				catch (ProtocolViolationException exception)
				{
					statistic.Error(scriptElement, exception);
				}
				catch (FormatException exception)
				{
					statistic.Error(scriptElement, exception);
				}

				// Validators and Set run even when the request failed. In that case response is
				// still null when they receive it.
				XmlElement validators = (XmlElement) scriptElement.SelectSingleNode("Validators");
				if (validators != null)
				{
					new Validator(response, validators, statistic, variables, function, functionLevel).Validate();
				}
				XmlElement set = (XmlElement) scriptElement.SelectSingleNode("Set");
				if (set != null)
				{
					variables.SetValues(set, response, function, functionLevel);
				}
				if (delay != null)
				{
					delay.SleepAfter();
				}
			}
		}
	}

	public class UpdateStatisticProcessor : AbstractProcessor
	{
		/// <summary>
		/// Signature of the handler that is looked up under "UpdateStatistic" and invoked on the
		/// form's thread.
		/// </summary>
		public delegate void UpdateStatisticDeligate(Statistic.StatisticElement update);

		/// <summary>
		/// Static queue of Update elements shared by all processors. Process locks it and enqueues
		/// into it, so it has to be assigned before the first message arrives.
		/// </summary>
		public static Queue statisiticUpdates;

		public UpdateStatisticProcessor(QueueManager queueManager, SortedList processors) : base (queueManager, processors)
		{
		}

		public override void Process(object message)
		{
			if (message != null)
			{
				Statistic.StatisticElement update = (Statistic.StatisticElement) message;
				if (update != null)
				{
					XmlDocument statistic = new XmlDocument();
					XmlElement updateElement = (XmlElement) statistic.AppendChild(statistic.CreateElement("Update"));
					updateElement.SetAttribute("XPath", "Script[@Name=\"" 
						+ update.scriptName + "\"]" 
						+ ((update.updateXPath.Length == 0) ? "" : "/")
						+ update.updateXPath);
					// Imports the snapshot with its children, so the Update also holds the nested
					// script element of an Error.
					updateElement.AppendChild(statistic.ImportNode(update.element, true));
					lock (statisiticUpdates)
					{
						statisiticUpdates.Enqueue(updateElement);
					}
					// The form is looked up in queueManager by key. Nothing is forwarded when
					// there is no form or no registered handler.
					Control masterForm = (Control) queueManager["MasterForm"];
					if (masterForm != null)
					{
						UpdateStatisticDeligate invoker = (UpdateStatisticDeligate) queueManager["UpdateStatistic"];
						if (invoker!= null)
						{
							try
							{
								// Control.Invoke runs the handler on the form's UI thread and
								// waits for it to return. Any exception from the call is logged
								// and not rethrown, so the processor keeps running.
								masterForm.Invoke(invoker, new object[] {update});
							}
							catch (Exception exception)
							{
								Logger.CommonWrite(LogLevel.ERROR, exception.Message);
							}
						}
					}
				}
			}
		}
	}
}
