/*
 * Base for classes that install or upgrade a database to a target version. A caller sets Mode and
 * ProcessVersion, and optionally ShowInfoControl, then calls Process, which passes the version to
 * the subclass's Install or Upgrade. Settings come from an XMLResourcesLoader, either looked up by
 * config name or passed in, along with a base section name for subclasses to use.
 */
using System;
using System.Windows.Forms;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Summary description for AbstractDbVersionManager.
	/// </summary>
	public abstract class AbstractDbVersionManager: IDbVersionManager
	{
		public const int INSTALL	= 0;
		public const int UPGRADE	= 1;

		protected XMLResourcesLoader resources;
		protected string baseSection;
		protected System.Version newVersion;
		protected Control showInfoControl;
		protected int mode;

		public abstract System.Version Version{get;}
		public abstract void Install(System.Version aoVersion);
		public abstract void Upgrade(System.Version aoVersion);

		public AbstractDbVersionManager(string asConfigName, string asBaseSection)
		{
			baseSection = asBaseSection;
			resources = XMLResourcesLoader.getLoader(asConfigName);
		}

		public AbstractDbVersionManager(XMLResourcesLoader aoConfig, string asBaseSection)
		{
			baseSection = asBaseSection;
			resources = aoConfig;
		}
		public void Process()
		{
			// With no target version set, Process does nothing.
			if (newVersion != null)
			{
				// mode starts at 0, so an unset Mode means INSTALL; any value other than 0 runs
				// Upgrade.
				if (this.Mode == AbstractDbVersionManager.INSTALL)
				{
					this.Install(newVersion);
				}
				else
				{
					this.Upgrade(newVersion);
				}
			}
		}

		public int Mode
		{
			get{return mode;}
			set{mode = value;}
		}

		public System.Version ProcessVersion
		{
			get{return newVersion;}
			set{newVersion = value;}
		}

		public Control ShowInfoControl
		{
			get{return showInfoControl;}
			set{showInfoControl = value;}
		}
	}
}
