// Stand-in (stubs/) for System.Data.OleDb and the Jet provider, which Mono does not implement:
// OleDbCommand, its parameters and reader over Mono.Data.Sqlite. The Jet SQL that wlog sends and
// SQLite does not take (TOP n, DELETE t FROM ..., @@IDENTITY, IDENTITY columns, stored procedures)
// is rewritten here; '?' placeholders are bound in order.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbCommand : DbCommand
	{
		private OleDbConnection _connection;
		private OleDbParameterCollection _parameters = new OleDbParameterCollection();
		private SqliteCommand _sqlite;
		private string _sqliteSource;

		public OleDbCommand()
		{
			CommandTimeout = 30;
			CommandType = CommandType.Text;
			UpdatedRowSource = UpdateRowSource.None;
		}

		public OleDbCommand(string commandText, OleDbConnection connection) : this()
		{
			CommandText = commandText;
			Connection = connection;
		}

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public new OleDbTransaction Transaction { get; set; }
		protected override DbTransaction DbTransaction { get; set; }

		public new OleDbConnection Connection
		{
			get { return _connection; }
			set { _connection = value; }
		}

		protected override DbConnection DbConnection
		{
			get { return _connection; }
			set { _connection = (OleDbConnection)value; }
		}

		public new OleDbParameterCollection Parameters { get { return _parameters; } }
		protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

		public new OleDbParameter CreateParameter()
		{
			return new OleDbParameter();
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		/// <summary>
		/// Does nothing in this stub, where System.Data.OleDb tries to stop the running command.
		/// </summary>
		public override void Cancel()
		{
		}

		/// <summary>
		/// Does nothing in this stub; System.Data.OleDb prepares the statement on the provider,
		/// which needs each parameter's type and size set first.
		/// </summary>
		public override void Prepare()
		{
		}

		public override int ExecuteNonQuery()
		{
			return GetSqliteCommand().ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			return GetSqliteCommand().ExecuteScalar();
		}

		public new OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(GetSqliteCommand().ExecuteReader());
		}

		/// <summary>
		/// Returns the SqliteDataReader itself, not an OleDbDataReader as System.Data.OleDb does.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return GetSqliteCommand().ExecuteReader(behavior);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _sqlite != null)
			{
				_sqlite.Dispose();
				_sqlite = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The SQLite command for the current text, with the parameters' values bound as @p0, @p1, ...
		/// </summary>
		private SqliteCommand GetSqliteCommand()
		{
			string source = CommandType + ":" + CommandText;
			if (_sqlite == null || _sqliteSource != source || _sqlite.Connection != _connection.Sqlite)
			{
				if (_sqlite != null)
					_sqlite.Dispose();
				string sql = CommandText;
				if (CommandType == CommandType.StoredProcedure)
				{
					using (SqliteCommand cmd = new SqliteCommand("SELECT Sql FROM " + OleDbConnection.ProcedureTable + " WHERE Name=@p0", _connection.Sqlite))
					{
						cmd.Parameters.Add(new SqliteParameter("@p0", CommandText));
						sql = (string)cmd.ExecuteScalar();
					}
					if (sql == null)
						throw new InvalidOperationException("Procedure not found: " + CommandText);
				}
				_sqlite = new SqliteCommand(BindPlaceholders(TranslateJetSql(sql)), _connection.Sqlite);
				_sqliteSource = source;
			}
			_sqlite.CommandTimeout = CommandTimeout;
			_sqlite.Parameters.Clear();
			for (int i = 0; i < _parameters.Count; i++)
			{
				// Only Value is passed on. Direction, OleDbType, DbType and Size are ignored, so
				// output parameters get no value back, unlike System.Data.OleDb.
				object val = ((OleDbParameter)_parameters[i]).Value;
				_sqlite.Parameters.Add(new SqliteParameter("@p" + i, val == null ? DBNull.Value : val));
			}
			return _sqlite;
		}

		private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.ExplicitCapture;
		private static readonly Regex reTop = new Regex(@"^\s*SELECT\s+TOP\s+(?<n>\d+)\s+(?<rest>.*)$", Options);
		private static readonly Regex reDeleteFrom = new Regex(@"^\s*DELETE\s+(?!FROM\s)(?<t>\S+?)(\.\*)?\s+FROM\s+(?<from>.+?)(\s+WHERE\s+(?<where>.*))?$", Options);
		private static readonly Regex reDeleteWhere = new Regex(@"^\s*DELETE\s+(?!FROM\s)(?<t>\S+)\s+WHERE\s", Options);
		private static readonly Regex reIdentity = new Regex(@"\w+\s+IDENTITY\b", Options);
		private static readonly Regex reCreateTable = new Regex(@"^\s*CREATE\s+TABLE\s", Options);
		private static readonly Regex reCreateProcedure = new Regex(@"^\s*CREATE\s+PROCEDURE\s+(?<name>\S+)\s+AS\s+(?<sql>.*)$", Options);
		private static readonly Regex reDropProcedure = new Regex(@"^\s*DROP\s+PROCEDURE\s+(?<name>\S+)\s*$", Options);

		private static string Literal(string val)
		{
			return "'" + val.Replace("'", "''") + "'";
		}

		/// <summary>
		/// Rewrites the Jet SQL that SQLite does not take as it is.
		/// </summary>
		internal static string TranslateJetSql(string sql)
		{
			// Jet runs its own SQL as it is, but here it is rewritten for SQLite: SELECT TOP 5 *
			// FROM t ORDER BY d becomes SELECT * FROM t ORDER BY d LIMIT 5.
			Match m = reTop.Match(sql);
			if (m.Success)
				return "SELECT " + m.Groups["rest"].Value + " LIMIT " + m.Groups["n"].Value;

			// DELETE t FROM t [LEFT JOIN u ON ...] WHERE ... deletes the rows of t that the FROM clause selects
			m = reDeleteFrom.Match(sql);
			if (m.Success)
			{
				string t = m.Groups["t"].Value;
				string where = m.Groups["where"].Success ? " WHERE " + m.Groups["where"].Value : "";
				return "DELETE FROM " + t + " WHERE rowid IN (SELECT " + t + ".rowid FROM " + m.Groups["from"].Value + where + ")";
			}
			sql = reDeleteWhere.Replace(sql, "DELETE FROM ${t} WHERE ");

			if (reCreateTable.IsMatch(sql))
				return reIdentity.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT");

			m = reCreateProcedure.Match(sql);
			if (m.Success)
				return "CREATE TABLE IF NOT EXISTS " + OleDbConnection.ProcedureTable + " (Name TEXT PRIMARY KEY COLLATE NOCASE, Sql TEXT); "
					+ "INSERT INTO " + OleDbConnection.ProcedureTable + " VALUES (" + Literal(m.Groups["name"].Value) + ", " + Literal(m.Groups["sql"].Value) + ")";
			m = reDropProcedure.Match(sql);
			if (m.Success)
				return "DELETE FROM " + OleDbConnection.ProcedureTable + " WHERE Name=" + Literal(m.Groups["name"].Value);

			return sql.Replace("@@IDENTITY", "last_insert_rowid()");
		}

		/// <summary>
		/// Numbers the '?' placeholders outside quoted strings and names: @p0, @p1, ...
		/// </summary>
		private static string BindPlaceholders(string sql)
		{
			StringBuilder sb = new StringBuilder(sql.Length + 16);
			char quote = '\0';
			int n = 0;
			foreach (char c in sql)
			{
				if (quote != '\0')
				{
					if (c == quote)
						quote = '\0';
				}
				else if (c == '\'' || c == '"')
					quote = c;
				else if (c == '[')
					quote = ']';
				else if (c == '?')
				{
					sb.Append("@p" + n++);
					continue;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
	}

	public class OleDbParameter : DbParameter
	{
		public OleDbParameter()
		{
			Direction = ParameterDirection.Input;
			SourceVersion = DataRowVersion.Current;
		}

		/// <summary>
		/// Setting OleDbType leaves DbType as it was in this stub, while in System.Data.OleDb
		/// setting either one sets the other.
		/// </summary>
		public OleDbType OleDbType { get; set; }
		public override DbType DbType { get; set; }
		public override ParameterDirection Direction { get; set; }
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; }
		public override object Value { get; set; }

		public override void ResetDbType()
		{
			DbType = DbType.Object;
		}
	}

	public class OleDbParameterCollection : DbParameterCollection
	{
		private ArrayList _list = new ArrayList();

		public override int Count { get { return _list.Count; } }
		public override object SyncRoot { get { return _list.SyncRoot; } }
		public override bool IsFixedSize { get { return false; } }
		public override bool IsReadOnly { get { return false; } }
		public override bool IsSynchronized { get { return false; } }

		public override int Add(object value) { return _list.Add(value); }
		public override void AddRange(Array values) { _list.AddRange(values); }
		public override void Clear() { _list.Clear(); }
		public override bool Contains(object value) { return _list.Contains(value); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { _list.CopyTo(array, index); }
		public override IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
		public override int IndexOf(object value) { return _list.IndexOf(value); }
		public override void Insert(int index, object value) { _list.Insert(index, value); }
		public override void Remove(object value) { _list.Remove(value); }
		public override void RemoveAt(int index) { _list.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { _list.RemoveAt(IndexOf(parameterName)); }
		protected override DbParameter GetParameter(int index) { return (DbParameter)_list[index]; }
		protected override DbParameter GetParameter(string parameterName) { return (DbParameter)_list[IndexOf(parameterName)]; }
		protected override void SetParameter(int index, DbParameter value) { _list[index] = value; }
		protected override void SetParameter(string parameterName, DbParameter value) { _list[IndexOf(parameterName)] = value; }

		public override int IndexOf(string parameterName)
		{
			for (int i = 0; i < _list.Count; i++)
			{
				if (((DbParameter)_list[i]).ParameterName == parameterName)
					return i;
			}
			return -1;
		}
	}

	/// <summary>The members of a data reader that wlog calls.</summary>
	public class OleDbDataReader
	{
		private readonly DbDataReader _reader;

		internal OleDbDataReader(DbDataReader reader)
		{
			_reader = reader;
		}

		public bool Read() { return _reader.Read(); }
		public void Close() { _reader.Close(); }
		public object this[string name] { get { return _reader[name]; } }
		public object this[int i] { get { return _reader[i]; } }
		/// <summary>
		/// Converts whatever value is stored, so a long or a numeric string gives an int here,
		/// where System.Data.OleDb throws InvalidCastException unless the column holds 32-bit
		/// integers.
		/// </summary>
		public int GetInt32(int i) { return Convert.ToInt32(_reader.GetValue(i)); }
		public long GetInt64(int i) { return Convert.ToInt64(_reader.GetValue(i)); }
		public DateTime GetDateTime(int i) { return _reader.GetDateTime(i); }
		public bool IsDBNull(int i) { return _reader.IsDBNull(i); }
	}
}
