// STAND-IN for the AxVBOLock.AxLockIt ActiveX licence control, which can't be had on these
// machines. It holds only the members that RalveTecForm uses. There is no key: GetTrialStatus
// always refuses by raising OnMissing, so the administrator window exits at its licence check.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxVBOLock
{
	public class AxLockIt : Control, ISupportInitialize
	{
		private ContainerControl containingControl;
		private AxHost.State ocxState;
		private bool hidden;

		public event EventHandler OnExpired;
		public event EventHandler OnBackDate;
		public event EventHandler OnIllegal;
		public event EventHandler OnMaxtimes;
		public event EventHandler OnMissing;

		public ContainerControl ContainingControl
		{
			get { return containingControl; }
			set { containingControl = value; }
		}

		public AxHost.State OcxState
		{
			get { return ocxState; }
			set { ocxState = value; }
		}

		public bool Hidden
		{
			get { return hidden; }
			set { hidden = value; }
		}

		public void BeginInit() { }
		public void EndInit() { }

		// The control's protections and settings have nothing to act on here.
		public void AntiDump() { }
		public void EnhSoftIce() { }
		public void AntiCode(bool enable) { }
		public void Events(bool enable) { }
		public void UseBios(int mode) { }
		public void SetPath(string path) { }
		public void SetOrderButton(int button) { }

		/// <summary>No licence is ever found.</summary>
		public void GetTrialStatus()
		{
			if (OnMissing != null)
			{
				OnMissing(this, EventArgs.Empty);
			}
		}
	}
}
