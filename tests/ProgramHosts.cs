/*
 * Hosts a program's window for the tests and gives helpers around it. FormHost.Run sets the
 * resources base path, then creates the form on a background STA thread and waits until it exists.
 * A subclass must call Run first, because Ui, Field, Call, Text, Close and Shutdown all reach the
 * form field that Run fills. Field and Call find instance members by reflection, and Ui runs a
 * delegate on the form's thread. Config and Deploy put a changed config.xml, and for Deploy the
 * whole build, into a fresh temporary folder. X11 finds top-level windows by title through Xlib
 * and asks them to close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Cylarel.Utilities;

namespace Tests
{
	/// <summary>
	/// Runs a program's window in this domain as its Main does: the resources' base path set, then
	/// Application.Run on a UI thread of its own. The tests read and drive it on that thread.
	/// </summary>
	public abstract class FormHost : MarshalByRefObject
	{
		protected Form form;

		public override object InitializeLifetimeService() { return null; }

		protected void Run(string configDir, Func<Form> create, bool show = true)
		{
			// The trailing separator makes the Uri end in a slash, so relative resource paths
			// resolve inside configDir instead of beside it.
			XMLResourcesLoader.setBaseResourcesPath(new Uri(configDir + Path.DirectorySeparatorChar));
			ManualResetEvent ready = new ManualResetEvent(false);
			Exception failure = null;
			Thread ui = new Thread(() =>
			{
				try
				{
					form = create();
					if (!show)
						CreateHandles(form);
				}
				catch (Exception e) { failure = e; }
				// The event is set even when create threw, so the caller's WaitOne cannot hang;
				// the failure is rethrown there with its full text.
				ready.Set();
				if (form != null && show)
					Application.Run(form);
				else if (form != null)
					Application.Run();
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			ready.WaitOne();
			if (failure != null)
				throw new InvalidOperationException(failure.ToString());
			if (show)
				Wait.Until(() => form.IsHandleCreated, "the window");
		}

		/// <summary>A window that is not shown still gets its controls, so that they raise their events.</summary>
		static void CreateHandles(Control control)
		{
			// Reading Handle forces the native window to be created; the ToString result is
			// discarded.
			control.Handle.ToString();
			foreach (Control child in control.Controls)
				CreateHandles(child);
		}

		protected T Ui<T>(Func<T> action)
		{
			// Invoke blocks until the delegate has run on the UI thread and hands its return value
			// back for the cast.
			return (T)form.Invoke(action);
		}

		protected object Field(string name)
		{
			return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
		}

		protected object Call(string method, params object[] arguments)
		{
			try
			{
				// The method is looked up by name among public and non-public instance methods of
				// the form's runtime type.
				return form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(form, arguments);
			}
			catch (TargetInvocationException e)
			{
				// Unwrapping gives the test the invoked method's own exception text and stack
				// instead of the reflection wrapper.
				throw new InvalidOperationException(e.InnerException.ToString());
			}
		}

		protected static string[] Rows(DataTable table, params string[] columns)
		{
			// Deleted rows are skipped, since reading their values would throw; a row with Id 3
			// and Name Bob, asked for "Id", "Name", becomes "3 Bob".
			return table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted)
				.Select(r => string.Join(" ", columns.Select(c => r[c].ToString()))).ToArray();
		}

		public string Text(string control)
		{
			return Ui(() => ((Control)Field(control)).Text);
		}

		public void Shutdown()
		{
			try
			{
				Ui(() =>
				{
					// The forms are copied to an array first, because disposing a form changes
					// Application.OpenForms while it is being enumerated.
					foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
						open.Dispose();
					Application.ExitThread();
					return 0;
				});
			}
			catch (Exception)
			{
				// The window was closed by the test, and its thread has ended.
			}
		}

		public void Close()
		{
			Ui(() => { form.Close(); return 0; });
		}

		/// <summary>A program's shipped config.xml, copied into a folder of its own and changed.</summary>
		public static string Config(string program, Action<XmlDocument> change, string dir = null)
		{
			XmlDocument config = new XmlDocument();
			// ProgramFolder ends in bin/Debug, so two levels up is the program's project folder
			// holding the shipped config.xml.
			config.Load(Path.Combine(ProgramFolder(program), "..", "..", "config.xml"));
			change(config);
			dir = dir ?? Wait.TempDir();
			config.Save(Path.Combine(dir, "config.xml"));
			return dir;
		}

		/// <summary>The folder that a program's build puts its executable in.</summary>
		public static string ProgramFolder(string program)
		{
			// Three levels above the tests' base directory, e.g. tests/bin/Debug, is the folder
			// that holds each program's project.
			return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", program, "bin", "Debug"));
		}

		public static void Set(XmlDocument config, string xpath, string attribute, string value)
		{
			((XmlElement)config.SelectSingleNode(xpath)).SetAttribute(attribute, value);
		}

		/// <summary>A program's build copied into a folder of its own, with its config.xml changed.</summary>
		public static string Deploy(string program, Action<XmlDocument> change)
		{
			string dir = Wait.TempDir();
			foreach (string file in Directory.GetFiles(ProgramFolder(program)))
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			// Config then saves the changed config.xml over any copy that came with the build.
			return Config(program, change, dir);
		}
	}

	/// <summary>Closes another process's top-level window as a window manager's close button does.</summary>
	public static class X11
	{
		/// <summary>
		/// The size pads the struct to the 192 bytes of an Xlib XEvent on a 64-bit system, which
		/// XSendEvent reads in full.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 192)]
		struct ClientMessage
		{
			public int type;
			public IntPtr serial;
			public int sendEvent;
			public IntPtr display, window, messageType;
			public int format;
			public IntPtr data0, data1, data2, data3, data4;
		}

		[DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
		[DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport("libX11.so.6")] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
		[DllImport("libX11.so.6")] static extern int XFree(IntPtr data);
		[DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);

		/// <summary>The top-level windows titled so.</summary>
		public static IntPtr[] Windows(string title)
		{
			IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children, name;
			int count;
			List<IntPtr> found = new List<IntPtr>();
			XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
			for (int i = 0; i < count; i++)
			{
				IntPtr window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
				// Windows without a name are skipped, as XFetchName returns zero or no string for
				// them.
				if (XFetchName(display, window, out name) == 0 || name == IntPtr.Zero)
					continue;
				if (Marshal.PtrToStringAnsi(name) == title)
					found.Add(window);
				XFree(name);
			}
			if (children != IntPtr.Zero)
				XFree(children);
			XCloseDisplay(display);
			return found.ToArray();
		}

		/// <summary>Sends the window WM_DELETE_WINDOW.</summary>
		public static void Close(IntPtr window)
		{
			IntPtr display = XOpenDisplay(IntPtr.Zero);
			// Type 33 is the X ClientMessage event, and format 32 marks the data as 32-bit items;
			// WM_PROTOCOLS with WM_DELETE_WINDOW in the first item is the ICCCM close request.
			ClientMessage message = new ClientMessage { type = 33, display = display, window = window, format = 32,
				messageType = XInternAtom(display, "WM_PROTOCOLS", false), data0 = XInternAtom(display, "WM_DELETE_WINDOW", false) };
			XSendEvent(display, window, false, IntPtr.Zero, ref message);
			XCloseDisplay(display);
		}
	}
}
