/*
 * Wraps one OLE DB schema rowset, chosen by a schema GUID and optional restriction values, as a
 * dictionary keyed by the named column. The rowset is fetched from the provider on first access
 * and again after each Refresh.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace Solveto.Data.DbInfo
{
	public class OleDbSchemaTable : DataDictionaryBase
	{
		protected readonly ConnectionInfo ConnectionInfo;
		protected OleDbConnection Connection { get {	return this.ConnectionInfo.Connection;}}
		
		private Guid guid;
		private object[] Restrictions;

		public OleDbSchemaTable(ConnectionInfo cninfo, Guid guid, string keyColumnName, string valueColumnName, object[] restrictions) : base(keyColumnName, valueColumnName)
		{
			this.ConnectionInfo = cninfo;
			this.guid = guid;
			this.Restrictions = restrictions;
		}

		protected override System.Data.DataTable LoadTable()
		{
			// Opens the connection if it is not open, since the schema query needs an open
			// connection.
			if(Connection.State != ConnectionState.Open)
				Connection.Open();

			return Connection.GetOleDbSchemaTable(guid, Restrictions);
		}
	}
}
