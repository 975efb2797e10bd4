/*
 * Contract for filling Windows Forms combo boxes with catalogs, schemas and tables, and a data
 * grid with one table's columns.
 */
using System.Windows.Forms;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Description résumée de IDbInformer.
	/// </summary>
	public interface IDbInformer
	{
		void fillCatalogsList(ComboBox cb);
		void fillSchemasList(ComboBox cb, string catalog);
		void fillTablesList(ComboBox cb, string catalog, string schema);
		void fillColumnsDataGrid(DataGrid dg, string catalog, string schema, string table);
	}
}
