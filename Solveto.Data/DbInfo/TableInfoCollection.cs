/*
 * Lists tables of one type from the OLE DB Tables schema rowset and caches a TableInfo per name on
 * its first lookup. Refresh disposes the cached entries and reloads the rowset, so later lookups
 * build fresh objects.
 */
using System.Collections;

namespace Solveto.Data.DbInfo
{
	public class TableInfoCollection : OleDbSchemaTable
	{
		private Hashtable _tables;
		
		internal TableInfoCollection(ConnectionInfo cninfo, string tableType)
			: base(cninfo, System.Data.OleDb.OleDbSchemaGuid.Tables, "TABLE_NAME", null, new object[]{null, null, null, tableType})
		{
			_tables = new Hashtable();
		}

		public override void Refresh()
		{
			foreach(TableInfo ti in _tables.Values) ti.Dispose();
			_tables.Clear();
			base.Refresh();
		}
		
		public TableInfo this[string name] {
			get {
				TableInfo tab = (TableInfo)_tables[name];
				if(tab != null) return tab;
				System.Data.DataRow r = FindRow(name);
				// Names missing from the rowset return null and are not cached.
				if(r == null) return null;
				tab = new TableInfo(ConnectionInfo, r);
				_tables[name] = tab;
				return tab;
			}
		}
	}
}
