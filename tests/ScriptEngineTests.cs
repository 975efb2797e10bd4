/*
 * Runs the script engine end to end against a local web site. Each test builds a Script XML
 * pointing at the site's BaseURL and hands it to EngineRun. EngineRun joins a Logger, itself as
 * statistic monitor and an update queue into a ScriptRunningThread. The test waits for a final
 * status, then checks the site's recorded hits, the statistic XML, log lines and queued updates.
 * UpdateStatisticProcessor.statisiticUpdates is one static queue shared by all runs, so every
 * EngineRun resets it before starting, and every test opens its own Site on the same port 6201.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Cylarel.Server;
using ScriptRunningEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Collects each published log record as a formatted string; the list is synchronized so the
	/// test can read Lines while another thread publishes.
	/// </summary>
	public class LineListener : ILogListener
	{
		public readonly ArrayList Lines = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// The first test matches a line ending in "Test: 1 xml", so it depends on the output of
		/// this default formatter.
		/// </summary>
		public ILogFormatter Formatter { get; set; } = new DefaultLogFormatter();
		public void Publish(LogRecord record) { Lines.Add(Formatter.Format(record)); }
	}

	/// <summary>A script run as the masters join it: a Logger, this monitor and an update queue.</summary>
	public class EngineRun : IStatisticMonitor
	{
		public readonly ScriptRunningThread Runner;
		public readonly QueueManager Queue;
		/// <summary>
		/// Holds only changes of status: a Show repeating the last status adds nothing, which lets
		/// the first test expect exactly Scheduled, Running, Finished once empty statuses are
		/// dropped.
		/// </summary>
		public readonly List<string> Statuses = new List<string>();
		public readonly LineListener Log = new LineListener();

		/// <summary>
		/// Resets the static update queue first so Updates returns only entries from this run. A
		/// caller's queue (already given a form and delegate) replaces the default one and is
		/// started either way. The script is parsed with LoadXml, so malformed XML throws here
		/// before any runner exists.
		/// </summary>
		public EngineRun(string script, QueueManager queue = null)
		{
			UpdateStatisticProcessor.statisiticUpdates = new Queue();
			Queue = queue ?? new QueueManager(typeof(UpdateStatisticProcessor), 1);
			Queue.Start();
			Logger logger = new Logger();
			logger.AddListener(Log);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(script);
			Runner = new ScriptRunningThread(doc.DocumentElement, logger, this, Queue);
		}

		/// <summary>
		/// Called back as the runner's IStatisticMonitor; the lock guards Statuses because these
		/// calls and the test's reads can happen on different threads.
		/// </summary>
		public void Show(XmlElement statistic)
		{
			lock (Statuses)
			{
				string status = statistic.GetAttribute("Status");
				if (Statuses.Count == 0 || Statuses[Statuses.Count - 1] != status)
					Statuses.Add(status);
			}
		}

		/// <summary>
		/// Not cached: every access to Stat, Status or Node calls Runner.GetStatistic again, so
		/// polling in Finished sees progress.
		/// </summary>
		public XmlElement Stat { get { return Runner.GetStatistic(); } }
		public string Status { get { return Stat.GetAttribute("Status"); } }

		/// <summary>
		/// The XPath is relative to the runner's statistic element; SelectSingleNode gives null
		/// when nothing matches, and the cast throws if the match is not an element.
		/// </summary>
		public XmlElement Node(string xpath)
		{
			return (XmlElement)Stat.SelectSingleNode(xpath);
		}

		/// <summary>
		/// Waits for either end status, with 60 as the limit passed to Wait.Until, then sleeps 300
		/// ms so updates raised at the end can land before the statistic is returned.
		/// </summary>
		public XmlElement Finished()
		{
			Wait.Until(() => Status == "Finished" || Status == "StoppedByUser", "the end of the script", 60);
			Thread.Sleep(300);
			return Stat;
		}

		/// <summary>
		/// Takes a snapshot of the shared queue under a lock on the queue object; the cast throws
		/// if any entry is not an XmlElement.
		/// </summary>
		public XmlElement[] Updates()
		{
			lock (UpdateStatisticProcessor.statisiticUpdates)
				return UpdateStatisticProcessor.statisiticUpdates.ToArray().Cast<XmlElement>().ToArray();
		}

		/// <summary>
		/// Returns the Message of every Error in document order, which the validator test relies on
		/// when it takes the first three.
		/// </summary>
		public string[] Errors()
		{
			return Stat.SelectNodes("Errors/Error/@Message").Cast<XmlNode>().Select(n => n.Value).ToArray();
		}
	}

	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets a fresh Site whose hit list
	/// starts empty, and Dispose closes the listener afterwards.
	/// </summary>
	public class ScriptEngineTests : IDisposable
	{
		readonly Site site = new Site(6201);

		public void Dispose() { site.Dispose(); }

		/// <summary>
		/// Attributes and body are spliced in raw, so callers escape XML themselves (&amp;amp;,
		/// &amp;lt;) and use double quotes for values holding an apostrophe, because the name and
		/// BaseURL are single-quoted.
		/// </summary>
		string Script(string name, string attributes, string body)
		{
			return "<Script Name='" + name + "' BaseURL='" + site.BaseURL + "' " + attributes + ">" + body + "</Script>";
		}

		[Fact]
		public void ScriptRunsItsCountAndQueuesItsUpdates()
		{
			// RunCount 3 with one Test against xml: expect three hits on the site and Itr 3 on the
			// test node.
			EngineRun run = new EngineRun(Script("Basic", "RunCount='3'", "<Test ID='1' URL='xml'/>"));
			XmlElement stat = run.Finished();

			Assert.Equal(3, site.Count("xml"));
			Assert.Equal("Finished", stat.GetAttribute("Status"));
			Assert.Equal("3", stat.GetAttribute("RunCount"));
			Assert.Equal("3", stat.GetAttribute("Completed"));
			Assert.Equal(new[] { "Scheduled", "Running", "Finished" }, run.Statuses.Where(s => s != "").ToArray());
			Assert.Equal("3", run.Node("Test[@ID='1']").GetAttribute("Itr"));
			Assert.Equal("xml", run.Node("Test[@ID='1']").GetAttribute("URL"));
			Assert.Contains(run.Log.Lines.Cast<string>(), l => l.EndsWith("Test: 1 xml"));

			// Update XPaths quote with double quotes and key the runner by its thread ID under the
			// script name, unlike the single-quoted paths given to Node.
			string prefix = "Script[@Name=\"Basic\"]/ScriptRunner[@ThreadId=\"" + run.Runner.ID + "\"]";
			XmlElement[] updates = run.Updates();
			// Each queued update carries the changed element as its first child.
			Assert.Contains(updates, u => u.GetAttribute("XPath") == prefix + "/Test[@ID=\"1\"]" && ((XmlElement)u.FirstChild).GetAttribute("Itr") == "3");
			Assert.Contains(updates, u => u.GetAttribute("XPath") == prefix && ((XmlElement)u.FirstChild).GetAttribute("Status") == "Finished");
		}

		[Fact]
		public void ScriptHonoursStartTimeStopTimeErrorLimitAndUserStop()
		{
			// Later starts two seconds from now, in the sortable "s" format; Past's StopTime lies
			// a minute back, so it must finish without sending a request and with Itr 0.
			EngineRun later = new EngineRun(Script("Later", "StartTime='" + DateTime.Now.AddSeconds(2).ToString("s") + "'", "<Test ID='1' URL='xml'/>"));
			EngineRun past = new EngineRun(Script("Past", "RunCount='3' StopTime='" + DateTime.Now.AddMinutes(-1).ToString("s") + "'", "<Test ID='1' URL='echo'/>"));
			// At 700 ms Later must still be Scheduled with no hit; Finished then waits out the
			// rest of its delay.
			Thread.Sleep(700);
			Assert.Equal("Scheduled", later.Status);
			Assert.Equal(0, site.Count("xml"));
			later.Finished();
			Assert.Equal(1, site.Count("xml"));
			Assert.Equal("Finished", past.Finished().GetAttribute("Status"));
			Assert.Equal(0, site.Count("echo"));
			Assert.Equal("0", past.Stat.GetAttribute("Itr"));

			// Each run hits a 404, so with StopAfterErrors 2 the run stops after the second error
			// and only 2 of the 10 runs reach the site.
			EngineRun limited = new EngineRun(Script("Limited", "RunCount='10' StopAfterErrors='2'", "<Test ID='1' URL='missing'/>"));
			Assert.Equal("2", limited.Finished().GetAttribute("HTTPErrors"));
			Assert.Equal(2, site.Count("missing"));

			// A RunCount that cannot finish in time is stopped after at least three hits;
			// afterwards at most one more request may arrive, allowing for one in flight at Stop.
			EngineRun endless = new EngineRun(Script("Endless", "RunCount='100000'", "<Test ID='1' URL='login'/>"));
			Wait.Until(() => site.Count("login") >= 3, "a few runs");
			endless.Runner.Stop();
			Assert.Equal("StoppedByUser", endless.Finished().GetAttribute("Status"));
			Assert.InRange(int.Parse(endless.Stat.GetAttribute("Completed")), 3, 1000);
			int count = site.Count("login");
			Thread.Sleep(500);
			Assert.InRange(site.Count("login"), count, count + 1);
		}

		[Fact]
		public void TestsSendRequestsKeepCookiesAndCountTheirErrors()
		{
			// login sets a session cookie that whoami must send back even through an absolute URL.
			// The 1400 ms gap between sleep and delayed is one second of Timeout plus the 400 ms
			// Before delay. The After delay of 400 separates delayed from last.
			EngineRun run = new EngineRun(Script("Web", "Timeout='1'",
				"<Test ID='1' URL='login'/>" +
				"<Test ID='2' URL='" + site.BaseURL + "whoami'/>" +
				"<Test ID='3' URL='echo' Method='POST'><Data>a=1&amp;b=2</Data></Test>" +
				"<Test ID='4' URL='missing'/>" +
				"<Test ID='5' URL='sleep?2500'/>" +
				"<Test ID='6' URL='echo?delayed'><Delay Before='400' BeforeType='Constant' After='400' AfterType='Constant'/></Test>" +
				"<Test ID='7' URL='echo?last'/>"));
			XmlElement stat = run.Finished();

			Site.Hit[] hits = site.Hits;
			Assert.Equal("abc", hits.Single(h => h.Path == "whoami").Cookie);
			Site.Hit post = hits.Single(h => h.Method == "POST");
			Assert.Equal("a=1&b=2", post.Body);
			Assert.Equal("GET", hits.Single(h => h.Query == "delayed").Method);
			Site.Hit missing = hits.Single(h => h.Path == "missing");
			Site.Hit delayed = hits.Single(h => h.Query == "delayed");
			Site.Hit last = hits.Single(h => h.Query == "last");
			Assert.True((delayed.Time - hits.Single(h => h.Path == "sleep").Time).TotalMilliseconds >= 1400);
			Assert.True((last.Time - delayed.Time).TotalMilliseconds >= 400);

			// Only test 4 counts as an HTTP error and only test 5 as a timeout; the Errors list
			// holds one entry per type in that order.
			Assert.Equal("1", stat.GetAttribute("HTTPErrors"));
			Assert.Equal("1", stat.GetAttribute("Timeouts"));
			Assert.Equal("1", run.Node("Test[@ID='4']").GetAttribute("HTTPErrors"));
			Assert.Equal("1", run.Node("Test[@ID='5']").GetAttribute("Timeouts"));
			Assert.Equal("1", run.Node("Test[@ID='3']").GetAttribute("Itr"));
			Assert.Equal(new[] { "HTTPErrors", "Timeouts" }, stat.SelectNodes("Errors/Error/@Type").Cast<XmlNode>().Select(n => n.Value).ToArray());
			Assert.NotNull(stat.SelectSingleNode("Errors/Error[@Type='HTTPErrors']/Test[@ID='4']"));
		}

		[Fact]
		public void ValidatorsCheckTheResponseAndSetTheirVariables()
		{
			// Expected flags: v1 true (status is ok), v2 false (name is World), v3 false, v4 true,
			// v5 false, v6 true (no Moon), v7 false (404 has no response), v8 false (no such
			// validator). The three failures with messages give NotValid 3, and v7 and v8 give the
			// two execution errors. Test 4 is placed before test 3 so the echo runs last.
			EngineRun run = new EngineRun(Script("Valid", "",
				"<Test ID='1' URL='xml'><Validators>" +
				"<Validator Type='XPath-IsValue' XPath='/root/status/text()' Value='ok' SetTo='v1'/>" +
				"<Validator Type='XPath-IsValue' XPath='/root/name/text()' Value='Nobody' ErrorMessage='wrong name' SetTo='v2'/>" +
				"<Validator Type='XPath-IsNotValue' XPath='/root/status/text()' Value='ok' ErrorMessage='status is ok' SetTo='v3'/>" +
				"<Validator Type='Text-Exist' Value='World' SetTo='v4'/>" +
				"<Validator Type='Text-NotExist' Value='World' ErrorMessage='World found' SetTo='v5'/>" +
				"<Validator Type='Text-NotExist' Value='Moon' SetTo='v6'/>" +
				"</Validators></Test>" +
				"<Test ID='2' URL='missing'><Validators><Validator Type='Text-Exist' Value='x' SetTo='v7'/></Validators></Test>" +
				"<Test ID='4' URL='xml'><Validators><Validator Type='External' Value='No.Such.Validator' SetTo='v8'/></Validators></Test>" +
				"<Test ID='3' URL='echo?{v1},{v2},{v3},{v4},{v5},{v6},{v7},{v8}'/>"));
			XmlElement stat = run.Finished();

			Assert.Equal("true,false,false,true,false,true,false,false", site.Queries("echo").Single());
			Assert.Equal("3", stat.GetAttribute("NotValid"));
			Assert.Equal("3", run.Node("Test[@ID='1']").GetAttribute("NotValid"));
			Assert.Equal(new[] { "wrong name", "status is ok", "World found" }, run.Errors().Take(3).ToArray());
			Assert.Contains("There is not response here.", run.Errors());
			Assert.Contains("Validator No.Such.Validator doesn't exist.", run.Errors());
			Assert.Equal("2", stat.GetAttribute("ScriptExecutionErrors"));
		}

		[Fact]
		public void SetTakesValuesExpressionsAndXPathsIntoVariables()
		{
			// Expected: name World, count 5, tag p-tag from prefix, long True as the xml reply is
			// longer than ten characters, none null as the XPath matches nothing, double 10 from 5
			// * 2; an unknown variable and an expression using one both print null.
			EngineRun run = new EngineRun(Script("Vars", "",
				"<Set><Variable Name='prefix' Value='p'/></Set>" +
				"<Test ID='1' URL='xml'><Set>" +
				"<Variable Name='name' XPath='/root/name/text()'/>" +
				"<Variable Name='count' XPath='/root/n/text()'/>" +
				"<Variable Name='tag' Value='{prefix}-tag'/>" +
				"<Variable Name='long' Expression='response.Length &gt; 10'/>" +
				"<Variable Name='none' XPath='/root/nothing'/>" +
				"</Set></Test>" +
				"<Set><Variable Name='double' Expression='{count} * 2'/><Variable Name='nothing' Expression='{unknown}'/></Set>" +
				"<Test ID='2' URL='echo?{name},{count},{tag},{long},{none},{double},{unknown},{nothing}'/>"));
			run.Finished();
			Assert.Equal("World,5,p-tag,True,null,10,null,null", site.Queries("echo").Single());
		}

		[Fact]
		public void BlocksBranchesAndLoopsRunTheirSteps()
		{
			// Expected order: the collection once, Then since 1 < 2, Else since mode is b, case b,
			// Otherwise for z, the apostrophe case, three For runs (0, 3, 6 before passing 7), two
			// While runs as i goes 0 then 1. The non-boolean If runs neither branch, so test 13
			// never sends.
			EngineRun run = new EngineRun(Script("Flow", "",
				"<Set><Variable Name='i' Value='0'/><Variable Name='mode' Value='b'/><Variable Name='who' Value=\"O'Brien\"/></Set>" +
				"<Collection Name='Group'><Test ID='1' URL='echo?collection'/><Delay Before='10' BeforeType='Constant'/></Collection>" +
				"<If Expression='1 &lt; 2'><Then><Test ID='2' URL='echo?then'/></Then><Else><Test ID='3' URL='echo?else'/></Else></If>" +
				"<If Expression='\"{mode}\" == \"a\"'><Then><Test ID='4' URL='echo?then'/></Then><Else><Test ID='5' URL='echo?else'/></Else></If>" +
				"<Switch Expression='\"{mode}\"'><Case Value='a'><Test ID='6' URL='echo?case-a'/></Case><Case Value='b'><Test ID='7' URL='echo?case-b'/></Case><Otherwise><Test ID='8' URL='echo?otherwise'/></Otherwise></Switch>" +
				"<Switch Expression='\"z\"'><Case Value='a'><Test ID='9' URL='echo?case-a'/></Case><Otherwise><Test ID='10' URL='echo?otherwise'/></Otherwise></Switch>" +
				"<Switch Expression='\"{who}\"'><Case Value=\"O'Brien\"><Test ID='14' URL='echo?case-quote'/></Case></Switch>" +
				"<For From='0' To='7' Step='3'><Test ID='11' URL='echo?for'/></For>" +
				"<While Expression='{i} &lt; 2'><Test ID='12' URL='echo?while'/><Set><Variable Name='i' Expression='{i} + 1'/></Set></While>" +
				"<If Expression='not a boolean'><Then><Test ID='13' URL='echo?never'/></Then></If>"));
			XmlElement stat = run.Finished();

			Assert.Equal(new[] { "collection", "then", "else", "case-b", "otherwise", "case-quote", "for", "for", "for", "while", "while" }, site.Queries("echo"));
			Assert.Equal("1", run.Node("Collection[@Name='Group']").GetAttribute("Itr"));
			Assert.Equal("2", stat.GetAttribute("ScriptExecutionErrors"));
		}

		[Fact]
		public void FunctionsTakeParametersAndReturnValues()
		{
			// The first call uses path given, the second the parameter default. Set appends "!"
			// and Return upper-cases it, so test 2 after Return never runs. local and path are
			// unset outside the function, so they print null. Calling an unknown function only
			// logs an error.
			EngineRun run = new EngineRun(Script("Calls", "",
				"<Function Name='Fetch'>" +
				"<Parameters><Parameter Name='path' Value='default'/></Parameters>" +
				"<Variable Name='local' Value='L'/>" +
				"<Test ID='1' URL='echo?{path}-{local}'/>" +
				"<Set><Variable Name='path' Value='{path}!'/></Set>" +
				"<Return Expression='\"{path}\".ToUpper()'/>" +
				"<Test ID='2' URL='echo?after-return'/>" +
				"</Function>" +
				"<Call Name='Fetch' SetTo='result'><Parameters><Parameter Name='path' Value='given'/></Parameters></Call>" +
				"<Call Name='Fetch' SetTo='second'/>" +
				"<Call Name='Nowhere'/>" +
				"<Test ID='3' URL='echo?{result}-{second}-{local}-{path}'/>"));
			XmlElement stat = run.Finished();

			Assert.Equal(new[] { "given-L", "default-L", "GIVEN!-DEFAULT!-null-null" }, site.Queries("echo"));
			Assert.Equal("2", run.Node("Function[@Name='Fetch']").GetAttribute("Itr"));
			Assert.Equal("2", run.Node("Function[@Name='Fetch']/Test[@ID='1']").GetAttribute("Itr"));
			Assert.Contains("Function Nowhere doesn't exists in the script.", run.Errors());
		}

		[Fact]
		public void StatisticKeepsTimesAndErrorCountsOnEveryLevel()
		{
			// This queue gets a shown form and a delegate under the MasterForm and UpdateStatistic
			// keys, and the test waits until the delegate has received the runner's Finished
			// update; the form must outlive queue.Stop, hence the using block.
			List<Statistic.StatisticElement> shown = new List<Statistic.StatisticElement>();
			using (Form form = new Form())
			{
				form.Show();
				QueueManager queue = new QueueManager(typeof(UpdateStatisticProcessor), 1);
				queue["MasterForm"] = form;
				queue["UpdateStatistic"] = new UpdateStatisticProcessor.UpdateStatisticDeligate(u => shown.Add(u));
				EngineRun run = new EngineRun(Script("Times", "RunCount='2'",
					"<Collection Name='Group'><Test ID='1' URL='sleep?150'/><Test ID='2' URL='missing'/></Collection>"), queue);
				XmlElement stat = run.Finished();

				XmlElement test = run.Node("Collection[@Name='Group']/Test[@ID='1']");
				XmlElement group = run.Node("Collection[@Name='Group']");
				foreach (XmlElement node in new[] { test, group, stat })
				{
					// Min is at least 150 because the sleep endpoint waits 150 ms; the group and
					// script times also include test 2.
					int min = int.Parse(node.GetAttribute("Min")), max = int.Parse(node.GetAttribute("Max"));
					Assert.InRange(min, 150, max);
					Assert.Equal("2", node.GetAttribute("Itr"));
					// Avg is Sum divided by the two iterations with integer division, e.g. Sum 305
					// gives Avg 152.
					Assert.Equal(int.Parse(node.GetAttribute("Sum")) / 2, int.Parse(node.GetAttribute("Avg")));
				}
				Assert.Equal("2", run.Node("Collection[@Name='Group']/Test[@ID='2']").GetAttribute("HTTPErrors"));
				Assert.Equal("2", group.GetAttribute("HTTPErrors"));
				Assert.Equal("2", stat.GetAttribute("HTTPErrors"));

				Wait.Until(() => shown.Any(u => u.element.LocalName == "ScriptRunner" && u.element.GetAttribute("Status") == "Finished"), "the form's updates");
				Assert.Contains(shown, u => u.scriptName == "Times" && u.threadId == run.Runner.ID && u.updateXPath.EndsWith("/Collection[@Name=\"Group\"]/Test[@ID=\"1\"]"));
				queue.Stop();
			}
		}
	}
}
