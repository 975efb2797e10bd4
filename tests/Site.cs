/*
 * Serves a small HTTP site on localhost through HttpListener and records each request as a Hit. A
 * background thread accepts requests and hands each to the thread pool. There Answer stores the
 * hit under a lock and picks a reply by path: fixed XML, an echo of the query or POST body, a
 * session cookie, that cookie back, a delay, or a 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// A small web site on loopback for the scripts to test; it keeps each request it served.
	/// </summary>
	public class Site : MarshalByRefObject, IDisposable
	{
		public class Hit
		{
			public string Method, Path, Query, Body, Cookie;
			public DateTime Time;
		}

		readonly HttpListener listener = new HttpListener();
		readonly List<Hit> hits = new List<Hit>();
		public readonly string BaseURL;

		public Site(int port)
		{
			BaseURL = "http://localhost:" + port + "/";
			listener.Prefixes.Add(BaseURL);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Returning null keeps the remoting lease from ever expiring, so a proxy to this site
		/// stays valid for the app domain's lifetime.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		/// <summary>
		/// Copies the list under the lock so callers can enumerate it while pool threads keep
		/// adding hits.
		/// </summary>
		public Hit[] Hits { get { lock (hits) return hits.ToArray(); } }
		public int Count(string path) { return Hits.Count(h => h.Path == path); }
		public string[] Queries(string path) { return Hits.Where(h => h.Path == path).Select(h => h.Query).ToArray(); }

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				// GetContext throws once Dispose closes the listener, which ends the serving
				// thread.
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		void Answer(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			// Path loses its outer slashes and Query is unescaped, so tests compare plain forms
			// such as "echo" and "a,b".
			Hit hit = new Hit { Method = request.HttpMethod, Path = request.Url.AbsolutePath.Trim('/'), Query = Uri.UnescapeDataString(request.Url.Query.TrimStart('?')), Time = DateTime.Now };
			hit.Body = new StreamReader(request.InputStream).ReadToEnd();
			Cookie session = request.Cookies["session"];
			hit.Cookie = session == null ? null : session.Value;
			lock (hits) hits.Add(hit);

			string body = "<ok/>";
			switch (hit.Path)
			{
				case "xml": body = "<root><status>ok</status><name>World</name><n>5</n></root>"; break;
				case "echo": body = "<echo>" + (hit.Method == "POST" ? hit.Body : hit.Query) + "</echo>"; break;
				case "login": context.Response.AppendCookie(new Cookie("session", "abc", "/")); break;
				case "whoami": body = "<who>" + hit.Cookie + "</who>"; break;
				case "sleep": Thread.Sleep(int.Parse(hit.Query)); break;
				case "missing": context.Response.StatusCode = 404; body = "no"; break;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			// Write failures are ignored, e.g. when the client gave up on a sleep request after
			// its timeout.
			try
			{
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
			catch (Exception) { }
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
