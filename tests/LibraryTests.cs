/*
 * Calls the library directly, without the wlog command, against a fresh lib.mdb path for each test
 * instance. Schemas are built from XML through ConnectionInfo, then filled and read through
 * DataDictionary. The remaining tests use in-memory DataTables, connection strings and command
 * lines, and need no database. Results are checked with the shared Rows helper or with the
 * returned objects.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ObvaDex;
using Solveto.Data;
using Solveto.Data.DbInfo;
using Xunit;
using static Wlog;

/// <summary>The library calls, reached by other programs.</summary>
public class LibraryTests
{
	private readonly string mdb = Path.Combine(NewDir(), "lib.mdb");

	/// <summary>
	/// Parses XML text into a document for UpdateSchema and for the GetSchemaXml checks.
	/// </summary>
	private static XmlDocument Xml(string text)
	{
		var doc = new XmlDocument();
		doc.LoadXml(text);
		return doc;
	}

	/// <summary>
	/// Color is created with two seeded rows. Of the three conditional tables, the provider one is
	/// skipped on Jet, the one with "!NoSuchFeature" is created because that feature is absent, and
	/// the one with "NoSuchFeature" is skipped.
	/// </summary>
	private const string ColorSchema = @"<schema version='1.0'>
		<table name='Color'>
			<column name='Code' type='varchar' length='8' primarykey='true' />
			<column name='Value' type='nvarchar' length='20' />
			<row><Code>R</Code><Value>Red</Value></row>
			<row><Code>G</Code><Value>Green</Value></row>
		</table>
		<table name='OnlySqlServer' provider='SQLOLEDB'><column name='x' type='integer' /></table>
		<table name='WithoutFeature' feature='!NoSuchFeature'><column name='x' type='integer' /></table>
		<table name='WithFeature' feature='NoSuchFeature'><column name='x' type='integer' /></table>
		<view name='RedColor'><sql>SELECT Code FROM Color</sql><eq>Red</eq></view>
		<procedure name='AddBlue'><sql>INSERT INTO Color (Code, [Value]) VALUES ('B', 'Blue')</sql></procedure>
	</schema>";

	[Fact]
	public void UpdateSchema_TablesRowsViewsProceduresConditionsAndVersion()
	{
		var connection = Jet.CreateConnection(mdb);
		var info = ConnectionInfo.GetInstance(connection);
		int upgrades = 0;
		// Counts how many UpdateSchema calls fire BeforeUpgrade.
		info.BeforeUpgrade += (s, e) => upgrades++;
		info.UpdateSchema(Xml(ColorSchema), false);
		Assert.Equal(new[] { "G|Green", "R|Red" }, Rows(mdb, "SELECT Code, [Value] FROM Color ORDER BY Code"));
		Assert.Equal(new[] { "R" }, Rows(mdb, "SELECT Code FROM RedColor"));
		Assert.NotNull(info.Views["RedColor"]);
		// FindKeys returns the names that the regular expression matches.
		Assert.Equal(new[] { "AddBlue" }, info.Procedures.FindKeys(new Regex("Blue")));
		Assert.NotNull(info.Tables["WithoutFeature"]);
		Assert.Null(info.Tables["WithFeature"]);
		Assert.Null(info.Tables["OnlySqlServer"]);
		Assert.Equal("1.0", info.SchemaVersion);
		// The column's length attribute becomes the MaxLength seen through ColumnsInfo.
		Assert.Equal(20, info.Tables["Color"].ColumnsInfo["Value"].MaxLength);

		// a newer version adds a column and fills it in the rows already there
		string v11 = ColorSchema.Replace("'1.0'", "'1.1'").Replace("<row><Code>R</Code><Value>Red</Value></row>",
			"<row><Code>R</Code><Value>Red</Value><Hex>FF0000</Hex></row><column name='Hex' type='varchar' length='6' />");
		// The 1.1 schema adds Hex to the existing table and writes FF0000 into the R row already
		// there. G gets no value.
		info.UpdateSchema(Xml(v11), false);
		Assert.Equal(new[] { "G|Green|", "R|Red|FF0000" }, Rows(mdb, "SELECT Code, [Value], Hex FROM Color ORDER BY Code"));
		// The older 1.0 schema and a second 1.1 schema with another Hex value follow. The asserts
		// show that only two of the four calls fire BeforeUpgrade, and that neither later call
		// changes the version or the stored Hex.
		info.UpdateSchema(Xml(ColorSchema), false);
		info.UpdateSchema(Xml(v11.Replace("FF0000", "000000")), false);
		Assert.Equal(2, upgrades);
		Assert.Equal("1.1", info.SchemaVersion);
		Assert.Equal("FF0000", Rows(mdb, "SELECT Hex FROM Color WHERE Code='R'")[0]);

		// An index element without attributes makes UpdateSchema throw ApplicationException.
		Assert.Throws<ApplicationException>(() => info.UpdateSchema(Xml("<schema><index /></schema>"), true));
		connection.Dispose();

		// A ConnectionInfo built from a connection string owns its connection, so Dispose closes
		// it.
		var own = new ConnectionInfo(Jet.GetConnectionString(mdb));
		own.Dispose();
		Assert.Equal(ConnectionState.Closed, own.Connection.State);
	}

	[Fact]
	public void DataDictionary_GetIdSetValueDeleteRowFindKeys()
	{
		var connection = Jet.CreateConnection(mdb);
		ConnectionInfo.GetInstance(connection).UpdateSchema(Xml(@"<schema>
			<table name='Word'><column name='id' type='integer' identity='true' /><column name='Value' type='nvarchar' length='10' /></table>
			<table name='Setting'><column name='Name' type='varchar' length='10' primarykey='true' /><column name='Value' type='nvarchar' length='50' /></table>
		</schema>"), true);

		// Word maps each Value to an identity id. GetId adds a value it has not seen and returns
		// the same id for a repeat.
		var words = new DataDictionary(connection, "Word", "Value", null, "id");
		object alpha = words.GetId("alpha");
		Assert.NotEqual(alpha, words.GetId("beta"));
		Assert.Equal(alpha, words.GetId("alpha"));
		bool added, trimmed;
		// The value has 16 characters and the column holds 10, so it is added cut to "abcdefghij"
		// and both flags are set. As the third value added, it gets id 3.
		words.GetId("abcdefghijklmnop", out added, out trimmed);
		Assert.True(added && trimmed);
		Assert.Equal(new[] { alpha + "|alpha", "abcdefghij" }, new[] { Rows(mdb, "SELECT id, Value FROM Word WHERE Value='alpha'")[0], Rows(mdb, "SELECT Value FROM Word WHERE id=3")[0] });

		// Setting is a name/value dictionary without an id column. Each change is written by
		// passing what SetValue or DeleteRow returns to Update.
		var settings = new DataDictionary(connection, "Setting", "Name", "Value");
		settings.Update(settings.SetValue("a", "1"));
		settings.Update(settings.SetValue("b", "2"));
		// Setting "a" again overwrites its value instead of adding a row, so only "a|3" is left.
		settings.Update(settings.SetValue("a", "3"));
		settings.Update(settings.DeleteRow("b"));
		Assert.Equal(new[] { "a" }, settings.FindKeys(new Regex(".")));
		Assert.Equal(new[] { "a|3" }, Rows(mdb, "SELECT Name, Value FROM Setting"));
		// A new dictionary over the same table reads the stored value, so the change reached the
		// database.
		Assert.Equal("3", new DataDictionary(connection, "Setting", "Name", "Value").GetString("a"));
		// GetId is refused on a dictionary that has no id column.
		Assert.Throws<InvalidOperationException>(() => settings.GetId("a"));
		// Clear takes effect in the table only after Update.
		settings.Clear();
		settings.Update();
		Assert.Empty(Rows(mdb, "SELECT Name FROM Setting"));
		connection.Dispose();
	}

	[Fact]
	public void HashIndex_FollowsRowChanges()
	{
		var table = new DataTable();
		table.Columns.Add("Name");
		table.Rows.Add("a");
		// The index follows later changes to the table: added rows, changed keys and rejected
		// changes.
		var index = new HashIndex(table.Columns[0]);
		Assert.Same(table.Rows[0], index["a"]);
		table.Rows.Add("c");
		Assert.Same(table.Rows[1], index["c"]);
		table.Rows[0]["Name"] = "b";
		Assert.Same(table.Rows[0], index["b"]);
		// After a key changes, the old key no longer finds the row.
		Assert.Null(index["a"]);
		table.AcceptChanges();
		table.Rows[0]["Name"] = "x";
		// RejectChanges sets the key back to "b", and the index follows it.
		table.RejectChanges();
		Assert.Same(table.Rows[0], index["b"]);
		Assert.Null(index["x"]);
	}

	public class Doubler
	{
		/// <summary>
		/// Reached only by name, through ComLateBindObject.InvokeMethod.
		/// </summary>
		public void Twice(ref object value) { value = (int)value * 2; }
	}

	[Fact]
	public void ComLateBindObject_RefArgumentComesBack()
	{
		object value = 21;
		// The doubled value comes back through the ref argument: 21 becomes 42.
		new ComLateBindObject(new Doubler()).InvokeMethod("Twice", ref value);
		Assert.Equal(42, value);
	}

	[Fact]
	public void GetSchemaXml_AndColumnTrim()
	{
		var table = new DataTable("T");
		DataColumn id = table.Columns.Add("id", typeof(int));
		id.AutoIncrement = true;
		table.PrimaryKey = new[] { id };
		table.Columns.Add("Name", typeof(string)).MaxLength = 20;
		var xml = Xml(TableInfo.GetSchemaXml(table)).DocumentElement;
		Assert.Equal("T", xml.GetAttribute("name"));
		// An AutoIncrement column left at the default seed and step is written with identity
		// "0,1".
		Assert.Equal("0,1", ((XmlElement)xml.SelectSingleNode("column[@name='id']")).GetAttribute("identity"));
		Assert.Equal("20", ((XmlElement)xml.SelectSingleNode("column[@name='Name']")).GetAttribute("length"));
		// The primary key is written as an index element whose columns are joined with commas, as
		// the two-column key below shows.
		Assert.Equal("id", ((XmlElement)xml.SelectSingleNode("index")).GetAttribute("columns"));
		table.PrimaryKey = new[] { id, table.Columns["Name"] };
		Assert.Equal("id,Name", ((XmlElement)Xml(TableInfo.GetSchemaXml(table)).DocumentElement.SelectSingleNode("index")).GetAttribute("columns"));

		string val = "abcdef";
		// Trim returns true when it cuts: "abcdef" with 3 becomes "abc".
		Assert.True(ColumnInfo.Trim(ref val, 3));
		Assert.Equal("abc", val);
		// A length of 0 leaves the value as it is and returns false. A negative length, or a
		// column that is not a string column, throws InvalidOperationException.
		Assert.False(ColumnInfo.Trim(ref val, 0));
		Assert.Equal("abc", ColumnInfo.Trim("abc", 5));
		Assert.Throws<InvalidOperationException>(() => ColumnInfo.Trim(ref val, -1));
		Assert.Throws<InvalidOperationException>(() => ColumnInfo.Trim(ref val, id));
	}

	[Fact]
	public void ConnectionUtility_FilesStringsAndProviders()
	{
		// A .mdb file name becomes a Jet connection with the full path as its data source. A .txt
		// name gives null.
		var jet = ConnectionUtility.FromFile("x.mdb");
		Assert.True(ConnectionUtility.IsJet(jet));
		Assert.Equal(Path.GetFullPath("x.mdb"), ConnectionUtility.GetDataSource(jet.ConnectionString));
		Assert.Null(ConnectionUtility.FromFile("x.txt"));

		const string sql = "Provider=SQLOLEDB;Data Source=srv;Initial Catalog=db;Integrated Security=SSPI";
		// Text that is not a file name is taken as a connection string, and its provider decides
		// IsSqlServer, IsJet or IsOracle.
		var server = ConnectionUtility.FromFile(sql);
		Assert.True(ConnectionUtility.IsSqlServer(server) && !ConnectionUtility.IsJet(server) && !ConnectionUtility.IsOracle(server));
		Assert.True(ConnectionUtility.IsOracle(ConnectionUtility.FromFile("Provider=MSDAORA;Data Source=ora")));
		Assert.Equal("srv", ConnectionUtility.GetDataSource(sql));
		Assert.Equal("db", ConnectionUtility.GetInitialCatalog(sql));
		Assert.Null(ConnectionUtility.GetInitialCatalog("Provider=MSDAORA;Data Source=ora"));
		// ChangeConnectionString replaces the data source and catalog. Null arguments keep the old
		// values and return the string unchanged.
		Assert.Equal("Provider=SQLOLEDB;Data Source=srv2;Initial Catalog=db2;Integrated Security=SSPI", ConnectionUtility.ChangeConnectionString(sql, "srv2", "db2"));
		Assert.Equal(sql, ConnectionUtility.ChangeConnectionString(sql, null, null));

		string udl = Path.ChangeExtension(mdb, ".udl");
		// The UDL is written in UTF-16 with its header lines. FromUdlFile and FromFile both return
		// the connection string after the header.
		File.WriteAllText(udl, "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n" + sql + "\r\n", System.Text.Encoding.Unicode);
		Assert.Equal(sql, ConnectionUtility.FromUdlFile(udl).ConnectionString.TrimEnd());
		Assert.Equal(sql, ConnectionUtility.FromFile(udl).ConnectionString.TrimEnd());
		File.WriteAllText(udl, "not a udl", System.Text.Encoding.Unicode);
		// A file without the UDL header throws InvalidCastException.
		Assert.Throws<InvalidCastException>(() => ConnectionUtility.FromUdlFile(udl));
	}

	[Fact]
	public void CommandLineParser_AndTraceFilter()
	{
		// In "ab:c:", a ":" after a letter marks an option that takes a value.
		var options = new CommandLineParser("ab:c:", false);
		Assert.Equal(new[] { "prog", "-a", "two words", "x" }, CommandLineParser.SplitCommandLine("prog -a \"two words\" x"));
		// Values may be attached, as in -bval, or separate and quoted, as in -c "c v".
		var parser = new CommandLineParser(options, "prog -a -bval -c \"c v\" file1", false);
		Assert.True(parser.Read());
		Assert.Equal('a', parser.Option);
		// AppendArguments with false adds arguments that ReadToEnd then consumes. With true they
		// are read at once.
		parser.AppendArguments("prog file2", false);
		parser.ReadToEnd();
		Assert.Equal(new[] { "file1", "file2" }, parser.Arguments);
		parser.AppendArguments("prog file3", true);
		Assert.Equal(new[] { "file1", "file2", "file3" }, parser.Arguments);
		// A lone "-" is an argument, not an option.
		Assert.Equal(new[] { "-", "x" }, new CommandLineParser(options, "prog - x", true).Arguments);
		Assert.True(parser.HasOption('a'));
		Assert.False(parser.HasOption('x'));
		Assert.Equal("val", parser.GetString('b'));
		Assert.Equal("c v", parser.GetString('c'));
		// GetString on an option without a value throws.
		Assert.Throws<InvalidOperationException>(() => parser.GetString('a'));
		// With true the constructor reads the whole command line, so the unknown -z throws there
		// and the exception names it.
		Assert.Equal('z', Assert.Throws<CommandLineParser.InvalidOptionException>(() => new CommandLineParser(options, "prog -a -z", true)).Option);
		// With false nothing is read yet, so asking for Arguments throws.
		Assert.Throws<InvalidOperationException>(() => new CommandLineParser(options, "prog x", false).Arguments);

		var filter = new WwwLog.TraceFilter();
		var text = new StringWriter();
		filter.BaseTraceListener = new TextWriterTraceListener(text);
		// After "A, -B", lines of A are written with an "A: " prefix, B and C are dropped, and a
		// line with no category is written bare.
		filter.ParseOptions("A, -B");
		foreach (string category in new[] { "A", "B", "C", null })
			filter.WriteLine("m", category);
		// These settings add to the earlier ones: "*" shows C, "-A" hides A, and B stays hidden
		// from before, so only "C: n" is written.
		filter.ParseOptions("*,-A");
		foreach (string category in new[] { "A", "B", "C" })
			filter.WriteLine("n", category);
		filter.ParseOptions("-*");
		filter.WriteLine("o", "B");
		filter.Flush();
		Assert.Equal("A: m\nm\nC: n\n", text.ToString().Replace("\r", ""));
	}

	[Fact]
	public void SessionUpdate_ReportsThisDatabaseIsNotMadeForSessions()
	{
		var text = new StringWriter();
		var listener = new TextWriterTraceListener(text);
		// Adds a listener to catch the SESSION trace. The finally block takes it off again so no
		// other test writes into it.
		Trace.Listeners.Add(listener);
		var wlog = new WwwLog.WwwLog(mdb);
		try
		{
			// On a database without session tables, Update reports this through Trace and does not
			// throw.
			WwwLog.Session.Update(wlog);
		}
		finally
		{
			Trace.Listeners.Remove(listener);
			wlog.Dispose();
		}
		listener.Flush();
		Assert.Contains("SESSION: This database is not created for session tracking", text.ToString());
	}
}
