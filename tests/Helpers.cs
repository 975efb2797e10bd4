using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The programs keep their TCPServer in static fields and register .NET Remoting channels
	/// that stay for the life of an AppDomain, so each party of a test lives in a domain of its own.
	/// </summary>
	public sealed class Isolated<T> : IDisposable where T : MarshalByRefObject
	{
		private AppDomain domain;
		public readonly T Value;

		public Isolated()
		{
			domain = AppDomain.CreateDomain(typeof(T).Name + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
			Value = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
		}

		/// <summary>
		/// Windows are disposed before their domain goes: Mono would otherwise finalize their X11
		/// resources after the display is gone, which kills the process. A peer's server is stopped
		/// too: Mono's unload could abort the process while its listeners still wait on their sockets.
		/// </summary>
		public void Dispose()
		{
			FormHost host = Value as FormHost;
			if (host != null)
				host.Shutdown();
			TcpPeer peer = Value as TcpPeer;
			if (peer != null)
				peer.Stop();
			try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
		}
	}

	public static class Wait
	{
		public static void Until(Func<bool> condition, string what, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					Assert.Fail("Timed out waiting for " + what);
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(100);
			}
		}

		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ralmefen-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
