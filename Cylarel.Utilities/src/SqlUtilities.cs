/*
 * Generates the next fixed-width hexadecimal code for a column, converts between type names and
 * ADO.NET provider type enums, and copies rows from one database command into another. Each copy
 * reads the source rows and, per row, fills the destination from a resource map loaded through
 * XMLResourcesLoader, whose values are "kind:payload": kind "value" supplies a literal and any
 * other kind names a source column. Each code generator finds the current highest code and passes
 * it to the string overload, which does the increment. The copies open closed connections
 * themselves and close the destination connection when done, leaving the source connection open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Collections;

namespace Cylarel.Utilities
{
	public class SqlUtilities
	{
		public SqlUtilities()
		{
		}
		/// <summary>
		/// The table and column names are placed into the SQL text as given, so they must already
		/// be usable identifiers.
		/// </summary>
		public static string getNewCode(SqlConnection sqlConnection, string tableName, string columnName, int length)
		{
			SqlCommand myCmd = new SqlCommand("Select Max(" + columnName + ") As maxCode From " + tableName, sqlConnection);
			return getNewCode(myCmd, "maxCode", length);
		}
		public static string getNewCode(OleDbConnection oleDbConnection, string tableName, string columnName, int length)
		{
			OleDbCommand myCmd = new OleDbCommand("Select Max(" + columnName + ") As maxCode From " + tableName, oleDbConnection);
			return getNewCode(myCmd, "maxCode", length);
		}
		/// <summary>
		/// Opens the connection if needed and leaves it open. Only the first row is read; with no
		/// row or a NULL maximum (an empty table) the search starts from "0", so the first code is
		/// 1 padded to length, e.g. "0001" for length 4. The column must hold strings, since the
		/// value is cast to string. The maximum follows the column's own string ordering, so it is
		/// the numerically largest code only while stored codes sort like numbers, as equal-width
		/// codes do.
		/// </summary>
		public static string getNewCode(SqlCommand sqlCmd, string columnName, int length)
		{
			if (sqlCmd.Connection.State != ConnectionState.Open)
			{
				sqlCmd.Connection.Open();
			}
			SqlDataReader drMaxCode = sqlCmd.ExecuteReader();
			string lastCode = "0";
			if (drMaxCode.Read())
				if (! drMaxCode.IsDBNull(drMaxCode.GetOrdinal(columnName)))
					lastCode = (string) drMaxCode[columnName];
			drMaxCode.Close();
			return getNewCode(lastCode, length);
		}
		/// <summary>
		/// Same steps as the SqlCommand overload, through an OLE DB reader.
		/// </summary>
		public static string getNewCode(OleDbCommand oleCmd, string columnName, int length)
		{
			if (oleCmd.Connection.State != ConnectionState.Open)
			{
				oleCmd.Connection.Open();
			}
			OleDbDataReader drMaxCode = oleCmd.ExecuteReader();
			string lastCode = "0";
			if (drMaxCode.Read())
				if (! drMaxCode.IsDBNull(drMaxCode.GetOrdinal(columnName)))
					lastCode = (string) drMaxCode[columnName];
			drMaxCode.Close();
			return getNewCode(lastCode, length);
		}
		/// <summary>
		/// Works on rows already loaded in memory instead of querying: sorting by the column in
		/// descending order puts the highest code in the first row. An empty table gives "0", so
		/// the next code is 1.
		/// </summary>
		public static string getNewCode(DataSet dataSet, string tableName, string columnName, int length)
		{
			DataRow[] maxRows = dataSet.Tables[tableName].Select("", columnName + " DESC");
			string lastCode = "0";
			if (maxRows.Length > 0)
			{
				lastCode = (string) maxRows[0][columnName];
			}
			return getNewCode(lastCode, length);
		}
		/// <summary>
		/// Parses lastCode as hexadecimal, adds one and formats the result as uppercase hexadecimal
		/// with at least length digits, zero-padded. Example: "00FF" with length 4 is 255, becomes
		/// 256 and returns "0100"; "9" gives "000A". A result needing more digits than length comes
		/// back longer, not cut. Text that is not hexadecimal makes long.Parse throw.
		/// </summary>
		public static string getNewCode(string lastCode, int length)
		{
			string newCode;
			long lCode;

			lCode = long.Parse(lastCode, System.Globalization.NumberStyles.HexNumber);
			lCode++;
			newCode = lCode.ToString("X" + length.ToString());
			return newCode;
		}
		/// <summary>
		/// Matches the name exactly and case-sensitively; any name not listed, null included, falls
		/// back to VarChar.
		/// </summary>
		public static SqlDbType getSqlDbType(string typeName)
		{
			SqlDbType type = SqlDbType.VarChar;
			switch (typeName)
			{
				case "BigInt" :
					type = SqlDbType.BigInt;
					break;
				case "Binary" :
					type = SqlDbType.Binary;
					break;
				case "Bit" :
					type = SqlDbType.Bit;
					break;
				case "Char" :
					type = SqlDbType.Char;
					break;
				case "DateTime" :
					type = SqlDbType.DateTime;
					break;
				case "Decimal" :
					type = SqlDbType.Decimal;
					break;
				case "Float" :
					type = SqlDbType.Float;
					break;
				case "Image" :
					type = SqlDbType.Image;
					break;
				case "Int" :
					type = SqlDbType.Int;
					break;
				case "Money" :
					type = SqlDbType.Money;
					break;
				case "NChar" :
					type = SqlDbType.NChar;
					break;
				case "NText" :
					type = SqlDbType.NText;
					break;
				case "NVarChar" :
					type = SqlDbType.NVarChar;
					break;
				case "Real" :
					type = SqlDbType.Real;
					break;
				case "SmallDateTime" :
					type = SqlDbType.SmallDateTime;
					break;
				case "SmallInt" :
					type = SqlDbType.SmallInt;
					break;
				case "SmallMoney" :
					type = SqlDbType.SmallMoney;
					break;
				case "Text" :
					type = SqlDbType.Text;
					break;
				case "Timestamp" :
					type = SqlDbType.Timestamp;
					break;
				case "TinyInt" :
					type = SqlDbType.TinyInt;
					break;
				case "UniqueIdentifier" :
					type = SqlDbType.UniqueIdentifier;
					break;
				case "VarBinary" :
					type = SqlDbType.VarBinary;
					break;
				case "VarChar" :
					type = SqlDbType.VarChar;
					break;
				case "Variant" :
					type = SqlDbType.Variant;
					break;
			}
			return type;
		}
		/// <summary>
		/// Reverse of the string overload for the same names, so listed types round-trip; any other
		/// SqlDbType value comes back as "VarChar".
		/// </summary>
		public static string getSqlDbType(SqlDbType dbType)
		{
			string typeName = "VarChar";
			switch (dbType)
			{
				case SqlDbType.BigInt :
					typeName = "BigInt";
					break;
				case SqlDbType.Binary :
					typeName = "Binary";
					break;
				case SqlDbType.Bit :
					typeName = "Bit";
					break;
				case SqlDbType.Char :
					typeName = "Char";
					break;
				case SqlDbType.DateTime :
					typeName = "DateTime";
					break;
				case SqlDbType.Decimal :
					typeName = "Decimal";
					break;
				case SqlDbType.Float :
					typeName = "Float";
					break;
				case SqlDbType.Image :
					typeName = "Image";
					break;
				case SqlDbType.Int :
					typeName = "Int";
					break;
				case SqlDbType.Money :
					typeName = "Money";
					break;
				case SqlDbType.NChar :
					typeName = "NChar";
					break;
				case SqlDbType.NText :
					typeName = "NText";
					break;
				case SqlDbType.NVarChar :
					typeName = "NVarChar";
					break;
				case SqlDbType.Real :
					typeName = "Real";
					break;
				case SqlDbType.SmallDateTime :
					typeName = "SmallDateTime";
					break;
				case SqlDbType.SmallInt :
					typeName = "SmallInt";
					break;
				case SqlDbType.SmallMoney :
					typeName = "SmallMoney";
					break;
				case SqlDbType.Text :
					typeName = "Text";
					break;
				case SqlDbType.Timestamp :
					typeName = "Timestamp";
					break;
				case SqlDbType.TinyInt :
					typeName = "TinyInt";
					break;
				case SqlDbType.UniqueIdentifier :
					typeName = "UniqueIdentifier";
					break;
				case SqlDbType.VarBinary :
					typeName = "VarBinary";
					break;
				case SqlDbType.VarChar :
					typeName = "VarChar";
					break;
				case SqlDbType.Variant :
					typeName = "Variant";
					break;
			}
			return typeName;
		}

		/// <summary>
		/// Same scheme for OLE DB, with VarChar for unlisted names; the accepted set differs from
		/// the SQL Server one, adding names such as Boolean, Currency, Date, Double, Integer,
		/// Numeric and Single.
		/// </summary>
		public static OleDbType getOleDbType(string typeName)
		{
			OleDbType type = OleDbType.VarChar;
			switch (typeName)
			{
				case "BigInt" :
					type = OleDbType.BigInt;
					break;
				case "Binary" :
					type = OleDbType.Binary;
					break;
				case "Boolean" :
					type = OleDbType.Boolean;
					break;
				case "Char" :
					type = OleDbType.Char;
					break;
				case "Currency" :
					type = OleDbType.Currency;
					break;
				case "Date" :
					type = OleDbType.Date;
					break;
				case "Decimal" :
					type = OleDbType.Decimal;
					break;
				case "Double" :
					type = OleDbType.Double;
					break;
				case "Integer" :
					type = OleDbType.Integer;
					break;
				case "Numeric" :
					type = OleDbType.Numeric;
					break;
				case "Single" :
					type = OleDbType.Single;
					break;
				case "SmallInt" :
					type = OleDbType.SmallInt;
					break;
				case "TinyInt" :
					type = OleDbType.TinyInt;
					break;
				case "VarBinary" :
					type = OleDbType.VarBinary;
					break;
				case "VarChar" :
					type = OleDbType.VarChar;
					break;
				case "Variant" :
					type = OleDbType.Variant;
					break;
			}
			return type;
		}

		/// <summary>
		/// TypeName devuelve uno de los nombres de la lista
		/// BigInt, Binary, Boolean, Char, Currency, Date, Decimal, Double, 
		/// Integer, Numeric, Single, SmallInt, TinyInt, VarBinary, VarChar, Variant
		/// </summary>
		public static string getOleDbType(OleDbType dbType)
		{
			// Any OleDbType outside the listed names is reported as "VarChar".
			string typeName = "VarChar";
			switch (dbType)
			{
				case OleDbType.BigInt :
					typeName = "BigInt";
					break;
				case OleDbType.Binary :
					typeName = "Binary";
					break;
				case OleDbType.Boolean :
					typeName = "Boolean";
					break;
				case OleDbType.Char :
					typeName = "Char";
					break;
				case OleDbType.Currency :
					typeName = "Currency";
					break;
				case OleDbType.Date :
					typeName = "Date";
					break;
				case OleDbType.Decimal :
					typeName = "Decimal";
					break;
				case OleDbType.Double :
					typeName = "Double";
					break;
				case OleDbType.Integer :
					typeName = "Integer";
					break;
				case OleDbType.Numeric :
					typeName = "Numeric";
					break;
				case OleDbType.Single :
					typeName = "Single";
					break;
				case OleDbType.SmallInt :
					typeName = "SmallInt";
					break;
				case OleDbType.TinyInt :
					typeName = "TinyInt";
					break;
				case OleDbType.VarBinary :
					typeName = "VarBinary";
					break;
				case OleDbType.VarChar :
					typeName = "VarChar";
					break;
				case OleDbType.Variant :
					typeName = "Variant";
					break;
			}
			return typeName;
		}
		/// <summary>
		/// The copies into ODBC destinations use this to type each key from its sqlType property.
		/// Unlisted names such as Float, Money or Variant become VarChar, which those copies also
		/// take as the cue to quote literals and to turn commas into dots in column text.
		/// </summary>
		static OdbcType getOdbcDbType(string typeName)
		{
			OdbcType type = OdbcType.VarChar;
			switch (typeName)
			{
				case "BigInt" :
					type = OdbcType.BigInt;
					break;
				case "Binary" :
					type = OdbcType.Binary;
					break;
				case "Bit" :
					type = OdbcType.Bit;
					break;
				case "Char" :
					type = OdbcType.Char;
					break;
				case "DateTime" :
					type = OdbcType.DateTime;
					break;
				case "Decimal" :
					type = OdbcType.Decimal;
					break;
				case "Image" :
					type = OdbcType.Image;
					break;
				case "Int" :
					type = OdbcType.Int;
					break;
				case "NChar" :
					type = OdbcType.NChar;
					break;
				case "NText" :
					type = OdbcType.NText;
					break;
				case "NVarChar" :
					type = OdbcType.NVarChar;
					break;
				case "Real" :
					type = OdbcType.Real;
					break;
				case "SmallDateTime" :
					type = OdbcType.SmallDateTime;
					break;
				case "SmallInt" :
					type = OdbcType.SmallInt;
					break;
				case "Text" :
					type = OdbcType.Text;
					break;
				case "Timestamp" :
					type = OdbcType.Timestamp;
					break;
				case "TinyInt" :
					type = OdbcType.TinyInt;
					break;
				case "UniqueIdentifier" :
					type = OdbcType.UniqueIdentifier;
					break;
				case "VarBinary" :
					type = OdbcType.VarBinary;
					break;
				case "VarChar" :
					type = OdbcType.VarChar;
					break;
			}
			return type;
		}

		private static string bindOdbcValue(string commandText, string baseCommandText, string key, OdbcType type, object value, SortedList markers)
		{
			string token = "@" + key + ",";
			string marker = "?,";
			if (baseCommandText.IndexOf(token) < 0)
			{
				token = "@" + key + ")";
				marker = "?)";
			}
			int index = baseCommandText.IndexOf(token);
			while (index >= 0)
			{
				OdbcParameter parameter = new OdbcParameter("@" + key, type);
				parameter.Value = value;
				markers.Add(index, parameter);
				index = baseCommandText.IndexOf(token, index + token.Length);
			}
			return commandText.Replace(token, marker);
		}

		/// <summary>
		/// Sizes the bar to rowCount and picks a step that grows with the count, so large copies
		/// move the bar less often. Example: 2500 rows fall in the 1000 to 4999 band, giving step
		/// 100; the progress copy then advances once every 100 rows, 25 times in all. Zero rows
		/// give maximum 0 and step 1.
		/// </summary>
		public static void initProgressBar(ProgressBar progress, int rowCount)
		{
			progress.Minimum = 0;
			progress.Maximum = rowCount;
			if (rowCount >= 10000)
			{
				progress.Step = 300;
			}
			else if (rowCount >= 5000)
			{
				progress.Step = 200;
			}
			else if (rowCount >= 1000)
			{
				progress.Step = 100;
			}
			else if (rowCount >= 500)
			{
				progress.Step = 50;
			}
			else if (rowCount >= 100)
			{
				progress.Step = 10;
			}
			else
			{
				progress.Step = 1;
			}
			progress.Value = 0;
		}

		public static void copyData(SqlCommand source, OdbcCommand destination, XMLResourcesLoader resources, string copyBaseKey)
		{
			if (source.Connection.State != ConnectionState.Open)
			{
				source.Connection.Open();
			}
			destination.Parameters.Clear();
			if (destination.Connection.State != ConnectionState.Open)
			{
				destination.Connection.Open();
			}
			Hashtable parameters = resources.getMap(copyBaseKey + ".dataBaseMap");
			// Kept as the per-row template because destination.CommandText is overwritten with
			// each row's rewritten text; after any row has been copied it holds the last row's
			// text, not this template.
			string baseCommandText = destination.CommandText;
			SqlDataReader reader = source.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					string commandText = baseCommandText;
					SortedList markers = new SortedList();
					// Hashtable order is not defined; that does not matter because parameters are
					// later ordered by placeholder position.
					IDictionaryEnumerator enumerator = parameters.GetEnumerator();
					while (enumerator.MoveNext())
					{
						// A map value without ":" makes IndexOf return -1, and Substring then
						// throws.
						string fieldType = ((string) (enumerator.Value)).Substring(0, ((string) (enumerator.Value)).IndexOf(":"));
						string paramValue;
						// The type name is read from the property copyBaseKey.key.sqlType, e.g.
						// "copy.price.sqlType" for base "copy" and key "price".
						OdbcType odbcType = getOdbcDbType(resources.getProperty(copyBaseKey + "." + enumerator.Key + ".sqlType"));
						if (fieldType == "value")
						{
							// VarChar literals are wrapped in single quotes; other types are
							// inserted bare, so "value:12" becomes 12.
							if (odbcType == OdbcType.VarChar)
							{
								paramValue = "'" + ((string) (enumerator.Value)).Substring( ((string) (enumerator.Value)).IndexOf(":") + 1 ) + "'";
							}
							else
							{
								paramValue = ((string) (enumerator.Value)).Substring( ((string) (enumerator.Value)).IndexOf(":") + 1 );
							}
							// Replaces every "@key," occurrence, or when there is none every
							// "@key)" one, the same forms bindOdbcValue binds.
							if (commandText.IndexOf("@" + (string) (enumerator.Key) + ",") >= 0)
							{
								commandText = commandText.Replace("@" + (string) (enumerator.Key) + ",", paramValue + ",");
							}
							else if (commandText.IndexOf("@" + (string) (enumerator.Key) + ")") >= 0)
							{
								commandText = commandText.Replace("@" + (string) (enumerator.Key) + ")", paramValue + ")");
							}
						}
						else
						{
							string column = ((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 );
							object columnValue;
							if (odbcType == OdbcType.VarChar)
							{
								// VarChar columns go as text with each comma turned into a dot,
								// e.g. 3,5 becomes 3.5; a NULL column becomes an empty string.
								columnValue = reader[column].ToString().Replace( ",", "." );
							}
							else
							{
								// Other types pass the reader value through unchanged, DBNull
								// included.
								columnValue = reader[column];
							}
							commandText = bindOdbcValue(commandText, baseCommandText, (string) (enumerator.Key), odbcType, columnValue, markers);
						}
					}
					// Cleared on every row because markers is rebuilt for each row.
					destination.Parameters.Clear();
					foreach (OdbcParameter parameter in markers.Values)
					{
						destination.Parameters.Add(parameter);
					}
					destination.CommandText = commandText;
					destination.ExecuteNonQuery();
				}
			}
			finally
			{
				// Runs on success or failure; only the destination connection is closed.
				reader.Close();
				destination.Connection.Close();
			}
		}

		/// <summary>
		/// Same per-row rewrite as the SqlCommand-source overload, reading through OLE DB; unlike
		/// it, a NULL in a non-VarChar column is bound as 0.
		/// </summary>
		public static void copyData(OleDbCommand source, OdbcCommand destination, XMLResourcesLoader resources, string copyBaseKey)
		{
			if (source.Connection.State != ConnectionState.Open)
			{
				source.Connection.Open();
			}
			destination.Parameters.Clear();
			if (destination.Connection.State != ConnectionState.Open)
			{
				destination.Connection.Open();
			}
			Hashtable parameters = resources.getMap(copyBaseKey + ".dataBaseMap");
			string baseCommandText = destination.CommandText;
			OleDbDataReader reader = source.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					string commandText = baseCommandText;
					SortedList markers = new SortedList();
					IDictionaryEnumerator enumerator = parameters.GetEnumerator();
					while (enumerator.MoveNext())
					{
						string fieldType = ((string) (enumerator.Value)).Substring(0, ((string) (enumerator.Value)).IndexOf(":"));
						string paramValue;
						string namedColumn;
						OdbcType odbcType = getOdbcDbType(resources.getProperty(copyBaseKey + "." + enumerator.Key + ".sqlType"));
						if (fieldType == "value")
						{
							if (odbcType == OdbcType.VarChar)
							{
								paramValue = "'" + ((string) (enumerator.Value)).Substring( ((string) (enumerator.Value)).IndexOf(":") + 1 ) + "'";
							}
							else
							{
								paramValue = ((string) (enumerator.Value)).Substring( ((string) (enumerator.Value)).IndexOf(":") + 1 );
							}
							if (commandText.IndexOf("@" + (string) (enumerator.Key) + ",") >= 0)
							{
								commandText = commandText.Replace("@" + (string) (enumerator.Key) + ",", paramValue + ",");
							}
							else if (commandText.IndexOf("@" + (string) (enumerator.Key) + ")") >= 0)
							{
								commandText = commandText.Replace("@" + (string) (enumerator.Key) + ")", paramValue + ")");
							}
						}
						else
						{
							namedColumn = ((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 );
							object columnValue;
							if (odbcType == OdbcType.VarChar)
							{
								columnValue = reader[namedColumn].ToString().Replace( ",", "." );
							}
							else if (reader.IsDBNull(reader.GetOrdinal(namedColumn)))
							{
								columnValue = 0;
							}
							else
							{
								columnValue = reader[namedColumn];
							}
							commandText = bindOdbcValue(commandText, baseCommandText, (string) (enumerator.Key), odbcType, columnValue, markers);
						}
					}
					destination.Parameters.Clear();
					foreach (OdbcParameter parameter in markers.Values)
					{
						destination.Parameters.Add(parameter);
					}
					destination.CommandText = commandText;
					try
					{
						destination.ExecuteNonQuery();
					}
					catch (Exception)
					{
						throw;
					}
				}
			}
			finally
			{
				reader.Close();
				destination.Connection.Close();
			}
		}

		/// <summary>
		/// The destination's parameters must already exist, named exactly like the map keys with no
		/// "@" prefix; the command text is not rewritten and every value is assigned as a string.
		/// </summary>
		public static void copyData(OdbcCommand source, OleDbCommand destination, XMLResourcesLoader resources, string copyBaseKey)
		{
			if (source.Connection.State != ConnectionState.Open)
			{
				source.Connection.Open();
			}
			if (destination.Connection.State != ConnectionState.Open)
			{
				destination.Connection.Open();
			}
			Hashtable parameters = resources.getMap(copyBaseKey + ".dataBaseMap");
			try
			{
				OdbcDataReader reader = source.ExecuteReader();
				try
				{
					while (reader.Read())
					{
						IDictionaryEnumerator enumerator = parameters.GetEnumerator();
						while (enumerator.MoveNext())
						{
							string fieldType = ((string) (enumerator.Value)).Substring(0, ((string) (enumerator.Value)).IndexOf(":"));
							string paramValue;
							if (fieldType == "value")
							{
								paramValue = ((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 );
							}
							else
							{
								paramValue = reader[((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 )].ToString();
							}

							// A NULL column yields "" through ToString; an Int32 parameter gets
							// "0" instead, while other types keep "". A key with no matching
							// parameter makes the indexer throw.
							if (destination.Parameters[(string) (enumerator.Key)].DbType == System.Data.DbType.Int32 && paramValue == "")
							{
								paramValue = "0";
							}
							destination.Parameters[(string) (enumerator.Key)].Value = paramValue;
						}
						try
						{
							destination.ExecuteNonQuery();
						}
						catch (Exception)
						{
							throw;
						}
					}
				}
				finally
				{
					// Closes the destination connection after the last row or on error; the source
					// connection stays open.
					reader.Close();
					destination.Connection.Close();
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// The destination must have parameters named "@" plus each key; every value is assigned as
		/// a string, with NULL becoming "". When a progress bar is given, a count query sizes it
		/// first and the bar advances every Step rows.
		/// </summary>
		public static void copyData(OleDbCommand source, SqlCommand destination, XMLResourcesLoader resources, string copyBaseKey, ProgressBar progress)
		{
			if (source.Connection.State != ConnectionState.Open)
			{
				source.Connection.Open();
			}
			if (destination.Connection.State != ConnectionState.Open)
			{
				destination.Connection.Open();
			}
			Hashtable parameters = resources.getMap(copyBaseKey + ".dataBaseMap");
			if (progress != null)
			{
				// Calculo del número de filas de la Consulta
				string fromCommand = source.CommandText.Substring( source.CommandText.ToUpper().IndexOf("FROM") );
				// The count text runs from the first FROM, found case-insensitively, up to any
				// ORDER. Example: "SELECT a FROM t WHERE x=1 ORDER BY a" gives "Select count(*)
				// FROM t WHERE x=1 ". The source text must contain FROM, or Substring gets -1 and
				// throws.
				int orderByIndex = fromCommand.ToUpper().IndexOf("ORDER");
				fromCommand = fromCommand.Substring(0, orderByIndex >= 0 ? orderByIndex : fromCommand.Length);
				string countCommand = "Select count(*) " + fromCommand;
				OleDbCommand myCountCmd = new OleDbCommand(countCommand, source.Connection);
				// The scalar is unboxed straight to int, so the provider must return the count as
				// an Int32.
				int rowCount = (int) myCountCmd.ExecuteScalar();
				initProgressBar(progress, rowCount);
			}

			OleDbDataReader reader = source.ExecuteReader();
			int dataCount = 0;
			try
			{
				while (reader.Read())
				{
					dataCount++;
					IDictionaryEnumerator enumerator = parameters.GetEnumerator();
					while (enumerator.MoveNext())
					{
						string fieldType = ((string) (enumerator.Value)).Substring(0, ((string) (enumerator.Value)).IndexOf(":"));
						string paramValue;
						if (fieldType == "value")
						{
							paramValue = ((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 );
						}
						else
						{
							paramValue = reader[((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 )].ToString();
						}

						destination.Parameters["@" + (string) (enumerator.Key)].Value = paramValue;
					}
					try
					{
						destination.ExecuteNonQuery();
					}
					catch(Exception)
					{
						throw;
					}
					// Advances once every Step rows; DoEvents lets pending window messages, such
					// as repaints, run during the loop.
					if (progress != null && (dataCount % progress.Step) == 0)
					{
						progress.PerformStep();
						System.Windows.Forms.Application.DoEvents();
					}
				}
			}
			finally
			{
				reader.Close();
				destination.Connection.Close();
			}
		}
		/// <summary>
		/// Passing null skips the count query and all progress updates.
		/// </summary>
		public static void copyData(OleDbCommand source, SqlCommand destination, XMLResourcesLoader resources, string copyBaseKey)
		{
			copyData(source, destination, resources, copyBaseKey, null);
		}

		/// <summary>
		/// Same as the OLE DB-source copy into SQL Server, reading through ODBC and without
		/// progress reporting; parameters are looked up as "@" plus the key.
		/// </summary>
		public static void copyData(OdbcCommand source, SqlCommand destination, XMLResourcesLoader resources, string copyBaseKey)
		{
			if (source.Connection.State != ConnectionState.Open)
			{
				source.Connection.Open();
			}
			if (destination.Connection.State != ConnectionState.Open)
			{
				destination.Connection.Open();
			}
			Hashtable parameters = resources.getMap(copyBaseKey + ".dataBaseMap");
			OdbcDataReader reader = source.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					IDictionaryEnumerator enumerator = parameters.GetEnumerator();
					while (enumerator.MoveNext())
					{
						string fieldType = ((string) (enumerator.Value)).Substring(0, ((string) (enumerator.Value)).IndexOf(":"));
						string paramValue;
						if (fieldType == "value")
						{
							paramValue = ((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 );
						}
						else
						{
							paramValue = reader[((string) (enumerator.Value)).Substring(((string) (enumerator.Value)).IndexOf(":") + 1 )].ToString();
						}

						destination.Parameters["@" + (string) (enumerator.Key)].Value = paramValue;
					}
					try
					{
						destination.ExecuteNonQuery();
					}
					catch
					{
						throw;
					}
				}
			}
			finally
			{
				reader.Close();
				destination.Connection.Close();
			}
		}	
	}

}
