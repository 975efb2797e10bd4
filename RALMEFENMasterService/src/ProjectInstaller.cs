/*
 * Installs the executable as a Windows service: the constructor builds a process installer and a
 * service installer and adds both to Installers, so installation tools run them together. The
 * ServiceName set here is the same name the service gives itself at runtime.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Configuration;

namespace RALMEFENMasterService
{
	/// <summary>
	/// Class implements Installer for this service
	/// </summary>
	[RunInstallerAttribute(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		#region Private Members

		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ComponentModel.Container components = null;

		#endregion Private Members

		#region Construction and Destruction

		/// <summary>
		/// Creates a new instance of the ProjectInstaller class.
		/// </summary>
		public ProjectInstaller()
		{
			// All installer configuration happens here, so nothing is registered unless the
			// constructor runs.
			InitializeComponent();
		}

		/// <summary>
		/// Disposes the Installer
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion Construction and Destruction

		#region Component Designer generated code
		/// <summary>
		/// Initializes all the internal components of the ProjectInstaller component.
		/// </summary>
		private void InitializeComponent()
		{
			//
			// serviceProcessInstaller1
			//
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			//
			// serviceInstaller1
			//
			this.serviceInstaller1.DisplayName = "RALMEFEN Master";
			this.serviceInstaller1.ServiceName = "RALMEFENMasterService";
			//
			// ProjectInstaller
			//
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceProcessInstaller1,
																					  this.serviceInstaller1});

		}

		#endregion Component Designer generated code
	}
}
