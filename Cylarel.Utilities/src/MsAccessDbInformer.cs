/*
 * Points the OLE DB schema browsing of OleDbInformer at an Access database file through the Jet
 * 4.0 provider. The path constructor builds the connection string by concatenating dbPath into it.
 * The parameterless constructor leaves the connection null, so the fill methods do nothing until
 * connection is set.
 */
using System;
using System.Data.OleDb;
using System.Windows.Forms;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Summary description for MsAccessDbInformer.
	/// </summary>
	public class MsAccessDbInformer : OleDbInformer, IDbInformer
	{
		public MsAccessDbInformer()
		{}
		public MsAccessDbInformer(string dbPath)
		{
			this.connection = new System.Data.OleDb.OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;"+
				@"Password="""";User ID=Admin;Data Source=" + dbPath + ";Mode=Share Deny None;Extended Properties=\"\";Jet OLEDB:System database=\"\";Jet OLEDB:Registry Path=\"\";Jet OLEDB:Database Password=\"\";Jet OLEDB:Engine Type=5;Jet OLEDB:Database Locking Mode=1;Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Global Bulk Transactions=1;Jet OLEDB:New Database Password=\"\";Jet OLEDB:Create System Database=False;Jet OLEDB:Encrypt Database=False;Jet OLEDB:Don't Copy Locale on Compact=False;Jet OLEDB:Compact Without Replica Repair=False;Jet OLEDB:SFP=False");
		}
	}
}
