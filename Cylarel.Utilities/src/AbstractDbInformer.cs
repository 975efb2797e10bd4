/*
 * Fills a combo box with one column's value from every row of a data table, clearing its old items
 * first.
 */
using System.Data;
using System.Windows.Forms;

namespace Cylarel.Utilities
{
	/// <summary>
	/// Summary description for AbstractDbInformer.
	/// </summary>
	public class AbstractDbInformer
	{
		public AbstractDbInformer()
		{
		}

		public void fillComboBoxFromTable(ComboBox cb, System.Data.DataTable table, string columnName)
		{
			System.Collections.IEnumerator rows = table.Rows.GetEnumerator();
			cb.Items.Clear();
			while(rows.MoveNext())
			{
				// Cells are added as raw objects, so a null cell adds a DBNull item.
				cb.Items.Add(((DataRow)rows.Current)[columnName]);
			}
		}
	}
}
