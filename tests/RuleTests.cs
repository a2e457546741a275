/*
 * Checks single rules of an import through the wlog command: text cut to its column, reverse
 * lookups by HostnameLookups, search-site decoding, NCSA time zone and include/exclude settings,
 * cleanup after a failed file, and the messages for wrong usage.
 */
using System.IO;
using System.Net;
using Xunit;
using static Wlog;

/// <summary>The rules, branches and error paths that the commands rest on.</summary>
public class RuleTests
{
	private readonly string dir = NewDir();

	private string Mdb { get { return Path.Combine(dir, "wwwlog.mdb"); } }

	[Fact]
	public void TextLongerThanItsColumn_IsCutAndTraced()
	{
		// The path has 301 characters and cs_uri_stem holds 255.
		string stem = "/" + new string('x', 300);
		var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-e", "HostnameLookups=None", W3C(dir, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET " + stem + " - 200 1 - -"));
		// The DATA.TRIM line names the table and the limit and shows the whole text, while the
		// column keeps the first 255 characters.
		Assert.Contains("DATA.TRIM: cs_uri_stem: cut to 255 characters: " + stem, run.Output);
		Assert.Equal(new[] { stem.Substring(0, 255) }, Texts(Mdb, "cs_uri_stem"));
	}

	[Fact]
	public void HostnameLookups_SourceNamesTheClient_RefererNamesTheRefererHost()
	{
		// The expected name comes from the same reverse lookup that wlog makes.
		string name = Dns.GetHostEntry(IPAddress.Loopback).HostName;
		string log = W3C(dir, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET / - 200 1 - http://127.0.0.1/search?q=x");
		Run(dir, "-d", "source.mdb", "-e", "HostnameLookups=Source", log);
		Run(dir, "-d", "referer.mdb", "-e", "HostnameLookups=Referer", log);
		string host = "SELECT h.Value FROM cs_Referer_ r INNER JOIN Host h ON h.id=r.FK_Host WHERE r.Value<>''";
		// Source replaces the client address with its name and leaves the referer host as written.
		// Referer does the reverse, as the next asserts show.
		Assert.Equal(new[] { name }, Texts(Path.Combine(dir, "source.mdb"), "c_ip"));
		Assert.Equal(new[] { "127.0.0.1" }, Rows(Path.Combine(dir, "source.mdb"), host));
		Assert.Equal(new[] { "127.0.0.1" }, Texts(Path.Combine(dir, "referer.mdb"), "c_ip"));
		Assert.Equal(new[] { name }, Rows(Path.Combine(dir, "referer.mdb"), host));
	}

	[Fact]
	public void SearchSites_DecodeTheirEncodingAndSplitOnIdeographicSpace()
	{
		var analyzer = new WwwLog.KeywordAnalyzer(WwwLog.WwwLog.LoadConfig("WwwLog.xml"));
		// Both URLs yield the same two words. Each query is decoded with the encoding set for its
		// site, and the second splits on a separator that Split counts as white space.
		Assert.Equal(new[] { "日本", "旅行" }, analyzer.GetKeywords("http://search.goo.ne.jp/web.jsp?MT=%C6%FC%CB%DC+%CE%B9%B9%D4"));
		Assert.Equal(new[] { "日本", "旅行" }, analyzer.GetKeywords("http://search.yahoo.co.jp/search?ei=UTF-8&p=%E6%97%A5%E6%9C%AC%E3%80%80%E6%97%85%E8%A1%8C"));
		// The host is matched whatever its case, the "#" part is dropped, and the empty words
		// between the "+" signs are removed.
		Assert.Equal(new[] { "a", "b" }, analyzer.GetKeywords("http://WWW.GOOGLE.COM/search?q=+a++b+#frag"));
		// A search URL without the keyword parameter gives no keywords.
		Assert.Empty(analyzer.GetKeywords("http://www.google.com/search?hl=en"));
	}

	[Fact]
	public void FileSettings_NcsaTimeZoneAndFileIncludeExclude()
	{
		File.WriteAllText(Path.Combine(dir, "access.log"),
			"127.0.0.1 - - [10/Oct/2006:13:55:36 +0900] \"GET /a.gif HTTP/1.0\" 200 10\n"
			+ "127.0.0.1 - - [10/Oct/2006:13:55:37 +0900] \"GET /b.html HTTP/1.0\" 200 10\n");
		// FileExclude "." matches every request, and FileInclude brings back the .gif one despite
		// its upper-case pattern. NcsaTimeZone=Negative adds the offset instead of taking it off,
		// so 13:55:36 becomes 22:55:36.
		Run(dir, "-d", "wwwlog.mdb", "-n", "-e", "HostnameLookups=None", "-e", "NcsaTimeZone=Negative", "-e", "FileExclude=.", "-e", "FileInclude=\\.GIF$", "access.log");
		Assert.Equal(new[] { "2006-10-10 22:55:36" }, Rows(Mdb, "SELECT [date] FROM wwwlog"));
	}

	[Fact]
	public void FailedRead_RemovesTheRowsOfThatFile()
	{
		W3C(dir, "ex061201.log", "2006-12-01 10:00:01 127.0.0.1 GET /ok - 200 1 - -");
		// The second line of ex061202.log has an impossible date. The read of that file fails
		// after "/lost" was written.
		W3C(dir, "ex061202.log", "2006-12-02 10:00:01 127.0.0.1 GET /lost - 200 1 - -", "2006-13-45 10:00:01 127.0.0.1 GET /bad - 200 1 - -");
		var run = Run(dir, "-d", "wwwlog.mdb", "-n", "-e", "HostnameLookups=None", "ex061201.log", "ex061202.log");
		// The run ends with code 1. The rows of the failed file are deleted, and those of the file
		// read before it stay.
		Assert.Equal(1, run.Code);
		Assert.Contains("Deleting current file in database: ex061202.log", run.Output);
		Assert.Equal(new[] { "/ok" }, Texts(Mdb, "cs_uri_stem"));
	}

	[Fact]
	public void Mistakes_EndInTheCodesOwnMessage()
	{
		// Each mistake ends with an exception message of wlog's own: no -d, a log file that does
		// not exist, and an unknown built-in after "!".
		Assert.Contains("Exception: No database specified", Run(dir, "-x", "SELECT 1").Output);
		Assert.Contains("Exception: File not found", Run(dir, "-d", "wwwlog.mdb", "missing.log").Output);
		Assert.Contains("Exception: Built-in command Nothing not found", Run(dir, "-d", "wwwlog.mdb", "-x", "!Nothing").Output);
	}
}
