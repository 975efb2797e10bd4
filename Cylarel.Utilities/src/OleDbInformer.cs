/*
 * Reads database metadata from OLE DB schema tables and shows it in Windows Forms controls:
 * catalogs, schemas and tables as combo box items, and columns in a data grid. Each method opens
 * the shared connection and runs one GetOleDbSchemaTable query with positional restrictions. It
 * then passes the result to fillComboBoxFromTable or binds it to the grid, and closes the
 * connection in finally. The connection must be closed before any call, because opening an already
 * open connection throws. With no connection, the methods return without touching the control.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Summary description for OleDbInformer.
	/// </summary>
	public class OleDbInformer : AbstractDbInformer, IDbInformer
	{
		/// <summary>
		/// Public field behind the connection property; both read and write the same reference.
		/// </summary>
		public OleDbConnection dbConnection;

		public OleDbInformer()
		{}
		public OleDbInformer(OleDbConnection dbCon)
		{
			this.connection = dbCon;
		}

		public System.Data.OleDb.OleDbConnection connection
		{
			get{return dbConnection;}
			set{dbConnection = value;}
		}
		public void fillCatalogsList(ComboBox cb)
		{
			if (this.dbConnection != null)
			{
				// Open is outside the try, so if it fails, the finally block's Close does not run
				// and the exception reaches the caller.
				dbConnection.Open();
				try
				{
					OleDbConnection conn = dbConnection;
					Guid          schema = OleDbSchemaGuid.Catalogs;
					// A single null restriction leaves the catalog unfiltered, so all catalogs are
					// listed.
					object[]      restrictions = new object[1];
					DataTable     table = conn.GetOleDbSchemaTable(schema, restrictions);
					// Load the combo box with column name (string) objects.
					this.fillComboBoxFromTable(cb, table, "CATALOG_NAME");
				}
				catch(ArgumentException)
				{
					// Table name or DB-connection error.
					cb.Items.Clear();
				}
				finally
				{
					dbConnection.Close();
				}
			}
		}
		public void fillSchemasList(ComboBox cb, string catalog)
		{
			if (this.dbConnection != null)
			{
				dbConnection.Open();
				try
				{
					OleDbConnection conn = dbConnection;
					Guid          schema = OleDbSchemaGuid.Schemata;
					// Schemata restrictions are catalog, schema name and owner in that order; only
					// the catalog is set, and a null catalog lists schemas from all catalogs.
					object[]      restrictions = new object[3];
					restrictions[0] = catalog;
					DataTable     table = conn.GetOleDbSchemaTable(schema, restrictions);
					// Load the combo box with column name (string) objects.
					this.fillComboBoxFromTable(cb, table, "SCHEMA_NAME");
				}
				catch(ArgumentException)
				{
					// Table name or DB-connection error.
					cb.Items.Clear();
				}
				finally
				{
					dbConnection.Close();
				}
			}
		}
		public void fillTablesList(ComboBox cb, string catalog, string schema)
		{
			if (this.dbConnection != null)
			{
				dbConnection.Open();
				try
				{
					OleDbConnection conn = dbConnection;
					Guid          schem = OleDbSchemaGuid.Tables;
					// Tables restrictions are catalog, schema, table name and table type; the name
					// stays null, and the type TABLE keeps views and system tables out.
					object[]      restrictions = new object[4];
					restrictions[0] = catalog;
					restrictions[1] = schema;
					restrictions[3] = "TABLE";
					DataTable     table = conn.GetOleDbSchemaTable(schem, restrictions);
					// Load the combo box with column name (string) objects.
					this.fillComboBoxFromTable(cb, table, "TABLE_NAME");
				}
				catch(ArgumentException)
				{
					// Table name or DB-connection error.
					cb.Items.Clear();
				}
				finally
				{
					dbConnection.Close();
				}
			}
		}
		public void fillColumnsDataGrid(DataGrid dg, string catalog, string schema, string table)
		{
			if (this.dbConnection != null)
			{
				dbConnection.Open();
				try
				{
					OleDbConnection conn = dbConnection;
					Guid          schem = OleDbSchemaGuid.Columns;
					object[]      restrictions = new object[4];
					restrictions[0] = catalog;
					restrictions[1] = schema;
					restrictions[2] = table;
					DataTable     dtable = conn.GetOleDbSchemaTable(schem, restrictions);
					// Show the column names in the data grid.
					DataGridTableStyle tableStyle = new DataGridTableStyle();
					// A grid style applies only when its MappingName equals the bound table's
					// name, so the name is taken from the schema table itself.
					tableStyle.MappingName = dtable.TableName;
					tableStyle.GridColumnStyles.Clear();

					DataGridTextBoxColumn colCOLUMN_NAME = new DataGridTextBoxColumn();
					colCOLUMN_NAME.MappingName = "COLUMN_NAME";
					colCOLUMN_NAME.Width = 280;
					tableStyle.GridColumnStyles.Add(colCOLUMN_NAME);

					// Old styles are removed so that only this style, with its single COLUMN_NAME
					// column, is shown.
					dg.TableStyles.Clear();
					dg.TableStyles.Add(tableStyle);
					dg.DataSource = dtable;
				}
				catch(ArgumentException)
				{
					// Table name or DB-connection error.
				}
				finally
				{
					// On ArgumentException the grid keeps whatever data source it had before.
					dbConnection.Close();
				}
			}
		}
	}
}
