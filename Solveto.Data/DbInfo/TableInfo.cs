/*
 * Describes one table taken from an OLE DB schema row and builds SQL and data adapters for it. The
 * column schema is read lazily: the first schema-dependent member runs FillSchema on a SELECT *
 * adapter, which is then cached as DefaultDataAdapter. Each adapter gets an INSERT command, plus
 * DELETE and UPDATE commands with positional "?" parameters keyed on the primary key or, failing
 * that, the identity column. Static UpdateSchema reads an XML table node, creates the table or
 * adds and widens columns, merges row nodes into the data, then recreates indexes.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using System.Collections;
using System.Data.OleDb;

namespace Solveto.Data.DbInfo
{
	public class TableInfo : IDisposable
	{
		public readonly ConnectionInfo ConnectionInfo;
		public readonly string CatalogName;
		public readonly string SchemaName;
		public readonly string TableName;
		public readonly string QuotedTableName;
		
		public OleDbConnection Connection
		{
			get { return ConnectionInfo.Connection; }
		}

		internal TableInfo(ConnectionInfo cninfo, DataRow row)
		{
			ConnectionInfo = cninfo;
			CatalogName = NullOrString(row, "TABLE_CATALOG");
			SchemaName = NullOrString(row, "TABLE_SCHEMA");
			TableName = NullOrString(row, "TABLE_NAME");
			// Quoted once here and reused in every statement this class builds.
			QuotedTableName = cninfo.Quote(TableName);
		}
		
		private string NullOrString(DataRow row, string columnName)
		{
			// DBNull catalog or schema values become null instead of failing the string cast.
			return (row.IsNull(columnName))? null : (string)row[columnName];
		}

		/// <summary>
		/// The lazy members rebuild whenever their field is null, so a disposed instance stays
		/// usable and reloads fresh schema; UpdateSchema relies on this after altering columns.
		/// </summary>
		public void Dispose()
		{
			if(_columnsInfo != null) {
				_columnsInfo.Dispose();
				_columnsInfo = null;
			}
			if(_filledSchema != null) {
				_filledSchema.Dispose();
				_filledSchema = null;
			}
			if(_defaultDa != null) {
				_defaultDa.Dispose();
				_defaultDa = null;
			}
		}

		private OleDbDataAdapter _defaultDa;

		private ColumnInfoCollection _columnsInfo;
		public ColumnInfoCollection ColumnsInfo
		{
			get { 
				if(_columnsInfo == null) _columnsInfo = new ColumnInfoCollection(this);
				return _columnsInfo;
			}
		}
		
		public bool HasColumn(string columnName)
		{
			// Uses the column info when it is already built; otherwise it reads the schema
			// columns, which loads the schema.
			if(_columnsInfo != null) return _columnsInfo.Contains(columnName);
			return Columns.Contains(columnName);
		}

		private DataTable _filledSchema;
		private DataTable SchemaDataTable
		{
			get {
				EnsureSchemaLoaded();
				return _filledSchema;
			}
		}
		
		public DataTable CreateSchemaDataTable()
		{
			// Clone copies columns and constraints but no rows.
			return SchemaDataTable.Clone();
		}

		public DataColumnCollection Columns
		{
			get { return SchemaDataTable.Columns; }
		}

		private ArrayList ColumnNameList
		{
			get {
				// A new list on every call, because CreateInsertCommand and MakeUpdatable remove
				// identity and key names from the list they are given.
				ArrayList cols = new ArrayList();
				foreach(DataColumn col in Columns) cols.Add(col.ColumnName);
				return cols;
			}
		}
		
		public DataColumn[] PrimaryKey
		{
			get { return SchemaDataTable.PrimaryKey; }
		}
		
		public bool HasPrimaryKey
		{
			get {
				DataColumn[] keys = PrimaryKey;
				return (keys != null && keys.Length > 0);
			}
		}
		public string IdentityColumnName
		{
			get {
				DataColumn c = IdentityColumn;
				return (c == null)? null : c.ColumnName;
			}
		}
		public DataColumn IdentityColumn
		{
			get {
				// Returns the first AutoIncrement column as set by FillSchema from the provider's
				// metadata.
				foreach(DataColumn c in Columns) {
					if(c.AutoIncrement) return c;
				}
				return null;
			}
		}
		
		public bool HasIdentityColumn
		{
			get { return (IdentityColumn != null); }
		}

		public string SelectCommandText
		{
			get { return "SELECT * FROM " + QuotedTableName; }
		}
		public OleDbCommand CreateSelectCommand()
		{
			OleDbCommand cmd = Connection.CreateCommand();
			cmd.CommandText = SelectCommandText;
			return cmd;
		}
		
		public OleDbCommand CreateInsertCommand()
		{
			return CreateInsertCommand(ColumnNameList);
		}

		private void EnsureSchemaLoaded()
		{
			if(_filledSchema == null) {
				// Reading DefaultDataAdapter fills _filledSchema as a side effect of building the
				// cached adapter.
				OleDbDataAdapter da = DefaultDataAdapter;
			}
		}
		public OleDbDataAdapter DefaultDataAdapter
		{
			get {
				if(_defaultDa == null) {
					OleDbDataAdapter da = new OleDbDataAdapter(SelectCommandText, Connection);
					DataTable schema = new DataTable(TableName);
					da.FillSchema(schema, SchemaType.Source);
					// Must be set before MakeUpdatable: it reads PrimaryKey and IdentityColumn
					// through SchemaDataTable, and with _filledSchema still null that would
					// re-enter this getter while _defaultDa is null and recurse without end.
					_filledSchema = schema;
					MakeUpdatable(da, ColumnNameList);
					_defaultDa = da;
				}
				return _defaultDa;
			}
		}
		
		public OleDbDataAdapter CreateDataAdapter()
		{
			return CreateDataAdapter(null);
		}
		
		public OleDbDataAdapter CreateDataAdapter(string[] loadColumnNames)
		{
			StringBuilder sqlSelect = new StringBuilder("SELECT ", 128);
			ArrayList columnNames;
			// A null list selects "*" over all schema columns; otherwise the names are quoted and
			// joined with ", " without parameters, e.g. {"Id","Name"} gives SELECT Id, Name FROM
			// T, each name quoted.
			if(loadColumnNames == null) {
				sqlSelect.Append("*");
				columnNames = ColumnNameList;
			} else {
				columnNames = new ArrayList(loadColumnNames);
				AddColumnParameters(ConnectionInfo, null, sqlSelect, ", ", null, columnNames);
			}
			sqlSelect.Append(" FROM ");
			sqlSelect.Append(QuotedTableName);

			OleDbDataAdapter da = new OleDbDataAdapter(sqlSelect.ToString(), Connection);
			// columnNames is a new list in both branches, so MakeUpdatable's removals never touch
			// the caller's array.
			MakeUpdatable(da, columnNames);
			return da;
		}

		private OleDbCommand CreateInsertCommand(ArrayList columnNames)
		{
			DataColumn c = IdentityColumn;
			// The identity column is left out so the database generates it; this changes the
			// caller's list, and MakeUpdatable later removes key columns from that same list.
			if(c != null) columnNames.Remove(c.ColumnName);
			
			ConnectionInfo cninfo = ConnectionInfo;
			OleDbCommand cmd = Connection.CreateCommand();
			StringBuilder insertSql = new StringBuilder(128);
			insertSql.Append("INSERT INTO ");
			insertSql.Append(QuotedTableName);
			insertSql.Append(" (");

			StringBuilder valueList = new StringBuilder();
			// Appends quoted names to insertSql and one "?" per name to valueList, adding
			// parameters in the same order, since OLE DB parameters are positional: columns A, B
			// give INSERT INTO T (A, B) VALUES (?, ?).
			AddColumnParameters(cninfo, cmd, insertSql, ", ", valueList, columnNames);
			
			insertSql.Append(") VALUES (");
			insertSql.Append(valueList.ToString());
			insertSql.Append(")");
			cmd.CommandText = insertSql.ToString();
			return cmd;
		}

		private void MakeUpdatable(OleDbDataAdapter da, ArrayList columnNames)
		{
			da.InsertCommand = CreateInsertCommand(columnNames);

			DataColumn[] keys = PrimaryKey;
			// Without a primary key the identity column serves as the row key; with neither, the
			// adapter gets only an InsertCommand.
			if(keys == null || keys.Length == 0) {
				DataColumn idc = IdentityColumn;
				if(idc == null) return;
				keys = new DataColumn[]{idc};
			}
			
			// Build and set the DeleteCommand
			ConnectionInfo cninfo = ConnectionInfo;
			OleDbCommand cmd = Connection.CreateCommand();
			StringBuilder sql = new StringBuilder(128);
			// Produces "DELETE T WHERE K=?" with the table name quoted.
			sql.Append("DELETE ");
			sql.Append(QuotedTableName);
			AddWhereClause(cninfo, cmd, sql, keys);
			cmd.CommandText = sql.ToString();
			da.DeleteCommand = cmd;
			
			// Remove the key columns
			foreach(DataColumn c in keys) columnNames.Remove(c.ColumnName);
			// The list already lacks the identity column; once the key columns are also gone, a
			// table made up only of key columns gets no UpdateCommand.
			if(columnNames.Count == 0) return;
			
			// Build and set the UpdateCommand
			cmd = Connection.CreateCommand();
			sql.Length = 0;
			sql.Append("UPDATE ");
			sql.Append(QuotedTableName);
			sql.Append(" SET ");
			// The separator "=?, " plus the final "=?" give "SET A=?, B=? WHERE K=?"; SET
			// parameters are added before WHERE parameters to match placeholder order.
			AddColumnParameters(cninfo, cmd, sql, "=?, ", null, columnNames);
			sql.Append("=?");
			AddWhereClause(cninfo, cmd, sql, keys);
			cmd.CommandText = sql.ToString();
			da.UpdateCommand = cmd;
		}

		private void AddColumnParameters(ConnectionInfo cninfo, OleDbCommand cmd, StringBuilder columns, string separator, StringBuilder values, ArrayList columnNames)
		{
			string sep = "";
			foreach(string colname in columnNames) {
				columns.Append(sep);
				cninfo.Quote(columns, colname);
				if(values != null) {
					values.Append(sep);
					values.Append("?");
				}
				// Parameters are added only when a command is given; ColumnsInfo supplies each
				// column's OleDbType.
				if(cmd != null) AddColumnParameter(cmd, ColumnsInfo[colname]);
				sep = separator;
			}
		}
		private void AddColumnParameter(OleDbCommand cmd, ColumnInfo column)
		{
			OleDbParameter parm = cmd.CreateParameter();
			// SourceColumn equals the column name, so during Update the adapter fills each
			// parameter from the DataRow column of that name.
			parm.ParameterName = parm.SourceColumn = column.ColumnName;
			parm.OleDbType = column.OleDbType;
			cmd.Parameters.Add(parm);
		}

		private void AddWhereClause(ConnectionInfo cninfo, OleDbCommand cmd, StringBuilder sql, DataColumn[] keys)
		{
			// The first key gets " WHERE " and the rest " AND ": keys K1, K2 give " WHERE K1=? AND
			// K2=?".
			string sep = " WHERE ";
			foreach(DataColumn key in keys) {
				string colname = key.ColumnName;
				sql.Append(sep);
				cninfo.Quote(sql, colname);
				sql.Append("=?");
				AddColumnParameter(cmd, ColumnsInfo[colname]);
				sep = " AND ";
			}
		}

		public bool Trim(ref string val, string columnName)
		{
			return ColumnInfo.Trim(ref val, Columns[columnName]);
		}
		
		/// <summary>
		/// Emits the &lt;table&gt;/&lt;column&gt;/&lt;index&gt; shape that UpdateSchema reads. Each
		/// optional attribute starts by closing the previous value with a quote, and "' /&gt;"
		/// closes the last: an identity column gives ... identity='1,1' /&gt;.
		/// </summary>
		public static string GetSchemaXml(DataTable table)
		{
			StringBuilder buf = new StringBuilder(1024);
			buf.Append("<table name='");
			buf.Append(table.TableName);
			buf.Append("'>");
			buf.Append(Environment.NewLine);
			foreach(DataColumn col in table.Columns) {
				buf.Append("  <column name='");
				buf.Append(col.ColumnName);
				buf.Append("' type='");
				buf.Append(col.DataType);
				// MaxLength is -1 when there is no length limit, so a length is written only when
				// one is known.
				if(col.MaxLength >= 0) {
					buf.Append("' length='");
					buf.Append(col.MaxLength);
				}
				if(col.DefaultValue != null && !Convert.IsDBNull(col.DefaultValue)) {
					buf.Append("' default='");
					buf.Append(col.DefaultValue);
				}
				if(col.AutoIncrement) {
					buf.Append("' identity='");
					buf.Append(col.AutoIncrementSeed);
					buf.Append(",");
					buf.Append(col.AutoIncrementStep);
				}
				if(col.AllowDBNull) buf.Append("' nullable='true");
				if(col.Unique) buf.Append("' unique='true");
				if(col.ReadOnly) buf.Append("' readonly='true");
				buf.Append("' />");
				buf.Append(Environment.NewLine);
			}
			
			// Only the primary key is written as an index.
			if(table.PrimaryKey != null && table.PrimaryKey.Length > 0) {
				buf.Append("  <index primarykey='true' columns='");
				string sep = "";
				foreach(DataColumn c in table.PrimaryKey) {
					buf.Append(sep);
					buf.Append(c.ColumnName);
					sep = ",";
				}
				buf.Append("' />");
				buf.Append(Environment.NewLine);
			}
			
			buf.Append("</table>");
			buf.Append(Environment.NewLine);
			return buf.ToString();
		}
		
		internal static void UpdateSchema(ConnectionInfo cninfo, XmlNode node)
		{
			string tableName = node.Attributes["name"].Value;
			// A null table means the table does not exist yet, so all column definitions are
			// gathered into one CREATE TABLE.
			TableInfo table = cninfo.Tables[tableName];
			StringBuilder sql = new StringBuilder(512);
			ArrayList definedColumns = new ArrayList ();
			ArrayList addedColumns = new ArrayList ();
			
			foreach(XmlNode colnode in node.SelectNodes("column")) {
				// Nodes whose condition fails are skipped entirely and do not enter definedColumns
				// either.
				if(cninfo.EvalCondition(colnode)) {
					string colname = colnode.Attributes["name"].Value;
					definedColumns.Add(colname);
					string coltype = colnode.Attributes["type"].Value;
					XmlAttribute a = colnode.Attributes["length"];
					int collen = (a != null)? Int32.Parse(a.Value) : -1;
					
					DataColumn defc = (table == null)? null : table.Columns[colname];
					if(defc != null) {
						// An existing column is changed only to widen it: declared 50 against
						// actual 30 alters it, while declared 20 against 30, no length, or an
						// unbounded actual column skips it.
						if(collen < 0) continue;
						int actlen = defc.MaxLength;
						if(actlen < 0 || (collen > 0 && collen <= actlen)) continue;
					}
					// Each definition starts with ", "; sql.ToString(2, n - 2) later drops the
					// leading separator.
					sql.Append(", ");
					cninfo.Quote(sql, colname);
					sql.Append(" ");
					sql.Append(coltype);
					if(collen > 0) {
						sql.Append("(");
						sql.Append(collen);
						sql.Append(")");
					}
					// The IDENTITY keyword is not emitted for Oracle connections.
					if(ConnectionInfo.ToBoolean(colnode.Attributes["identity"]) && !cninfo.IsOracle) {
						sql.Append(" IDENTITY");
					}
					a = colnode.Attributes["default"];
					if(a != null) {
						sql.Append(" DEFAULT ");
						sql.Append(a.Value);
					}
					a = colnode.Attributes["nullable"];
					if(a != null) {
						sql.Append((ConnectionInfo.ToBoolean(a))? " NULL" : " NOT NULL");
					}
					// PRIMARY KEY applies only to new columns, not to ALTER COLUMN.
					if(defc == null && ConnectionInfo.ToBoolean(colnode.Attributes["primarykey"])) {
						sql.Append(" PRIMARY KEY");
					}
					
					// For an existing table each column is altered at once and the buffer cleared;
					// new columns are recorded so that existing rows receive their values later.
					if(table != null) {
						int n = sql.Length;
						System.Diagnostics.Trace.WriteLine(((defc == null)? "Adding" : "Changing") + " column " + tableName + "." + colname, "SCHEMA");
						cninfo.Execute("ALTER TABLE " + cninfo.Quote(tableName) + ((defc == null)? " ADD " : " ALTER COLUMN ") + sql.ToString(2, n - 2));
						if(defc == null) addedColumns.Add(colname);
						sql.Length = 0;
						cninfo.IsUpdated = true;
					}
				}
			}
			if(table == null) {
				int n = sql.Length;
				// Only reachable for a new table, where an empty buffer means no column node
				// passed its condition.
				if(n == 0) throw new ApplicationException("No nodes in <table name=" + tableName + ">");
				System.Diagnostics.Trace.WriteLine("Creating table " + tableName, "SCHEMA");
				cninfo.Execute("CREATE TABLE " + cninfo.Quote(tableName) + " (" + sql.ToString(2, n - 2) + ")");
				cninfo.IsUpdated = true;
			}
			XmlNodeList rownodes = node.SelectNodes("row");
			if(rownodes.Count > 0) {
				// A new table needs the collection refreshed before lookup; an existing one is
				// disposed so the altered columns are reloaded.
				if(table == null) {
					cninfo.Tables.Refresh();
					table = cninfo.Tables[tableName];
				} else {
					table.Dispose();
				}
				table.UpdateTableData(node, rownodes, definedColumns, addedColumns);
			}
			UpdateIndex(cninfo, node, tableName);
		}

		private static void UpdateIndex(ConnectionInfo cninfo, XmlNode node, string tableName)
		{
			foreach(XmlNode indexnode in node.SelectNodes("index")) {
				if(cninfo.EvalCondition(indexnode)) {
					XmlAttributeCollection atts = indexnode.Attributes;
					string indexName = atts["name"].Value;
					System.Diagnostics.Trace.WriteLine("Creating index " + indexName + "...", "SCHEMA");
					// Every index is dropped first and then recreated, so each run rebuilds all
					// listed indexes.
					cninfo.Drop(indexnode, cninfo.Quote(tableName) + cninfo.SchemaSeparator);
					StringBuilder sqlb = new StringBuilder("CREATE");
					if(ConnectionInfo.ToBoolean(atts["unique"])) sqlb.Append(" UNIQUE");
					sqlb.Append(" INDEX ");
					cninfo.Quote(sqlb, indexName);
					sqlb.Append(" ON ");
					cninfo.Quote(sqlb, tableName);
					sqlb.Append(" (");
					// The columns attribute goes into the statement as written.
					sqlb.Append(atts["columns"].Value);
					sqlb.Append(")");
					cninfo.Execute(sqlb.ToString(), 0);
					System.Diagnostics.Trace.WriteLine("Creating index " + indexName + " done.", "SCHEMA");
				}
			}
		}
		
		private void UpdateTableData(XmlNode node, XmlNodeList rowNodes, ArrayList allColumns, ArrayList addedColumns)
		{
			string tableName = node.Attributes["name"].Value;
			XmlNodeList attnodes = node.SelectNodes("column[@primarykey='true']/@name");
			// Exactly one column marked primarykey='true' is required to match row nodes to
			// existing rows.
			if(attnodes.Count == 0) throw new ApplicationException("Cannot update table " + tableName + " without primaryKey");
			if(attnodes.Count > 1) throw new ApplicationException("Cannot update table " + tableName + " with " + attnodes.Count + " primary keys");
			string primaryKey = attnodes[0].Value;
			
			// Selects only the defined columns, so the adapter's commands cover just those
			// columns.
			using(OleDbDataAdapter da = CreateDataAdapter((string[])allColumns.ToArray(typeof(string)))) {
			using(DataTable t = new DataTable()) {
				da.Fill(t);
				// Setting the key on the filled table is what lets Rows.Find match rows by key.
				t.PrimaryKey = new DataColumn[]{t.Columns[primaryKey]};
				foreach(XmlNode rowNode in rowNodes) {
					if(ConnectionInfo.EvalCondition(rowNode)) {
						XmlNode n = rowNode.SelectSingleNode(primaryKey);
						DataRow r = t.Rows.Find(n.InnerText);
						bool update = (r != null);
						if(!update) r = t.NewRow();
						foreach(XmlNode cn in rowNode.ChildNodes) {
							string colname = cn.Name;
							// New rows take every child value; existing rows take only values for
							// columns added during this run, so earlier data is kept.
							if(!update || addedColumns.IndexOf(colname) >= 0) {
								string val = cn.InnerText;
								DataColumn col = r.Table.Columns[colname];
								Type coltype = col.DataType;
								if(coltype == typeof(bool)) {
									// Bool columns are converted here; other values are assigned
									// as strings and converted by the DataRow.
									r[col] = Convert.ToBoolean(val);
								} else {
									r[col] = val;
								}
							}
						}
						// Only rows from NewRow are still Detached; rows found by key are already
						// in the table.
						if(r.RowState == DataRowState.Detached) t.Rows.Add(r);
					}
				}
				// Update runs the INSERT and UPDATE commands built by MakeUpdatable.
				da.Update(t);
			}
			}
		}
	}
}
