/*
 * Copies one column's value from every row of a table into this list, in row order.
 */
using System;
using System.Data;
using System.Data.OleDb;

using System.Collections;

namespace Solveto.Data {
	public class ColumnSelector : ArrayList {

		public ColumnSelector(DataTable table, DataColumn column) : base(table.Rows.Count) {
			foreach(DataRow row in table.Rows) {
				this.Add(row[column]);
			}
		}
	}
}
