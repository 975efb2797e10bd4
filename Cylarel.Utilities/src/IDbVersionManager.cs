using System;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Description résumée de IDbVersionManager.
	/// </summary>
	public interface IDbVersionManager
	{
		/// <summary>
		/// This is the version currently installed in the database.
		/// </summary>
		Version Version {get;}
		void Install(Version aoVersion);
		void Upgrade(Version aoVersion);
	}
}
