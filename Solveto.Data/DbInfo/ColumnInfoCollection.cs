/*
 * Lists the columns of one table through a schema rowset restricted by catalog, schema and table
 * and keyed by COLUMN_NAME, and caches a ColumnInfo for each name on its first lookup. Each
 * ColumnInfo keeps a row of the loaded rowset. Refresh therefore disposes and clears the cache
 * before the base drops the rowset.
 */
using System.Collections;
using System.Data;
using Solveto.Data.DbInfo;

namespace Solveto.Data.DbInfo
{
	public class ColumnInfoCollection : OleDbSchemaTable
	{
		private Hashtable _columns;

		internal ColumnInfoCollection(ConnectionInfo cninfo, string catalog, string schema, string table)
			: base(cninfo, System.Data.OleDb.OleDbSchemaGuid.Columns, "COLUMN_NAME", null, new object[]{catalog, schema, table})
		{
			_columns = new Hashtable();
		}

		internal ColumnInfoCollection(TableInfo info) : this(info.ConnectionInfo, info.CatalogName, info.SchemaName, info.TableName)
		{
		}

		public override void Refresh()
		{
			foreach(ColumnInfo column in this._columns.Values)
				column.Dispose();
			this._columns.Clear();

			base.Refresh ();
		}

		public ColumnInfo this[string name]
		{
			get
			{
				ColumnInfo column = (ColumnInfo) this._columns[name];
				if(column != null)
					return column;

				DataRow row = FindRow(name);
				// Unknown names return null and are not cached, so a later lookup searches again.
				if(row == null)
					return null;
	
				column = new ColumnInfo(row);
				this._columns[name] = column;
				return column;
			}
		}
		public bool Contains(string name)
		{
			return FindRow(name) != null;
		}
	}
}
