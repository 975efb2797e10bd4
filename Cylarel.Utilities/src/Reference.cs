/*
 * Sets up a caller's data adapter for one table from an XML config file. The select, insert,
 * update and delete query texts are read through XMLResourcesLoader, together with the column list
 * and each column's type and size, and are turned into commands on the adapter. One public
 * constructor serves SQL Server and one serves OLE DB; both chain to the private constructor that
 * loads the config. Update and delete commands get each column's original value as an Original_
 * parameter, and update also gets the current values. The adapter is changed in place.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Control data by XML config.
	/// </summary>
	public class Reference
	{
		protected XMLResourcesLoader refLoader;
		private string configFileName;
		/// <summary>
		/// Private so that every Reference is built with a connection and adapter; it only loads
		/// the config.
		/// </summary>
		private Reference(string referenceConfigFile)
		{
			configFileName = referenceConfigFile;
			this.refLoader = XMLResourcesLoader.getLoader(referenceConfigFile);
		}
		protected SqlConnection sqlConnection = null;
		protected OleDbConnection oleDbConnection = null;
		private SqlDataAdapter sqlDataAdapter = null;
		private OleDbDataAdapter oleDbDataAdapter = null;

		public Reference(string referenceConfigFile, SqlConnection connection, SqlDataAdapter dataAdapter):this(referenceConfigFile)
		{
			this.sqlConnection = connection;
			this.sqlDataAdapter = dataAdapter;

			SqlCommand selectCommand = new SqlCommand(refLoader.getProperty("query.select"), this.sqlConnection);
			SqlCommand insertCommand = new SqlCommand(refLoader.getProperty("query.insert"), this.sqlConnection);
			SqlCommand updateCommand = new SqlCommand(refLoader.getProperty("query.update"), this.sqlConnection);
			SqlCommand deleteCommand = new SqlCommand(refLoader.getProperty("query.delete"), this.sqlConnection);

			// The column map is copied into a SortedList so that columns are walked in key order
			// rather than the order of the source map.
			SortedList colList = new SortedList(refLoader.getMap("table.columns"));
			foreach(DictionaryEntry de in colList)
			{
				string col = (string)de.Value;
				// The type comes from table.<col>.sqlType, and the size from table.<col>.size,
				// which defaults to 10. The last argument binds the parameter to the DataRow
				// column with the same name.
				insertCommand.Parameters.Add(new SqlParameter("@"+col,
						  SqlUtilities.getSqlDbType(refLoader.getProperty("table."+col+".sqlType")),
						  refLoader.getIntegerValue("table."+col+".size",10),
						  col));
				updateCommand.Parameters.Add(new SqlParameter("@"+col,
						  SqlUtilities.getSqlDbType(refLoader.getProperty("table."+col+".sqlType")),
						  refLoader.getIntegerValue("table."+col+".size",10),
						  col));

				// DataRowVersion.Original makes the parameter carry the value the row had when it
				// was loaded, not its edited value.
				updateCommand.Parameters.Add(new SqlParameter("@Original_"+col,
						  SqlUtilities.getSqlDbType(refLoader.getProperty("table."+col+".sqlType")),
						  refLoader.getIntegerValue("table."+col+".size",10),
						  System.Data.ParameterDirection.Input, false,
						  ((System.Byte)(0)), ((System.Byte)(0)), col,
						  System.Data.DataRowVersion.Original, null));
				deleteCommand.Parameters.Add(new SqlParameter("@Original_"+col,
						  SqlUtilities.getSqlDbType(refLoader.getProperty("table."+col+".sqlType")),
						  refLoader.getIntegerValue("table."+col+".size",10),
						  System.Data.ParameterDirection.Input, false,
						  ((System.Byte)(0)), ((System.Byte)(0)), col,
						  System.Data.DataRowVersion.Original, null));
			}

			// All four commands share the given connection; the adapter opens it as needed when
			// filling or updating.
			this.sqlDataAdapter.SelectCommand = selectCommand;
			this.sqlDataAdapter.InsertCommand = insertCommand;
			this.sqlDataAdapter.UpdateCommand = updateCommand;
			this.sqlDataAdapter.DeleteCommand = deleteCommand;
		}

		public Reference(string referenceConfigFile, OleDbConnection connection, OleDbDataAdapter dataAdapter):this(referenceConfigFile)
		{
			this.oleDbConnection = connection;
			this.oleDbDataAdapter = dataAdapter;
			OleDbCommand selectCommand = new OleDbCommand(refLoader.getProperty("query.select"), this.oleDbConnection);
			// Insert, update and delete are created without text, because their query text is
			// rewritten before it is set.
			OleDbCommand insertCommand = new OleDbCommand();
			insertCommand.Connection = this.oleDbConnection;
			OleDbCommand updateCommand = new OleDbCommand();
			updateCommand.Connection = this.oleDbConnection;
			OleDbCommand deleteCommand = new OleDbCommand();
			deleteCommand.Connection = this.oleDbConnection;
			// OLE DB binds ? placeholders by position, so the config's named @col markers are
			// replaced and the parameters are added in the order the markers must appear.
			string insertCommandText = refLoader.getProperty("query.insert");
			string updateCommandText = refLoader.getProperty("query.update");
			string deleteCommandText = refLoader.getProperty("query.delete");

			SortedList colList = new SortedList(refLoader.getMap("table.columns"));
			foreach(DictionaryEntry de in colList)
			{
				// Replace turns every occurrence of @col into ?, so a column used twice in a query
				// becomes two positional slots.
				insertCommandText = insertCommandText.Replace("@"+de.Value, "?");
				updateCommandText = updateCommandText.Replace("@"+de.Value, "?");
				deleteCommandText = deleteCommandText.Replace("@"+de.Value, "?");
				insertCommand.Parameters.Add(new OleDbParameter((string)de.Value,
						  SqlUtilities.getOleDbType(refLoader.getProperty("table."+de.Value+".sqlType")),
						  refLoader.getIntegerValue("table."+de.Value+".size",10),
						  (string)de.Value));
				updateCommand.Parameters.Add(new OleDbParameter((string)de.Value,
						  SqlUtilities.getOleDbType(refLoader.getProperty("table."+de.Value+".sqlType")),
						  refLoader.getIntegerValue("table."+de.Value+".size",10),
						  (string)de.Value));
			}
			// A second pass adds every Original_ parameter after all the current-value ones. For
			// example, with keys a→Name and b→Id, the update parameters are Name, Id,
			// Original_Name, Original_Id, and the update text's ? marks must follow that order.
			foreach(DictionaryEntry de in colList)
			{
				// This runs after the first loop, so an @Original_ marker is only changed here
				// unless the column's own name starts with Original_.
				updateCommandText = updateCommandText.Replace("@Original_"+de.Value, "?");
				deleteCommandText = deleteCommandText.Replace("@Original_"+de.Value, "?");
				updateCommand.Parameters.Add(new OleDbParameter("Original_"+de.Value,
						  SqlUtilities.getOleDbType(refLoader.getProperty("table."+de.Value+".sqlType")),
						  refLoader.getIntegerValue("table."+de.Value+".size",10),
						  System.Data.ParameterDirection.Input, false,
						  ((System.Byte)(0)), ((System.Byte)(0)), (string)de.Value,
						  System.Data.DataRowVersion.Original, null));
				deleteCommand.Parameters.Add(new OleDbParameter("Original_"+de.Value,
						  SqlUtilities.getOleDbType(refLoader.getProperty("table."+de.Value+".sqlType")),
						  refLoader.getIntegerValue("table."+de.Value+".size",10),
						  System.Data.ParameterDirection.Input, false,
						  ((System.Byte)(0)), ((System.Byte)(0)), (string)de.Value,
						  System.Data.DataRowVersion.Original, null));
			}
			// The text is assigned only after every marker has become ?.
			insertCommand.CommandText = insertCommandText;
			updateCommand.CommandText = updateCommandText;
			deleteCommand.CommandText = deleteCommandText;

			this.oleDbDataAdapter.SelectCommand = selectCommand;
			this.oleDbDataAdapter.InsertCommand = insertCommand;
			this.oleDbDataAdapter.UpdateCommand = updateCommand;
			this.oleDbDataAdapter.DeleteCommand = deleteCommand;
		}


	}
}
