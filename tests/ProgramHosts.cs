using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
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
			control.Handle.ToString();
			foreach (Control child in control.Controls)
				CreateHandles(child);
		}

		protected T Ui<T>(Func<T> action)
		{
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
				return form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(form, arguments);
			}
			catch (TargetInvocationException e)
			{
				throw new InvalidOperationException(e.InnerException.ToString());
			}
		}

		protected static string[] Rows(DataTable table, params string[] columns)
		{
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
			config.Load(Path.Combine(ProgramFolder(program), "..", "..", "config.xml"));
			change(config);
			dir = dir ?? Wait.TempDir();
			config.Save(Path.Combine(dir, "config.xml"));
			return dir;
		}

		/// <summary>The folder that a program's build puts its executable in.</summary>
		public static string ProgramFolder(string program)
		{
			return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", program, "bin", "Debug"));
		}

		public static void Set(XmlDocument config, string xpath, string attribute, string value)
		{
			((XmlElement)config.SelectSingleNode(xpath)).SetAttribute(attribute, value);
		}
	}
}
