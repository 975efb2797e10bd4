/*
 * Reads a database's version from its Version table and runs SQL statements in a named database,
 * sharing one SqlConnection that is either built from a connection string or passed in. The base
 * class supplies the configuration, and the Version getter switches to the database named by
 * baseSection + ".name" in it. The getter opens the connection only if it is not already open.
 */
using System;
using System.Data.SqlClient;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Summary description for SqlDbVersionManager.
	/// </summary>
	public partial class SqlDbVersionManager:AbstractDbVersionManager
	{
		private SqlConnection connection;

		public SqlDbVersionManager(string asConfigName, string asBaseSection, string asConnectionString): base(asConfigName, asBaseSection)
		{
			connection = new SqlConnection(asConnectionString);
		}
		public SqlDbVersionManager(string asConfigName, string asBaseSection, SqlConnection aoConnection): base(asConfigName, asBaseSection)
		{
			connection = aoConnection;
		}

		public SqlDbVersionManager(XMLResourcesLoader aoConfig, string asBaseSection, string asConnectionString): base(aoConfig, asBaseSection)
		{
			connection = new SqlConnection(asConnectionString);
		}
		public SqlDbVersionManager(XMLResourcesLoader aoConfig, string asBaseSection, SqlConnection aoConnection): base(aoConfig, asBaseSection)
		{
			connection = aoConnection;
		}
		public override System.Version Version
		{
			get
			{
				// Each part stays 0 if the connection is null, the table has no row or that column
				// is NULL; for example, a row (2, 1, NULL, 5) gives version 2.1.0.5.
				int m=0,n=0,o=0,r=0;
				if (connection != null)
				{
					try
					{
						SqlCommand selectVersion = new SqlCommand("Select Major, Minor, Build, Revision From Version", connection);
						if (selectVersion.Connection.State != System.Data.ConnectionState.Open)
						{
							selectVersion.Connection.Open();
						}
						selectVersion.Connection.ChangeDatabase(resources.getProperty(baseSection+".name"));
						SqlDataReader reader = selectVersion.ExecuteReader();
						if (reader.Read())
						{
							if (!reader.IsDBNull(0))
							{
								m = reader.GetInt32(0);
							}
							if (!reader.IsDBNull(1))
							{
								n = reader.GetInt32(1);
							}
							if (!reader.IsDBNull(2))
							{
								o = reader.GetInt32(2);
							}
							if (!reader.IsDBNull(3))
							{
								r = reader.GetInt32(3);
							}
						}
						// The connection stays open after the read; only ExecuteSql closes it.
						reader.Close();
					}
					catch(System.Data.SqlClient.SqlException sqlE)
					{
						// Errors 4060 and 911 are swallowed, so the version falls back to the
						// parts read so far; any other SqlException is rethrown.
						if (sqlE.Number != 4060 && sqlE.Number != 911)
						{
							throw sqlE;
						}
					}
				}
				System.Version result = new System.Version(m, n, o, r);
				return result;
			}
		}
		/// <summary>
		/// Runs one statement in the given database, then always closes the connection.
		/// </summary>
		private void ExecuteSql(string databaseName, string sql)
		{
			SqlCommand createCommand = new SqlCommand(sql, this.connection);
			if (createCommand.Connection.State != System.Data.ConnectionState.Open)
			{
				createCommand.Connection.Open();
			}
			try
			{
				// If switching database fails, the connection is closed here before rethrowing,
				// because the finally block below does not cover this step.
				createCommand.Connection.ChangeDatabase(databaseName);
			}
			catch
			{
				createCommand.Connection.Close();
				throw;
			}
			try
			{
				createCommand.ExecuteNonQuery();
			}
			catch(System.Exception exc)
			{
				// Shows the failing statement and lets the user continue with the script (OK) or
				// stop it (Cancel, rethrows).
				if (System.Windows.Forms.MessageBox.Show("SqlDbVersionManager.ExecuteSql: "+databaseName + "\n" + sql + "\n" + connection.ConnectionString + "\n" + exc.Message + "\nПродолжить выполнение скрипта (OK - Да, Cancel - Нет)?", "Exception!", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Cancel)
				{
					throw exc;
				}
			}
			finally
			{
				// The connection is closed even when the user chooses OK, so the next call or the
				// Version getter reopens it.
				createCommand.Connection.Close();
			}
		}
	}
}
