/*
 * Rebuilds a grid's column styles by copying them out, clearing and re-adding them around a new
 * column, and adds type-ahead selection to a ComboBox.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Cylarel.Utilities
{
	public class WinUtilities
	{
		public WinUtilities()
		{
		}
		/// <summary>
		/// Position runs from 0 to the column count; e.g. A,B,C with X at 1 gives A,X,B,C.
		/// </summary>
		public static void InsertColumn(DataGridTableStyle tableStyle, DataGridColumnStyle column, int position)
		{
			DataGridColumnStyle[] columns = new DataGridColumnStyle[tableStyle.GridColumnStyles.Count];
			tableStyle.GridColumnStyles.CopyTo(columns, 0);
			tableStyle.GridColumnStyles.Clear();
			for (int i = 0; i < position; i++)
			{
				tableStyle.GridColumnStyles.Add(columns[i]);
			}
			tableStyle.GridColumnStyles.Add(column);
			for (int i = position; i < columns.Length; i++)
			{
				tableStyle.GridColumnStyles.Add(columns[i]);
			}
		}
		/// <summary>
		/// Skips the old column at position; e.g. A,B,C with X at 1 gives A,X,C.
		/// </summary>
		public static void ReplaceColumn(DataGridTableStyle tableStyle, DataGridColumnStyle column, int position)
		{
			DataGridColumnStyle[] columns = new DataGridColumnStyle[tableStyle.GridColumnStyles.Count];
			tableStyle.GridColumnStyles.CopyTo(columns, 0);
			tableStyle.GridColumnStyles.Clear();
			for (int i = 0; i < position; i++)
			{
				tableStyle.GridColumnStyles.Add(columns[i]);
			}
			tableStyle.GridColumnStyles.Add(column);
			for (int i = position + 1; i < columns.Length; i++)
			{
				tableStyle.GridColumnStyles.Add(columns[i]);
			}
		}

		/// <summary>
		/// Finds the first item starting with the text before the caret plus symbol, selects it and
		/// highlights its untyped rest so the next key overwrites it; with no match nothing
		/// changes.
		/// </summary>
		public static void ComboBoxAutoComplete(ComboBox combo, char symbol)
		{
			string autocomplete = combo.Text.Substring(0, combo.SelectionStart) + symbol;
			int index = combo.FindString(autocomplete);
			if (index >= 0)
			{
				combo.SelectedIndex = index;
				combo.SelectionStart = autocomplete.Length;
				combo.SelectionLength = combo.Text.Length - autocomplete.Length;
			}
		}
	}
}
