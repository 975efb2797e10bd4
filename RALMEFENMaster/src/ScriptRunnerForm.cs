/*
 * Shows one script runner's live statistic in a window and ties the window's lifetime to that
 * runner. The runner's thread calls Show with a statistic element, and Show formats a title and
 * three lines of counters. It then posts them to the window's own thread, where ShowStatistic sets
 * them. The creator assigns Master and Thread, and closing the window stops Thread and reports the
 * script name and ID to Master.
 */
using System;
using System.Xml;
using ScriptRunningEngine;

namespace RALMEFENMaster
{
	/// <summary>
	/// One runner's window: its log and its statistic as the runner reports it. Closing it stops
	/// the runner and tells the master.
	/// </summary>
	public class ScriptRunnerForm : System.Windows.Forms.Form, IStatisticMonitor
	{
		public System.Windows.Forms.TextBox txtLog;
		private System.Windows.Forms.Label lblStatistic;
		private RALMEFENMasterForm master;
		private ScriptRunningThread thread;

		/// <summary>
		/// Lets BeginInvoke carry ShowStatistic and its two strings to the window's thread.
		/// </summary>
		private delegate void ShowStatisticDeligate(string title, string text);

		public ScriptRunnerForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.txtLog = new System.Windows.Forms.TextBox();
			this.lblStatistic = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// txtLog
			// 
			this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtLog.Multiline = true;
			this.txtLog.Name = "txtLog";
			this.txtLog.ReadOnly = true;
			this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtLog.TabIndex = 1;
			// 
			// lblStatistic
			// 
			this.lblStatistic.Dock = System.Windows.Forms.DockStyle.Top;
			this.lblStatistic.Name = "lblStatistic";
			this.lblStatistic.Size = new System.Drawing.Size(488, 56);
			this.lblStatistic.TabIndex = 0;
			// 
			// ScriptRunnerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(488, 276);
			this.Controls.Add(this.txtLog);
			this.Controls.Add(this.lblStatistic);
			this.Name = "ScriptRunnerForm";
			this.Text = "Script Runner";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ScriptRunnerForm_Closing);
			this.ResumeLayout(false);
		}

		public RALMEFENMasterForm Master
		{
			get { return master; }
			set { master = value; }
		}

		public ScriptRunningThread Thread
		{
			get { return thread; }
			set { thread = value; }
		}

		/// <summary>
		/// Called on the runner's thread; the window is updated on its own.
		/// </summary>
		public void Show(XmlElement statistic)
		{
			// For Name "Login" and ThreadId "7" the title is "Script Runner: Login #7"; a missing
			// attribute reads as empty text.
			string title = "Script Runner: " + statistic.GetAttribute("Name") + " #" + statistic.GetAttribute("ThreadId");
			string text = "Status: " + statistic.GetAttribute("Status")
				+ "    Run count: " + statistic.GetAttribute("RunCount")
				+ "    Completed: " + statistic.GetAttribute("Completed") + "\r\n"
				+ "Script execution errors: " + statistic.GetAttribute("ScriptExecutionErrors")
				+ "    HTTP errors: " + statistic.GetAttribute("HTTPErrors")
				+ "    Timeouts: " + statistic.GetAttribute("Timeouts")
				+ "    Not valid: " + statistic.GetAttribute("NotValid") + "\r\n"
				+ "Min: " + statistic.GetAttribute("Min")
				+ "    Max: " + statistic.GetAttribute("Max")
				+ "    Avg: " + statistic.GetAttribute("Avg");
			// BeginInvoke needs a window handle, so an update that arrives before the window is
			// shown or after it is gone is dropped.
			if (IsHandleCreated && !IsDisposed)
			{
				try
				{
					BeginInvoke(new ShowStatisticDeligate(ShowStatistic), new object[] {title, text});
				}
				catch (InvalidOperationException)
				{
					// The window was closed meanwhile.
				}
			}
		}

		private void ShowStatistic(string title, string text)
		{
			this.Text = title;
			lblStatistic.Text = text;
		}

		private void ScriptRunnerForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// With no thread assigned, closing does nothing more; whenever Thread is set, Master
			// must be set too.
			if (thread != null)
			{
				thread.Stop();
				master.ScriptRunnerFormClosed(thread.GetStatistic().GetAttribute("Name"), thread.ID);
			}
		}
	}
}
