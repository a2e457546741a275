/*
 * Runs wlog end to end as a user would, each test in its own directory from NewDir, and checks the
 * exit code, the console output and what the Access database holds afterwards. Most tests write
 * W3C logs with W3C, import them with -d, then read results back with Rows, which gives one string
 * per row with the fields joined by "|", and Texts, which gives the texts of one log field in row
 * order. Tests that run wlog more than once depend on what the first run left in the database,
 * such as files already read, Config variables and foreign tables.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;
using static Wlog;

/// <summary>wlog's commands, run as a user runs them: mono wlog.exe ...</summary>
public class CommandTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets a fresh directory and no test
	/// sees another's database.
	/// </summary>
	private readonly string dir = NewDir();

	private string Mdb { get { return Path.Combine(dir, "wwwlog.mdb"); } }

	/// <summary>
	/// The third line has fewer fields than the others, so it is rejected and only two rows reach
	/// wwwlog. The second referer holds a "cache:" word. The returned file name is passed straight
	/// to wlog as an argument.
	/// </summary>
	private string Log1()
	{
		return W3C(dir, "ex061201.log",
			"2006-12-01 10:00:01 127.0.0.1 GET /index.html - 200 1234 " + Chrome + " http://www.google.com/search?q=web+log&hl=en",
			"2006-12-01 10:00:02 127.0.0.1 GET /a.html x=1 404 0 Mozilla/5.0+(X11;+Linux+x86_64;+rv:120.0)+Gecko/20100101+Firefox/120.0 http://www.google.com/search?q=cache:abc+wlog",
			"2006-12-01 10:00:03 127.0.0.1 GET /short.html");
	}

	/// <summary>
	/// The first line has a referer and a user agent, the second is rejected as "Invalid NCSA
	/// format", and the third has neither and a "-" byte count. That byte count comes back as an
	/// empty sc_bytes.
	/// </summary>
	private const string Ncsa =
		"127.0.0.1 - frank [10/Oct/2006:13:55:36 +0900] \"GET /img.gif?s=1 HTTP/1.0\" 200 2326 \"http://www.bing.com/search?q=apache\" \"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)\"\n"
		+ "not a log line\n"
		+ "127.0.0.1 - - [10/Oct/2006:13:56:00 +0900] \"POST /form.cgi HTTP/1.1\" 304 -\n";

	[Fact]
	public void Help_NoArgumentsOrUnknownOption()
	{
		// Both an empty command line and an unknown option print the usage text and still end with
		// code 0.
		foreach (var args in new[] { new string[0], new[] { "-Z" } })
		{
			var run = Run(dir, args);
			Assert.Equal(0, run.Code);
			Assert.Contains("-d wwwlog.mdb : ", run.Output);
		}
	}

	[Fact]
	public void ImportW3C_WritesRowsKeywordsAndBrowsers_AndANewRunFindsTheSchemaUpToDate()
	{
		var run = Run(dir, "-d", "wwwlog.mdb", Log1());
		Assert.Equal(0, run.Code);
		Assert.Contains("Creating table wwwlog", run.Output);
		Assert.Contains("Line does not contain the same # of columns", run.Output);
		// The short third line is missing, and the id order keeps the order of the file.
		Assert.Equal(new[] { "2006-12-01 10:00:01|200|1234", "2006-12-01 10:00:02|404|0" }, Rows(Mdb, "SELECT [date], sc_status, sc_bytes FROM wwwlog ORDER BY id"));
		Assert.Equal(new[] { "/index.html", "/a.html" }, Texts(Mdb, "cs_uri_stem"));
		Assert.Equal(new[] { "-", "x=1" }, Texts(Mdb, "cs_uri_query"));
		Assert.Equal(new[] { "ex061201.log", "ex061201.log" }, Texts(Mdb, "filename"));
		// keywords of the referers; "cache:" words are no keywords
		Assert.Equal(new[] { "web log|log", "web log|web", "cache:abc wlog|wlog" },
			Rows(Mdb, "SELECT k.Value, w.Value FROM (cs_Referer_ r INNER JOIN Keywords k ON k.id=r.FK_Keywords) INNER JOIN Keyword w ON w.idKeywords=k.id ORDER BY r.id, w.Value"));
		// Only the referer that is not empty has a host, and that host is stored once, in the Host
		// table through FK_Host.
		Assert.Equal(new[] { "www.google.com" }, Rows(Mdb, "SELECT DISTINCT h.Value FROM cs_Referer_ r INNER JOIN Host h ON h.id=r.FK_Host WHERE r.Value<>''"));
		// Each user agent is split into browser, version and OS in its own row of cs_User_Agent_.
		Assert.Equal(new[] { "Chrome|120.0.0.0|Windows", "Firefox|120.0|Linux" },
			Rows(Mdb, "SELECT a.Browser, a.BrowserVersion, a.OS FROM wwwlog INNER JOIN cs_User_Agent_ a ON a.id=wwwlog.FK_cs_User_Agent_ ORDER BY wwwlog.id"));

		// On the second run the schema is found up to date and the file already read is skipped,
		// so the row count stays at 2.
		run = Run(dir, "-d", "wwwlog.mdb", "ex061201.log");
		Assert.DoesNotContain("Creating", run.Output);
		Assert.Contains("Skipping file ex061201.log", run.Output);
		Assert.Equal("2", Rows(Mdb, "SELECT Count(*) FROM wwwlog")[0]);
	}

	[Fact]
	public void ImportNcsa_AutoDetectedOrNamed_SkipsTheMalformedLine()
	{
		File.WriteAllText(Path.Combine(dir, "access.log"), Ncsa);
		// The same file is read once by format detection and once with -f NCSA, each into its own
		// database. Both must give the same rows.
		foreach (var args in new[] { new[] { "-d", "auto.mdb", "-e", "HostnameLookups=None", "access.log" }, new[] { "-d", "named.mdb", "-e", "HostnameLookups=None", "-f", "NCSA", "access.log" } })
		{
			var run = Run(dir, args);
			Assert.Equal(0, run.Code);
			Assert.Contains("Invalid NCSA format", run.Output);
			string mdb = Path.Combine(dir, args[1]);
			// The +0900 offset is taken off the local time, so 13:55:36 is stored as 04:55:36.
			Assert.Equal(new[] { "2006-10-10 04:55:36|200|2326", "2006-10-10 04:56:00|304|" }, Rows(mdb, "SELECT [date], sc_status, sc_bytes FROM wwwlog ORDER BY id"));
			Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, Texts(mdb, "c_ip"));
			Assert.Equal(new[] { "frank", "-" }, Texts(mdb, "cs_username"));
			Assert.Equal(new[] { "GET", "POST" }, Texts(mdb, "cs_method"));
			Assert.Equal(new[] { "/img.gif", "/form.cgi" }, Texts(mdb, "cs_uri_stem"));
			// The query is split off the path at "?". A missing query, referer or agent is stored
			// as empty text.
			Assert.Equal(new[] { "s=1", "" }, Texts(mdb, "cs_uri_query"));
			Assert.Equal(new[] { "http://www.bing.com/search?q=apache", "" }, Texts(mdb, "cs_Referer_"));
			Assert.Equal(new[] { "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)", "" }, Texts(mdb, "cs_User_Agent_"));
			Assert.Equal(new[] { "", "" }, Texts(mdb, "site"));
		}
	}

	[Fact]
	public void ImportDirectory_ReadsTheNewFilesAndTheLastOneReadAgain()
	{
		string logs = Path.Combine(dir, "logs");
		Directory.CreateDirectory(logs);
		W3C(logs, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET /1 - 200 1 - -");
		W3C(logs, "ex061202.log", "2006-12-02 10:00:01 127.0.0.1 GET /2 - 200 1 - -");
		// With -n and a directory, wlog reads the files it finds in that directory.
		Assert.Equal(0, Run(dir, "-d", "wwwlog.mdb", "-n", "logs").Code);
		// ex061202.log is rewritten with one more line before the second run.
		W3C(logs, "ex061202.log", "2006-12-02 10:00:01 127.0.0.1 GET /2 - 200 1 - -", "2006-12-02 10:00:02 127.0.0.1 GET /2b - 200 1 - -");
		// a "time" field without "date" takes the day of the #Date: line
		File.WriteAllText(Path.Combine(logs, "ex061203.log"), "#Date: 2006-12-03 00:00:00\n#Fields: time cs-uri-stem\n10:00:03 /3\n");
		Assert.Equal(0, Run(dir, "-d", "wwwlog.mdb", "-n", "logs").Code);
		// The second run reads ex061202.log again and ex061203.log for the first time, but not
		// ex061201.log. "/2" appears once, so the rows read before were replaced, not doubled.
		Assert.Equal(new[] { "/1", "/2", "/2b", "/3" }, Texts(Mdb, "cs_uri_stem"));
		Assert.Equal("2006-12-03 10:00:03", Rows(Mdb, "SELECT [date] FROM wwwlog ORDER BY id")[3]);
	}

	[Fact]
	public void ReadAgain_ReplacesTheRowsOfTheFile()
	{
		Run(dir, "-d", "wwwlog.mdb", "-n", Log1());
		var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-o", "ex061201.log");
		Assert.Contains("Reading file ex061201.log", run.Output);
		// -o reads a file that was already read. Ids 3 and 4 show that the two old rows were
		// deleted and the new ones took fresh identity values.
		Assert.Equal(new[] { "3", "4" }, Rows(Mdb, "SELECT id FROM wwwlog ORDER BY id"));
	}

	[Fact]
	public void DeleteOldData_RemovesOlderRowsAndUnusedForeignRows()
	{
		W3C(dir, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET /old - 200 1 - http://www.google.com/search?q=old");
		W3C(dir, "ex061202.log", "2006-12-02 10:00:01 127.0.0.1 GET /new - 200 1 - -");
		Run(dir, "-d", "wwwlog.mdb", "ex061201.log", "ex061202.log");
		// -a removes the rows older than the given day. It then removes the rows of foreign tables
		// that no row uses any longer, as the next three asserts check.
		Assert.Equal(0, Run(dir, "-d", "wwwlog.mdb", "-a", "2006/12/2").Code);
		Assert.Equal(new[] { "/new" }, Texts(Mdb, "cs_uri_stem"));
		Assert.Equal(new[] { "ex061202.log" }, Rows(Mdb, "SELECT Value FROM filename"));
		Assert.Equal(new[] { "/new" }, Rows(Mdb, "SELECT Value FROM cs_uri_stem"));
		Assert.Empty(Rows(Mdb, "SELECT Value FROM Keywords WHERE Value='old'"));
	}

	[Fact]
	public void Variables_SetKeptListedAndRemoved()
	{
		// Four -e forms: "site:=www1" is kept in Config, "server=s1" sets a value, "server-"
		// removes it, and the bare "s.*e" prints the variables, so site is listed and server is
		// not.
		var run = Run(dir, "-d", "wwwlog.mdb", "-e", "site:=www1", "-e", "server=s1", "-e", "server-", "-e", "s.*e");
		Assert.Contains("site=www1", run.Output);
		Assert.DoesNotContain("server=", run.Output);
		// Only the ":=" form is stored in the database.
		Assert.Equal(new[] { "site|www1" }, Rows(Mdb, "SELECT Name, Value FROM Config"));

		Run(dir, "-d", "wwwlog.mdb", "-n", "-e", "HostnameLookups=None", Log1());
		// The kept variable fills the site field of rows imported by a later run.
		Assert.Equal("www1", Texts(Mdb, "site")[0]);

		// "site:-" removes the variable from Config, so listing "site" afterwards prints nothing.
		run = Run(dir, "-d", "wwwlog.mdb", "-e", "site:-", "-e", "site");
		Assert.DoesNotContain("site=", run.Output);
		Assert.Empty(Rows(Mdb, "SELECT Name FROM Config"));
	}

	[Fact]
	public void Keywords_OfASearchUrl()
	{
		// -k prints each keyword on its own line. A host missing from the search configuration
		// yields no output.
		Assert.Equal("web\nlog\n", Run(dir, "-k", "http://www.google.com/search?q=web+log&hl=en").Output.Replace("\r", ""));
		Assert.Equal("", Run(dir, "-k", "http://www.example.com/search?q=web+log").Output);
	}

	[Fact]
	public void FileMatchColumns_NameTheColumnsOfTheReadCheck()
	{
		// -m names the columns of the "already read" check. The -T SQL trace shows that each FK_
		// column is compared with the id of its text.
		var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-m", "site,filename", "-T", "SQL", Log1());
		Assert.Matches(@"SELECT TOP 1 \* FROM \[wwwlog\] WHERE \[FK_site\]=\d+ AND \[FK_filename\]=\d+\r?\n", run.Output);

		// a column of wwwlog that holds its text itself
		Run(dir, "-d", "note.mdb", "-x", "ALTER TABLE wwwlog ADD COLUMN note nvarchar(50)");
		// The ALTER run first adds note, which keeps its own text. Then the first import with
		// note=a reads the file, and the next skips it because a row with the same note exists.
		Assert.Contains("Reading file", Run(dir, "-d", "note.mdb", "-n", "-e", "note=a", "-m", "note", "ex061201.log").Output);
		Assert.Contains("Skipping file", Run(dir, "-d", "note.mdb", "-n", "-e", "note=a", "-m", "note", "ex061201.log").Output);
		Assert.Equal(new[] { "a", "a" }, Rows(Path.Combine(dir, "note.mdb"), "SELECT note FROM wwwlog"));
	}

	[Fact]
	public void TimeZone_ShiftsTheLogTimes()
	{
		// -t 9 adds nine hours to each log time, so 10:00:01 becomes 19:00:01.
		Run(dir, "-d", "wwwlog.mdb", "-n", "-t", "9", Log1());
		Assert.Equal("2006-12-01 19:00:01", Rows(Mdb, "SELECT [date] FROM wwwlog ORDER BY id")[0]);
	}

	[Fact]
	public void TraceFilter_ShowsAndHidesCategories()
	{
		// -T takes a list of categories: SQL is shown and the leading "-" hides FILE.
		var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-T", "SQL,-FILE", Log1());
		Assert.Contains("SQL: BEGIN TRANSACTION", run.Output);
		Assert.DoesNotContain("FILE:", run.Output);
	}

	[Fact]
	public void MasterUrl_DownloadsTheNewerLogsAndImportsThem()
	{
		string logs = Path.Combine(dir, "logs");
		Directory.CreateDirectory(logs);
		string old = W3C(logs, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET /1 - 200 1 - -");
		// These are the files the fake master server serves. ex061201.log matches the local copy,
		// and ex061203.log is left out so that the server answers 404 for it.
		var served = new System.Collections.Generic.Dictionary<string, string> {
			{ "/logs/ex061201.log", File.ReadAllText(Path.Combine(logs, old)) },
			{ "/logs/ex061202.log", "#Fields: date time cs-uri-stem\n2006-12-02 10:00:01 /2\n" },
			{ "/logs/ex061204.log", "#Fields: date time cs-uri-stem\n2006-12-04 10:00:01 /4\n" },
		};
		// The port is random, so the test can collide with a port that is already in use.
		int port = new Random().Next(20000, 60000);
		var listener = new HttpListener();
		listener.Prefixes.Add("http://localhost:" + port + "/");
		listener.Start();
		var server = new Thread(() =>
		{
			try
			{
				for (;;)
				{
					// GetContext blocks until a request arrives. listener.Stop makes it throw, and
					// the empty catch then ends the loop.
					var context = listener.GetContext();
					string body;
					// For a path that is not served, body stays null, so the 404 answer has an
					// empty body.
					context.Response.StatusCode = served.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			}
			catch (Exception) { }
		});
		// As a background thread, the server cannot keep the test process alive.
		server.IsBackground = true;
		server.Start();
		try
		{
			// -u names the master URL and "logs" is the local directory. The files downloaded into
			// it are imported in the same run.
			var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-e", "HostnameLookups=None", "-u", "http://localhost:" + port + "/logs", "-y", "2", "logs");
			Assert.Equal(0, run.Code);
			Assert.Contains("Got new master log file: ex061204.log", run.Output);
			// The missing day is reported under HTTP.ERROR and does not stop the run, since
			// ex061204.log is still fetched.
			Assert.Contains("HTTP.ERROR: Searching master log file failed: ex061203.log: NotFound", run.Output);
			Assert.Equal(new[] { "/1", "/2", "/4" }, Texts(Mdb, "cs_uri_stem"));
			Assert.True(File.Exists(Path.Combine(logs, "ex061204.log")));
		}
		finally
		{
			// Stop runs even when an assert fails, which releases the port and ends the server
			// thread.
			listener.Stop();
		}
	}

	[Fact]
	public void Execute_SqlFilesProceduresAndBuiltins()
	{
		Run(dir, "-d", "wwwlog.mdb", "-n", Log1());
		// The fix.sql format: a ";" line is a comment, a trailing "\" joins the next line, and a
		// leading "-" lets that statement fail without a message.
		File.WriteAllText(Path.Combine(dir, "fix.sql"), "; a comment\nUPDATE wwwlog SET sc_status=410 \\\n WHERE sc_status=404\n-SELECT * FROM NoSuchTable\n");
		// Statements run in the order given. The file changes 404 to 410 before AutoMark, which is
		// matched by "^Auto", sets sc_bytes to 7 on those rows. Other does not match and is not
		// run.
		var run = Run(dir, "-d", "wwwlog.mdb", "-x", "CREATE PROCEDURE AutoMark AS UPDATE wwwlog SET sc_bytes=7 WHERE sc_status=410",
			"-x", "CREATE PROCEDURE Other AS DELETE FROM wwwlog", "-x", "<fix.sql", "-x", "^Auto", "-x", "!keyword");
		Assert.Equal(0, run.Code);
		Assert.Contains("Executing stored procedure: AutoMark", run.Output);
		Assert.DoesNotContain("procedure: Other", run.Output);
		Assert.DoesNotContain("NoSuchTable", run.Output);
		// The built-in !keyword prints each keyword with a tab and its count.
		Assert.Contains("web\t1", run.Output);
		Assert.Equal(new[] { "200|1234", "410|7" }, Rows(Mdb, "SELECT sc_status, sc_bytes FROM wwwlog ORDER BY id"));
		// a failed statement ends wlog with an error, and what follows it is not done
		run = Run(dir, "-d", "wwwlog.mdb", "-x", "SELECT * FROM Nowhere", "-x", "DELETE FROM wwwlog");
		Assert.Equal(1, run.Code);
		Assert.Contains("SQL FAILED: ", run.Output);
		// Both rows are still there, so the DELETE after the failed SELECT never ran.
		Assert.Equal(2, Rows(Mdb, "SELECT * FROM wwwlog").Count);

		run = Run(dir, "-d", "wwwlog.mdb", "-x", "!ClearKeywords");
		// !ClearKeywords empties Keyword.
		Assert.Empty(Rows(Mdb, "SELECT * FROM Keyword"));
		// Running the built-ins again on an existing database creates nothing. !UpdateKeywords
		// rebuilds the three keyword rows from the referers.
		run = Run(dir, "-d", "wwwlog.mdb", "-x", "!UpdateSchema", "-x", "!UpdateKeywords", "-x", "!UpdateAgents", "-x", "!CleanupForeignTables", "-x", "!AutoExec");
		Assert.Equal(0, run.Code);
		Assert.DoesNotContain("Creating", run.Output);
		Assert.Equal(3, Rows(Mdb, "SELECT * FROM Keyword").Count);
	}

	[Fact]
	public void SqlServerOption_IsRefused()
	{
		// -c is refused with code 1 and a message of its own.
		var run = Run(dir, "-c", "x");
		Assert.Equal(1, run.Code);
		Assert.Contains("Exception: -c is available only in wlog for SQL Server", run.Output);
	}

	[Fact]
	public void Database_AsUdlFileOrConnectionString_OtherProvidersRefused()
	{
		// The UDL file is written in UTF-16 (Encoding.Unicode) with its header lines, and its
		// connection string points at the same mdb.
		File.WriteAllText(Path.Combine(dir, "wlog.udl"), "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\nProvider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Mdb + "\r\n", System.Text.Encoding.Unicode);
		Assert.Equal(0, Run(dir, "-d", "wlog.udl", "-n", Log1()).Code);
		// A raw connection string reaches the same database, so the file read through the UDL is
		// skipped and still only two stems remain.
		Assert.Contains("Skipping file", Run(dir, "-d", "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Mdb, "ex061201.log").Output);
		Assert.Equal(2, Texts(Mdb, "cs_uri_stem").Count);

		// Providers other than Jet are refused with exit code 1.
		var run = Run(dir, "-d", "Provider=SQLOLEDB;Data Source=server;Initial Catalog=wlog", "ex061201.log");
		Assert.Equal(1, run.Code);
		Assert.Contains("Exception: Other database than MDB are not supported", run.Output);
	}
}
