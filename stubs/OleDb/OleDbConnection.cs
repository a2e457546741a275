// Stand-in (stubs/) for System.Data.OleDb and the Jet provider, which Mono does not implement:
// OleDbConnection over a SQLite file (Mono.Data.Sqlite) named by the connection string's Data Source.
// Defined in wlog's own compilation, it takes the place of Mono's System.Data.OleDb classes.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public static class OleDbSchemaGuid
	{
		/// <summary>
		/// These are not the OLE DB schema Guids, so in this stub only these fields select a
		/// rowset.
		/// </summary>
		public static readonly Guid Tables = new Guid("0ff1ce00-0000-0000-0000-000000000001");
		public static readonly Guid Columns = new Guid("0ff1ce00-0000-0000-0000-000000000002");
		public static readonly Guid Procedures = new Guid("0ff1ce00-0000-0000-0000-000000000003");
		public static readonly Guid DbInfoLiterals = new Guid("0ff1ce00-0000-0000-0000-000000000004");
	}

	/// <summary>Only a type here: wlog begins and commits its transactions as SQL text.</summary>
	public class OleDbTransaction
	{
	}

	public class OleDbConnection : DbConnection
	{
		// Stored procedures live in this table of the database file.
		internal const string ProcedureTable = "MSysProcedures";

		private string _connectionString;
		internal SqliteConnection Sqlite;

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public override string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		private string GetPart(string name)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = _connectionString;
			object val;
			return builder.TryGetValue(name, out val) ? (string)val : "";
		}

		public string Provider { get { return GetPart("Provider"); } }
		public override string DataSource { get { return GetPart("Data Source"); } }
		public override string Database { get { return ""; } }
		public override string ServerVersion { get { return "SQLite " + SqliteConnection.SQLiteVersion; } }

		public override ConnectionState State
		{
			get { return Sqlite == null ? ConnectionState.Closed : Sqlite.State; }
		}

		public override void Open()
		{
			if (Sqlite == null)
			{
				SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
				// Only Data Source is used. Provider, password and other keys are ignored, where
				// System.Data.OleDb loads the named provider with them.
				builder.DataSource = DataSource;
				Sqlite = new SqliteConnection(builder.ConnectionString);
			}
			Sqlite.Open();
		}

		public override void Close()
		{
			if (Sqlite != null)
				Sqlite.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && Sqlite != null)
			{
				Sqlite.Dispose();
				Sqlite = null;
			}
			base.Dispose(disposing);
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException("ChangeDatabase");
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// Throws in this stub, where System.Data.OleDb begins a transaction and returns an
			// OleDbTransaction.
			throw new NotSupportedException("Use BEGIN TRANSACTION");
		}

		public new OleDbCommand CreateCommand()
		{
			return new OleDbCommand(null, this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return CreateCommand();
		}

		private static bool IsAllowed(object[] restrictions, int index, string val)
		{
			return restrictions == null || restrictions.Length <= index || restrictions[index] == null
				|| String.Compare((string)restrictions[index], val, true) == 0;
		}

		private static DataTable CreateTable(params string[] stringColumns)
		{
			DataTable table = new DataTable();
			foreach (string name in stringColumns)
				table.Columns.Add(name, typeof(string));
			return table;
		}

		private DataRowCollection Query(string sql)
		{
			DataTable table = new DataTable();
			using (SqliteDataAdapter adapter = new SqliteDataAdapter(sql, Sqlite))
				adapter.Fill(table);
			return table.Rows;
		}

		/// <summary>
		/// The schema rowsets that wlog reads: Tables, Columns, Procedures and DbInfoLiterals.
		/// </summary>
		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			if (schema == OleDbSchemaGuid.Tables)
			{
				DataTable table = CreateTable("TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE");
				foreach (DataRow row in Query("SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view')"))
				{
					string name = (string)row[0];
					string type = name.StartsWith("sqlite_") || name.StartsWith("MSys") ? "SYSTEM TABLE" : ((string)row[1]).ToUpper();
					if (IsAllowed(restrictions, 2, name) && IsAllowed(restrictions, 3, type))
						table.Rows.Add(null, null, name, type);
				}
				return table;
			}
			if (schema == OleDbSchemaGuid.Columns)
			{
				// Has fewer columns than the OLE DB Columns rowset, which also gives the ordinal
				// position, precision, scale and more.
				DataTable table = CreateTable("TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "COLUMN_DEFAULT");
				table.Columns.Add("IS_NULLABLE", typeof(bool));
				table.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(long));
				table.Columns.Add("CHARACTER_OCTET_LENGTH", typeof(long));
				table.Columns.Add("DATA_TYPE", typeof(int));
				table.Columns.Add("COLUMN_FLAGS", typeof(long));
				// Reads only the table named in restrictions[2]; System.Data.OleDb lists the
				// columns of every table when that restriction is null or absent.
				string tableName = (string)restrictions[2];
				// cid, name, type, notnull, dflt_value, pk
				foreach (DataRow row in Query("PRAGMA table_info([" + tableName + "])"))
				{
					string type = Convert.ToString(row["type"]).ToUpper();
					Match m = Regex.Match(type, @"\((\d+)");
					object length = m.Success ? (object)long.Parse(m.Groups[1].Value) : null;
					OleDbType dataType = OleDbType.WChar;
					if (type.IndexOf("INT") >= 0 || type == "COUNTER")
						dataType = OleDbType.Integer;
					else if (type.IndexOf("DATE") >= 0 || type.IndexOf("TIME") >= 0)
						dataType = OleDbType.Date;
					else if (type.StartsWith("BIT") || type.StartsWith("BOOL"))
						dataType = OleDbType.Boolean;
					else if (type.StartsWith("REAL") || type.StartsWith("FLOA") || type.StartsWith("DOUB"))
						dataType = OleDbType.Double;
					// DBCOLUMNFLAGS_ISFIXEDLENGTH (0x10) for all but text, DBCOLUMNFLAGS_ISLONG (0x80) for text without a length
					long flags = dataType != OleDbType.WChar ? 0x10 : length == null ? 0x80 : 0;
					table.Rows.Add(null, null, tableName, row["name"], row.IsNull("dflt_value") ? null : Convert.ToString(row["dflt_value"]),
						Convert.ToInt64(row["notnull"]) == 0, length, length == null ? null : (object)(2 * (long)length), (int)dataType, flags);
				}
				return table;
			}
			if (schema == OleDbSchemaGuid.Procedures)
			{
				DataTable table = CreateTable("PROCEDURE_CATALOG", "PROCEDURE_SCHEMA", "PROCEDURE_NAME");
				if (Query("SELECT name FROM sqlite_master WHERE name='" + ProcedureTable + "'").Count == 0)
					return table;
				foreach (DataRow row in Query("SELECT Name FROM " + ProcedureTable))
					table.Rows.Add(null, null, row[0]);
				return table;
			}
			if (schema == OleDbSchemaGuid.DbInfoLiterals)
			{
				DataTable table = CreateTable("LiteralName", "LiteralValue");
				table.Columns.Add("Literal", typeof(int));
				table.Rows.Add("Quote_Prefix", "[", (int)OleDbLiteral.Quote_Prefix);
				table.Rows.Add("Quote_Suffix", "]", (int)OleDbLiteral.Quote_Suffix);
				return table;
			}
			throw new ArgumentException("Schema rowset not supported: " + schema);
		}
	}
}
