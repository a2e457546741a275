/*
 * Holds the schema metadata and identifier quoting rules for one OLE DB connection, and applies
 * XML schema definitions to the database. A static registry of live instances lets GetInstance
 * reuse the instance for a connection, and disposing the connection disposes its instance. The
 * constructor opens the connection, reads the provider's quote and separator literals, then builds
 * lazily loaded lists of procedures, tables and views; Refresh drops those lists so they reload.
 * UpdateSchema walks a schema element, checks its version against the one stored through
 * GlobalProperties, runs CREATE and DROP statements through Execute, and refreshes the cached
 * lists when anything changed.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using Solveto.Data.DbInfo;

namespace Solveto.Data.DbInfo
{
	public class ConnectionInfo : IDisposable
	{
		// Track RDB connections
		private static Hashtable _features = new Hashtable();
		/// <summary>
		/// Every instance registers here on construction and leaves on Dispose. GetInstance and
		/// OnConnectionDisposed search this list by connection reference. Both this list and the
		/// feature table are static, so all connections in the process share them.
		/// </summary>
		private static ArrayList _infos = new ArrayList();

		public readonly OleDbConnection Connection;
		public readonly OleDbSchemaTable Procedures;
		public readonly TableInfoCollection Tables;
		public readonly TableInfoCollection Views;
		private DataDictionary _Properties;
		public System.IO.TextWriter SqlWriter = null; // for debugging purpose
		public bool IsUpdated = false;
		/// <summary>
		/// Set only by the connection-string constructor, so Dispose disposes only connections this
		/// class created.
		/// </summary>
		private bool _ownsConnection = false;
		
		
		// Literal info
		private string _QuotePrefix, _QuoteSuffix;
		private string _CatalogSeparator, _SchemaSeparator;

		public ConnectionInfo(OleDbConnection connection)
		{
			_infos.Add(this);
			Connection = connection;
			connection.Disposed += new System.EventHandler(this.OnConnectionDisposed);

			// The connection must be open before LoadLiteralInfo queries the provider, and the
			// literals must be read before anything calls Quote.
			if(Connection.State == ConnectionState.Closed)
				Connection.Open();
			
			LoadLiteralInfo();
			// Key-only list of procedure names, with no value column.
			Procedures = new OleDbSchemaTable(this, OleDbSchemaGuid.Procedures, "PROCEDURE_NAME", null, null);
			Tables = new TableInfoCollection(this, "TABLE");
			Views = new TableInfoCollection(this, "VIEW");
		}
		public ConnectionInfo(string connectionString) : this(new OleDbConnection(connectionString))
		{
			_ownsConnection = true;
		}

		public void Dispose()
		{
			// Removing with a new delegate works because delegates compare equal by target and
			// method. Unsubscribing before Connection.Dispose keeps OnConnectionDisposed from
			// calling Dispose a second time.
			Connection.Disposed -= new System.EventHandler(this.OnConnectionDisposed);
			Refresh();
			_infos.Remove(this);
			if(_ownsConnection)
				Connection.Dispose();
		}
		public static ConnectionInfo GetInstance(OleDbConnection connection)
		{
			foreach(ConnectionInfo info in _infos)
				if(info.Connection == connection)
					return info;

			// The new instance adds itself to the registry in its constructor, so later calls with
			// the same connection return it.
			return new ConnectionInfo(connection);
		}
		private void OnConnectionDisposed(object sender, System.EventArgs e)
		{
			OleDbConnection connection = (OleDbConnection) sender;
			foreach(ConnectionInfo info in _infos)
				if(info.Connection == connection)
				{
					info.Dispose();
					// Dispose removes the instance from the list being enumerated, so the loop
					// must stop here; the next MoveNext would throw.
					break;
				}
		}

		public void Refresh()
		{
			this.Procedures.Refresh();
			this.Tables.Refresh();
			this.Views.Refresh();

			if(this._Properties != null)
				this._Properties.Refresh();
			
			// Cleared here so that UpdateSchema refreshes only after changes made since the last
			// refresh.
			IsUpdated = false;
		}

		public bool IsJet
		{
			get { return ConnectionUtility.IsJet(Connection); }
		}
		public bool IsSqlServer
		{
			get { return ConnectionUtility.IsSqlServer(Connection); }
		}
		public bool IsMsEngine
		{
			get { return ConnectionUtility.IsMsEngine(Connection);}
		}
		public bool IsOracle
		{
			get { return ConnectionUtility.IsOracle(Connection);}
		}

		// Literal information
		private void LoadLiteralInfo() {
			using(OleDbDbInfoLiterals literals = new OleDbDbInfoLiterals(this))
			{
				_QuotePrefix = literals.QuotePrefix;
				_QuoteSuffix = literals.QuoteSuffix;
				_CatalogSeparator = literals.CatalogSeparator;
				_SchemaSeparator = literals.SchemaSeparator;
			}			
		}
	
		public string QuotePrefix { get { return this._QuotePrefix;}}
		public string QuoteSuffix { get { return this._QuoteSuffix;}}
		public string CatalogSeparator { get { return this._CatalogSeparator;}}
		public string SchemaSeparator { get { return this._SchemaSeparator;}}
		public string Quote(string name)
		{
			// The prefix and suffix come from the provider and are null when it lists none, which
			// concatenation treats as empty.
			return QuotePrefix + name + QuoteSuffix;
		}
		public void Quote(System.Text.StringBuilder str, string name)
		{
			str.Append(QuotePrefix);
			str.Append(name);
			str.Append(QuoteSuffix);
		}
		public string Quote(params string[] names)
		{
			System.Text.StringBuilder str = new System.Text.StringBuilder(32);
			Quote(str, names);
			return str.ToString();
		}
		public void Quote(System.Text.StringBuilder quoted, params string[] names)
		{
			// Every name is quoted, and the quoted names are joined with SchemaSeparator. For
			// example, with a prefix of [, a suffix of ] and a separator of ".", the names dbo and
			// Orders give [dbo].[Orders].
			for(int i = 0; i < names.Length; i++)
			{
				if(i != 0)
					quoted.Append(SchemaSeparator);
				Quote(quoted, names[i]);
			}
		}

		// OleDbCommandBuilder
		public OleDbCommandBuilder CreateCommandBuilder()
		{
			OleDbCommandBuilder c = new OleDbCommandBuilder();
			// Copies the provider's quoting so that generated commands quote identifiers the same
			// way Quote does.
			c.QuotePrefix = QuotePrefix;
			c.QuoteSuffix = QuoteSuffix;
			return c;
		}
		public OleDbCommandBuilder CreateCommandBuilder(OleDbDataAdapter da)
		{
			OleDbCommandBuilder c = new OleDbCommandBuilder(da);
			c.QuotePrefix = QuotePrefix;
			c.QuoteSuffix = QuoteSuffix;
			return c;
		}

		// Raw SQL execution
		internal void Execute(string cmdText)
		{
			Execute(cmdText, -1);
		}
		internal void Execute(string cmdText, int commandTimeout)
		{
			using(System.Data.OleDb.OleDbCommand command = this.Connection.CreateCommand())
			{
				command.CommandText = cmdText;
				command.CommandType = System.Data.CommandType.Text;
				// A negative timeout, as passed by the one-argument overload, keeps the command's
				// default timeout.
				if(commandTimeout >= 0)
					command.CommandTimeout = commandTimeout;
				// Every statement is traced under the SQL category and, when SqlWriter is set,
				// also written there.
				System.Diagnostics.Trace.WriteLine(cmdText, "SQL");
				if(SqlWriter != null)
					SqlWriter.WriteLine(cmdText);
				command.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Swallows any exception. Drop uses this so that dropping an item that does not exist does
		/// not stop the schema update.
		/// </summary>
		protected void ExecuteIgnoreError(string cmdText)
		{
			try
			{
				Execute(cmdText);
			}
			catch
			{
			}
		}

		public DataDictionary GlobalProperties
		{
			get
			{
				if(this._Properties == null)
				{
					System.Xml.XmlDocument document = new System.Xml.XmlDocument();
					document.LoadXml(
@"<schema><table name='SolvetoProp'>
					<column name='Name' type='varchar' length='16' primarykey='true' />
					<column name='Value' type='nvarchar' length='255' /></table></schema>");
					// Passes true to ignore versions, so this call never reads or writes
					// SchemaVersion. SchemaVersion itself goes through GlobalProperties and would
					// reenter this getter.
					UpdateSchema(document, true);
					this._Properties = new DataDictionary(this.Connection, "SolvetoProp", "Name", "Value", new string[]{});
				}
					
				return this._Properties;
			}
		}
		public string SchemaVersion
		{
			get
			{
				return GlobalProperties.GetString("SchemaVersion");
			}
			set
			{
				// Reading first skips the write and the Update when the stored version already
				// matches.
				if(SchemaVersion == value)
					return;

				GlobalProperties["SchemaVersion"] = value;
				GlobalProperties.Update();
			}
		}

		private bool IsUpgradeNeeded(string version)
		{
			if(version == null || version.Length == 0)
				throw(new ApplicationException("<schema> version is empty"));

			string prop = SchemaVersion;
			// An empty or missing stored version counts as needing the upgrade.
			if(prop == null || prop.Length == 0)
				return true;

			if(version == prop)
				return false;

			try
			{
				// Version compares its parts as numbers, so a stored 1.2 against a requested 1.10
				// gives true. If either string fails to parse, the catch treats the case as an
				// upgrade.
				Version v0 = new Version(prop);
				Version v1 = new Version(version);

				return v1 > v0;
			}
			catch
			{
				return true;
			}
		}

		public event System.EventHandler BeforeUpgrade;
		public void UpdateSchema(System.Xml.XmlDocument doc, bool fIgnoreVersion)
		{
			UpdateSchema(doc.DocumentElement, fIgnoreVersion);
		}
		public void UpdateSchema(System.Xml.XmlNode node, bool fIgnoreVersion)
		{
			// Accepts either the schema element itself or a node that has a schema child.
			if(node.Name != "schema")
			{
				node = node.SelectSingleNode("schema");
				if(node == null)
					throw(new InvalidOperationException("<schema> not found"));
			}

			string version = null;
			
			// Check version
			if(!fIgnoreVersion)
			{
				System.Xml.XmlAttribute attr = node.Attributes["version"];
				if(attr != null)
				{
					version = attr.Value;
					if(!IsUpgradeNeeded(version)) // No schema change
						return;
					else if(BeforeUpgrade != null)
						BeforeUpgrade(this, EventArgs.Empty);
				}
			}

			foreach(System.Xml.XmlNode child in node.ChildNodes)
				UpdateSchemaNode(child);
			
			// Written only after every child has been applied, so an exception partway through
			// leaves the old version and the next call applies the schema again.
			if(version != null)
				SchemaVersion = version;

			// Refresh schema info
			if(IsUpdated)
				Refresh();
		}
		private void UpdateSchemaNode(System.Xml.XmlNode node)
		{
			string name = node.Name;

			// Procedure, function and view nodes are created from SQL, and table nodes go to
			// TableInfo.UpdateSchema. Comments are skipped, and any other tag throws.
			switch(string.Intern(name))
			{
				// Procedure
				case "procedure":
				case "function":
				case "view":
				{
					// A node whose feature or provider condition fails is skipped entirely.
					if(!this.EvalCondition(node))
						return;

					string sql = BuildSql(node);
					string itemName = node.Attributes["name"].Value;

					System.Diagnostics.Trace.WriteLine("Creating " + name + " " + itemName, "SCHEMA");

					// Replace the existing item
					Drop(node);

					// Parameters for functions
					System.Xml.XmlAttribute pattr = node.Attributes["params"];
					// The params attribute is appended directly after the name. For example, name
					// f with params (@a int) gives CREATE function f(@a int) AS followed by the
					// SQL.
					if(pattr != null)
						itemName += pattr.Value;

					Execute("CREATE " + name + " " + itemName + " AS " + sql);

					// Makes UpdateSchema refresh the cached schema lists once all nodes are
					// applied.
					this.IsUpdated = true;
					break;
				}

				// Permanent data table
				case "table":
					if(!this.EvalCondition(node))
						return;
					
					TableInfo.UpdateSchema(this, node);
					break;

				case "#comment":
					break;

				default:
					throw(new ApplicationException("ConnectionInfo.UpdateSchema: Unknown tag <" + name + ">"));
			}
		}

		private void Drop(System.Xml.XmlNode node)
		{
			Drop(node, "");
		}

		/// <summary>
		/// namePrefix is placed before every name. Each old child names an earlier item of the same
		/// kind, which is dropped as well, and all drops ignore errors.
		/// </summary>
		internal void Drop(System.Xml.XmlNode node, string namePrefix)
		{
			string name = node.Name;

			// Replace the existing item
			ExecuteIgnoreError("DROP " + name + " " + namePrefix + node.Attributes["name"].Value);

			// <old> nodes
			foreach(System.Xml.XmlNode old in node.SelectNodes("old"))
			{
				string itemName = old.Attributes["name"].Value;
				ExecuteIgnoreError("DROP " + name + " " + namePrefix + itemName);
			}
		}

		private string BuildSql(System.Xml.XmlNode node)
		{
			System.Text.StringBuilder sql = new System.Text.StringBuilder();

			// sql children are joined with spaces, and one is skipped when its condition fails.
			// Each eq, like, begins, ends or contains child adds a test on a column named Value:
			// the first test with WHERE, the rest with OR. Single quotes in the text are doubled.
			// For example, a sql child SELECT Value FROM T, then eq a'b, then begins x gives
			// SELECT Value FROM T WHERE Value='a''b' OR Value LIKE 'x%'.
			string op = " WHERE";
			foreach(System.Xml.XmlNode child in node.ChildNodes)
			{
				string clause = null;

				switch(string.Intern(child.Name))
				{
					case "sql":
						if(!EvalCondition(child))
							continue;

						if(sql.Length > 0)
							sql.Append(' ');
						sql.Append(child.InnerText.Trim());
						break;

					case "eq":
						clause = "='" + child.InnerText.Replace("'", "''") + "'"; break;
					case "like":
						clause = " LIKE '" + child.InnerText.Replace("'", "''") + "'"; break;
					case "begins":
						clause = " LIKE '" + child.InnerText.Replace("'", "''") + "%'"; break;
					case "ends":
						clause = " LIKE '%" + child.InnerText.Replace("'", "''") + "'"; break;
					case "contains":
						clause = " LIKE '%" + child.InnerText.Replace("'", "''") + "%'"; break;

					// Ignore comment node
					case "#comment":
					// Ignore @old@ node
					case "old":
						break;
				}

				if(clause != null)
				{
					sql.Append(op);
					sql.Append(@" Value");
					sql.Append(clause);
					op = " OR";
				}
			}

			return sql.ToString();
		}

		internal static bool ToBoolean(System.Xml.XmlAttribute attr)
		{
			if(attr == null)
				return false;

			string val = attr.Value;
			// The compare ignores case, so True and TRUE both count. A missing attribute or any
			// other text gives false.
			return String.Compare(val, "true", true) == 0;
		}

		internal static string ToString(System.Xml.XmlAttribute attr, string defaultValue)
		{
			if(attr == null)
				return defaultValue;

			return attr.Value;
		}
		internal bool EvalCondition(System.Xml.XmlNode node)
		{
			if(!EvalFeature(node))
				return false;

			if(!EvalCondition(node, "provider", Connection.Provider))
				return false;

			return true;
		}
		private bool EvalCondition(System.Xml.XmlNode node, string attributeName, string val)
		{
			System.Xml.XmlAttribute attr = node.Attributes[attributeName];
			if(attr == null)
				return true;

			string spec = attr.Value;
			// A leading ! negates the test, and both forms compare without regard to case, so
			// provider="!x" passes for every provider except x.
			if(spec[0] == '!')
				return String.Compare(spec.Substring(1), val, true) != 0;

			return spec.ToUpper() == val.ToUpper();
		}

		public static bool EvalFeature(System.Xml.XmlNode node)
		{
			System.Xml.XmlAttribute attr = node.Attributes["feature"];

			// No feature attribute means 'TRUE'
			if(attr != null)
			{
				string spec = attr.Value;
				// Every comma-separated entry must hold. For example, feature="a,!b" passes only
				// when a was added through AddFeature and b was not.
				string[] features = spec.Split(',');

				foreach(string spec1 in features)
				{
					bool isPositive;

					if(spec1[0] == '!')
						isPositive = false;
					else
						isPositive = true;

					string feature = isPositive? spec1 : spec1.Substring(1);
					object val = _features[feature];
					
					if(isPositive != (val != null && (bool) val))
						return false;
				}
			}

			return true;
		}
		public static void AddFeature(string feature)
		{
			// Features are process-wide, so adding one affects condition checks for every
			// connection.
			_features[feature] = true;
		}
	}
}
