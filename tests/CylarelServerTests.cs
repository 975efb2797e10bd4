/*
 * Exercises the server library's logging, message queue and TCP messaging directly. The logging
 * tests build loggers and file listeners in temporary folders and read back the dated files, whose
 * names put the date, and for size rotation a two-digit number, before the extension.
 * RecordingProcessor is the processor type that both QueueManager and TCPServer are given; it
 * collects every message in one static synchronized list shared by all tests. TcpPeer runs a TCP
 * server in an isolated domain and logs it in to itself, so one server acts as both ends.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Cylarel.Server;
using Cylarel.WinComponents;
using Xunit;

namespace Tests
{
	public class LoggingTests
	{
		/// <summary>
		/// Formatter that takes its texts from this assembly's Tests.LogMessages resources in
		/// invariant culture; the tests expect Greeting with World and 2 to read "Hello World and
		/// 2".
		/// </summary>
		static DefaultLogFormatter WithResource()
		{
			return new DefaultLogFormatter("Tests.LogMessages", typeof(LoggingTests).Assembly, CultureInfo.InvariantCulture);
		}

		[Fact]
		public void LoggerPublishesThroughItsListenersWithTheResourceTexts()
		{
			string dir = Wait.TempDir();
			TextBox textBox = new TextBox();
			Logger logger = new Logger();
			// Both listeners take INFORMATION and above, so each drops the TRACE record.
			logger.AddListener(new FileLogListener(Path.Combine(dir, "app.log"), LogLevel.INFORMATION, WithResource()));
			logger.AddListener(new TextBoxLogListener(textBox, WithResource(), LogLevel.INFORMATION));
			logger.Start();
			logger.Write(LogLevel.INFORMATION, "Greeting", new object[] { "World", 2 });
			logger.Write(LogLevel.TRACE, "Greeting", new object[] { "hidden", 0 });
			// The test waits for the text box before stopping, so at least the INFORMATION record
			// has been published.
			Wait.Until(() => textBox.Text.Contains("World"), "the text box line");
			logger.Stop();

			// The listener puts the date before the extension: app.log becomes app_yyyyMMdd.log.
			string file = Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			string text = File.ReadAllText(file);
			Assert.Contains(" Info Hello World and 2", text);
			Assert.DoesNotContain("hidden", text);
			Assert.Contains(" Info Hello World and 2" + Environment.NewLine, textBox.Text);
			Assert.DoesNotContain("hidden", textBox.Text);
		}

		[Fact]
		public void StopPublishesTheRecordsWrittenBeforeIt()
		{
			string dir = Wait.TempDir();
			Logger logger = new Logger();
			logger.AddListener(new FileLogListener(Path.Combine(dir, "app.log"), LogLevel.TRACE));
			logger.Start();
			// Stop must publish all twenty records in order, and the write after Stop must never
			// reach the file.
			for (int i = 0; i < 20; i++)
				logger.Write(LogLevel.INFORMATION, "Record " + i);
			logger.Stop();
			logger.Write(LogLevel.INFORMATION, "After");

			string[] lines = File.ReadAllLines(Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
			// Each line is cut at "Record " to drop the timestamp and level in front.
			Assert.Equal(Enumerable.Range(0, 20).Select(i => "Record " + i), lines.Select(l => l.Substring(l.IndexOf("Record "))));
		}

		[Fact]
		public void FormatterWithoutResourceFallsBackToTheKeys()
		{
			DefaultLogFormatter plain = new DefaultLogFormatter();
			// Without resources the level prints as LogLevel plus its name, and the message key is
			// used as it is.
			Assert.EndsWith(" LogLevelWARNING Greeting", plain.Format(new LogRecord(LogLevel.WARNING, "Greeting")));
			string failure = plain.Format(new LogRecord(LogLevel.ERROR, new InvalidOperationException("boom")));
			Assert.EndsWith(" LogLevelERROR Exception: System.InvalidOperationException boom", failure);
			// The first ten characters of a plain record and of an exception record match, so
			// exception records also begin with the timestamp.
			Assert.StartsWith(plain.Format(new LogRecord(LogLevel.ERROR, "now")).Substring(0, 10), failure);
			Assert.EndsWith(" Failure: System.InvalidOperationException boom",
				WithResource().Format(new LogRecord(LogLevel.ERROR, new InvalidOperationException("boom"))));
			// A key missing from the resources is itself formatted with the arguments.
			Assert.EndsWith(" LogLevelTRACE Unknown 7", WithResource().Format(new LogRecord(LogLevel.TRACE, "Unknown {0}", new object[] { 7 })));
		}

		[Fact]
		public void LevelModesHigherOnlyAndList()
		{
			FileLogListener listener = new FileLogListener(Path.Combine(Wait.TempDir(), "x.log"), LogLevel.WARNING);
			LogRecord error = new LogRecord(LogLevel.ERROR, "e");
			LogRecord warning = new LogRecord(LogLevel.WARNING, "w");
			LogRecord trace = new LogRecord(LogLevel.TRACE, "t");

			// The default mode passes the listener's own level and anything more severe.
			Assert.True(listener.CheckLevel(error));
			Assert.True(listener.CheckLevel(warning));
			Assert.False(listener.CheckLevel(trace));

			// ONLY passes the exact level alone.
			listener.CheckLevelMode = AbstractLogListener.ONLY;
			Assert.False(listener.CheckLevel(error));
			Assert.True(listener.CheckLevel(warning));

			// LIST passes just the levels added with AddLevel, whatever Level is set to.
			listener.CheckLevelMode = AbstractLogListener.LIST;
			Assert.False(listener.CheckLevel(warning));
			listener.AddLevel(LogLevel.TRACE);
			listener.AddLevel(LogLevel.ERROR);
			Assert.True(listener.CheckLevel(trace));
			Assert.True(listener.CheckLevel(error));
			Assert.False(listener.CheckLevel(warning));
			listener.RemoveLevel(LogLevel.TRACE);
			Assert.False(listener.CheckLevel(trace));

			listener.CheckLevelMode = AbstractLogListener.HIGHER;
			// With Level ALL the HIGHER mode lets even HIGH_TRACE through.
			listener.Level = LogLevel.ALL;
			Assert.True(listener.CheckLevel(new LogRecord(LogLevel.HIGH_TRACE, "h")));
			Assert.Same(LogLevel.ALL, LogLevel.GetLevel(8));
		}

		[Fact]
		public void FileRotatesBySizeIntoNumberedFiles()
		{
			string dir = Wait.TempDir();
			string day = DateTime.Now.ToString("yyyyMMdd");
			// Each record exceeds the 60-byte limit, so every record after the first goes to the
			// next numbered file: _01, then _02.
			FileLogListener listener = new FileLogListener(Path.Combine(dir, "app.log"), LogLevel.ALL, 60L);
			for (int i = 0; i < 3; i++)
				listener.Publish(new LogRecord(LogLevel.INFORMATION, "record number " + i + " with some padding text"));

			Assert.Contains("record number 0", File.ReadAllText(Path.Combine(dir, "app_" + day + ".log")));
			Assert.Contains("record number 1", File.ReadAllText(Path.Combine(dir, "app_" + day + "_01.log")));
			Assert.Contains("record number 2", File.ReadAllText(Path.Combine(dir, "app_" + day + "_02.log")));

			// A new listener finds the full files of the day and goes on after them.
			FileLogListener next = new FileLogListener(Path.Combine(dir, "app.log"), LogLevel.ALL, 60L);
			next.Publish(new LogRecord(LogLevel.INFORMATION, "after restart"));
			Assert.Contains("after restart", File.ReadAllText(Path.Combine(dir, "app_" + day + "_03.log")));
		}

		[Fact]
		public void TwoListenersShareTheirFile()
		{
			string path = Path.Combine(Wait.TempDir(), "runner.log");
			// Both listeners write to the same dated file, and the lines must keep publish order
			// across them.
			FileLogListener first = new FileLogListener(path, LogLevel.ALL);
			FileLogListener second = new FileLogListener(path, LogLevel.ALL);
			first.Publish(new LogRecord(LogLevel.INFORMATION, "first one"));
			second.Publish(new LogRecord(LogLevel.INFORMATION, "second one"));
			first.Publish(new LogRecord(LogLevel.INFORMATION, "first two"));
			string text = File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "runner_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
			// Splitting on newline and trimming carriage returns handles either line ending; the
			// offset 20 skips "LogLevelINFORMATION ", which is 20 characters long.
			Assert.Equal(new[] { "first one", "second one", "first two" }, text.Split('\n').Where(l => l.Length > 0).Select(l => l.Substring(l.IndexOf("LogLevelINFORMATION ") + 20).TrimEnd('\r')).ToArray());
		}

		[Fact]
		public void FileRotatesWhenTheDayChangesAndKeepsMaxFilesCount()
		{
			string dir = Wait.TempDir();
			// The old log is backdated three days and other.txt four; with a maximum of 2 files,
			// only the old log may go, because other.txt is not one of this listener's logs.
			string old = Path.Combine(dir, "app_" + DateTime.Now.AddDays(-3).ToString("yyyyMMdd") + ".log");
			File.WriteAllText(old, "old");
			File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
			string other = Path.Combine(dir, "other.txt");
			File.WriteAllText(other, "not a log");
			File.SetLastWriteTime(other, DateTime.Now.AddDays(-4));
			FileLogListener listener = new FileLogListener(Path.Combine(dir, "app.log"), LogLevel.ALL, (uint)2);
			listener.Publish(new LogRecord(LogLevel.INFORMATION, "first day"));
			string current = Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			// The first publish of the day deletes nothing.
			Assert.True(File.Exists(old));

			// Backdating the current file makes the next publish see a change of day, which sets
			// off the cleanup while the record still lands in today's file.
			File.SetLastWriteTime(current, DateTime.Now.AddDays(-1));
			listener.Publish(new LogRecord(LogLevel.INFORMATION, "next day"));

			Assert.False(File.Exists(old));
			Assert.True(File.Exists(other));
			Assert.Contains("next day", File.ReadAllText(current));
		}

		[Fact]
		public void FileNameWithoutFolderIsWrittenInTheCurrentFolder()
		{
			string name = "plain" + Guid.NewGuid().ToString("N");
			// A bare name is written in the current folder, so the test deletes the file itself.
			new FileLogListener(name + ".log", LogLevel.ALL).Publish(new LogRecord(LogLevel.INFORMATION, "here"));
			string file = name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
			Assert.Contains("here", File.ReadAllText(file));
			File.Delete(file);
		}
	}

	/// <summary>
	/// Passed to QueueManager and TCPServer as a type; its static list is the only way the tests
	/// see what any instance processed.
	/// </summary>
	public class RecordingProcessor : AbstractProcessor
	{
		/// <summary>
		/// Synchronized because several processor threads add to it at once, e.g. the two in the
		/// queue test.
		/// </summary>
		public static ArrayList Messages = ArrayList.Synchronized(new ArrayList());

		public RecordingProcessor(QueueManager queueManager, SortedList processors) : base(queueManager, processors)
		{
		}

		/// <summary>
		/// TCP messages arrive wrapped in SendReceiveElement, whose text is recorded; a Ping is
		/// answered with a Pong to the same client, and other messages are recorded as they are.
		/// </summary>
		public override void Process(object message)
		{
			TCPServer.SendReceiveElement element = message as TCPServer.SendReceiveElement;
			if (element != null)
			{
				Messages.Add(element.message);
				if (element.message == "<Ping/>")
					element.client.Send("<Pong/>");
			}
			else
			{
				Messages.Add(message);
			}
		}
	}

	public class QueueManagerTests
	{
		[Fact]
		public void ProcessorsTakeTheQueuedMessagesUntilStopped()
		{
			RecordingProcessor.Messages.Clear();
			// Two processors take from the queue, so the five messages may be handled out of order
			// and are sorted before comparing.
			QueueManager queue = new QueueManager(typeof(RecordingProcessor), 2);
			queue.Start();
			for (int i = 0; i < 5; i++)
				queue.Enqueue(i);
			Wait.Until(() => RecordingProcessor.Messages.Count == 5, "five messages");
			Assert.Equal(new object[] { 0, 1, 2, 3, 4 }, RecordingProcessor.Messages.ToArray().OrderBy(o => (int)o).ToArray());

			XmlElement stat = queue.GetStat().DocumentElement;
			Assert.Equal("Fixed", stat.GetAttribute("ThreadingModel"));
			Assert.Equal("2", stat.GetAttribute("ProcessorsCount"));
			Assert.Equal("False", stat.GetAttribute("Stopped"));
			Assert.Equal("0", stat.GetAttribute("QueueDepth"));

			queue.Stop();
			Assert.Equal("True", queue.GetStat().DocumentElement.GetAttribute("Stopped"));
			// After Stop, Dequeue gives null.
			Assert.Null(queue.Dequeue());
		}
	}

	/// <summary>
	/// Accepts only the exact credential &lt;Login/&gt;, so a login with &lt;Intruder/&gt; is
	/// refused; every logout is allowed.
	/// </summary>
	public class Refuser : ICheckCredential
	{
		public bool CheckCredential(string credential) { return credential == "<Login/>"; }
		public bool CanLogout(string logout) { return true; }
	}

	public class TcpPeer : MarshalByRefObject
	{
		TCPServer server;

		/// <summary>
		/// Returning null keeps the remoting proxy alive for the whole test, with no lease expiring
		/// it.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		public void Start(int port)
		{
			server = new TCPServer(typeof(RecordingProcessor), port, 1);
			server.CredentialProcessor = new Refuser();
			server.LocalAddress = "localhost";
			server.Start();
		}
		/// <summary>
		/// The server logs in to itself on its own port at localhost, so one server is both client
		/// and host.
		/// </summary>
		public bool Login(int port, string login) { return server.InitiateClient("localhost", port, login); }
		public void SendTo(int port, string message) { server.SendTo("localhost", port, message); }
		public void SendToAll(string message) { server.SendToAll(message); }
		public void Logout(int port) { server.StopClient("localhost", port, "<Logout/>"); }
		public string[] Messages() { return RecordingProcessor.Messages.ToArray().Cast<string>().ToArray(); }
		public int ListenerPort() { return server.GetListener().EndPoint.Port; }

		/// <summary>Stops the server, once: its listeners end before its domain goes.</summary>
		public void Stop()
		{
			if (server != null)
				server.Stop();
			server = null;
		}
	}

	public class TCPServerTests
	{
		[Fact]
		public void MessagesTravelBothWaysAndStopAfterLogout()
		{
			using (Isolated<TcpPeer> peer = new Isolated<TcpPeer>())
			{
				TcpPeer server = peer.Value;
				// Fixed ports, one per test, below the range that the window tests count up from.
				server.Start(6101);
				Assert.True(server.Login(6101, "<Login/>"));

				// The Ping comes back through the same server, which records both it and its own
				// Pong.
				server.SendTo(6101, "<Ping/>");
				Wait.Until(() => server.Messages().Contains("<Pong/>"), "the answer");
				server.SendToAll("<All/>");
				Wait.Until(() => server.Messages().Contains("<All/>"), "SendToAll");

				server.Logout(6101);
				// A logged-out server leaves the send map: sending to it fails, as to one never logged in.
				Assert.ThrowsAny<Exception>(() => server.SendTo(6101, "<Late/>"));
				// The pause gives a stray message time to arrive before the check that none did.
				Thread.Sleep(1500);
				Assert.DoesNotContain("<Late/>", server.Messages());
				Assert.Equal(new[] { "<Ping/>", "<Pong/>", "<All/>" }, server.Messages());

				// Any credential other than <Login/> makes the login return false.
				Assert.False(server.Login(6101, "<Intruder/>"));
			}
		}

		[Fact]
		public void StopClosesTheServersPorts()
		{
			using (Isolated<TcpPeer> peer = new Isolated<TcpPeer>())
			{
				peer.Value.Start(6102);
				// The listener's port is read before Stop so that both it and the configured port
				// can be checked for refused connections.
				int listenerPort = peer.Value.ListenerPort();
				peer.Value.Stop();
				foreach (int port in new[] { 6102, listenerPort })
					Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
			}
		}
	}
}
