/*
 * Imports web server log files, in W3C extended or NCSA common/combined format, into a table named
 * wwwlog in a Jet database, and runs maintenance commands against that database. A path goes
 * through Read, which records the current file and uses FileMatchColumns to check whether the
 * file's rows already exist. It then parses the file line by line and gives each field to a shared
 * DataWriter built from the table's insert command, committing every 1000 rows. The connection,
 * ConnectionInfo and DataWriter are created on first use and shared by all methods, and opening
 * the connection triggers a schema check against the embedded XML configuration. Command strings
 * are routed by ExecuteCore to SQL script files, built-in operations, plain SQL or stored
 * procedures whose names match a pattern.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Solveto.Data;
using Solveto.Data.DbInfo;

namespace WwwLog
{
	/// <summary>
	/// Parser and importer of Web log files.
	/// </summary>

	public class WwwLog: IDisposable
	{
		private const string TableName = "wwwlog";
		/// <summary>
		/// Characters allowed in a column name; ReadFieldDef replaces every other character of a
		/// W3C field name with an underscore.
		/// </summary>
		private const string ColumnNameCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";
		/// <summary>
		/// Read(TextReader) commits and starts a new transaction each time the inserted row count
		/// reaches a multiple of this value.
		/// </summary>
		public const int CommitPerLines = 1000;
		/// <summary>
		/// Interval, in inserted rows, at which Read(TextReader) writes a timing line to the
		/// TIME.TICK trace category.
		/// </summary>
		public const int TimeTickPerLines = 10000;

		/// <summary>
		/// Holds the most recently constructed instance, because the parameterless constructor
		/// overwrites it each time.
		/// </summary>
		public static WwwLog	Current = null;

		/// <summary>
		/// Invariant English culture for every ParseExact call, so month abbreviations in NCSA
		/// dates such as "MMM" parse the same on any machine.
		/// </summary>
		internal static CultureInfo	cultureUs = new CultureInfo("en-US");

		public WwwLog()
		{
			Current = this;
		}

		public WwwLog(string connectionString) : this()
		{
			this.ConnectionString = connectionString;
		}

		private XmlDocument		_ConfigXml = null;

		/// <summary>
		/// Loads the configuration on first access and keeps it for later calls.
		/// </summary>
		public XmlDocument ConfigXml
		{
			get
			{
				if (_ConfigXml != null)
					return _ConfigXml;

				_ConfigXml = this.LoadConfig();

				return _ConfigXml;
			}
		}

		private XmlDocument LoadConfig()
		{
			return LoadConfig("WwwLog.xml");
		}

		/// <summary>
		/// First looks for the resource "WlogData." + filename in wlogdata.dll. Any exception,
		/// including a missing DLL or the FileNotFoundException for a missing resource, falls back
		/// to the resource "WwwLog." + filename in this assembly.
		/// </summary>
		public static XmlDocument LoadConfig(string filename)
		{
			try
			{
				Assembly assembly = System.Reflection.Assembly.LoadFrom("wlogdata.dll");
				return LoadConfig(assembly, "WlogData", filename);
			}
			catch (Exception)
			{
				Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
				return LoadConfig(assembly, typeof(WwwLog).Namespace, filename);
			}
		}

		/// <summary>
		/// The resource name is the namespace and file name joined by a dot, for example
		/// "WwwLog.WwwLog.xml".
		/// </summary>
		private static XmlDocument LoadConfig(Assembly assembly, string namespaceName, string filename)
		{
			string id = namespaceName + "." + filename;
			Stream stm = assembly.GetManifestResourceStream(id);
			if (stm == null)
				throw new FileNotFoundException("File not found", id);

			Trace.WriteLine("Loading from " + assembly.FullName, "CONFIG");

			XmlDocument	xml = new XmlDocument();
			xml.Load(stm);
			stm.Close();

			return xml;
		}

		public XmlNode ConfigRoot
		{
			get
			{
				return ConfigXml.DocumentElement;
			}
		}

		/// <summary>
		/// Format string: "{WwwLogFormat}:{DateTimeFormat}"
		/// </summary>
		public string	Format {
			set {
				// The split stops at two parts so the date format may contain colons:
				// "NCSA:dd/MMM/yyyy:HH:mm:ss" gives LogFormat NCSA and DateFormat
				// "dd/MMM/yyyy:HH:mm:ss". An empty part leaves the current value as it is, and the
				// enum name is matched case-insensitively.
				string[] parts = value.Split(new char[] {':'}, 2);
				if (parts.Length >= 1 && parts[0].Length > 0)
					this.LogFormat = (LogFormat)Enum.Parse(typeof(LogFormat), parts[0], true);
				if (parts.Length >= 2 && parts[1].Length > 0)
					DateFormat = parts[1];
			}
		}


		/// <summary>
		/// The log format.
		/// </summary>
		public LogFormat LogFormat		= LogFormat.Auto;

		/// <summary>
		/// The DateTime format.
		/// </summary>
		public string		DateFormat		= null;

		/// <summary>
		/// The time zone offset in hours. If <code>-24 &lt; TimeZoneOffset &lt; 24</code>, 
		/// the log time will be adjusted by TimeZoneOffset, otherwise
		/// ToLocalTime() will be used to convert the log time to the local time.
		/// </summary>
		public double		TimeZoneOffset	= 25;

		/// <summary>
		/// True for the default 25 and for any value at or beyond ±24, which selects conversion to
		/// the machine's local time.
		/// </summary>
		public bool TimeZoneIsLocal
		{
			get
			{
				return TimeZoneOffset <= -24 || TimeZoneOffset >= 24;
			}
		}

		/// <summary>
		/// Every DateTime passed to SetParameter goes through here. An offset of 9 moves a parsed
		/// time forward by 9 hours, while the local mode applies ToLocalTime, which converts a time
		/// of unspecified kind as if it were UTC.
		/// </summary>
		public DateTime ConvertTimeZone(DateTime dt)
		{
			if (TimeZoneIsLocal)
				// use local time
				dt = dt.ToLocalTime();
			else
				dt = dt.AddHours(TimeZoneOffset);

			return dt;
		}

		/// <summary>
		/// Specifies the time zone offset should be negated or not in NCSA format.
		/// </summary>
		public NcsaTimeZone	NcsaTimeZone	= NcsaTimeZone.Auto;

		/// <summary>
		/// Specifies whether or not reverse IP lookups should be used.
		/// </summary>
		public ReverseIpLookup ReverseIpLookup = ReverseIpLookup.All;

		/// <summary>
		/// True if reverse lookup for referers is enabled.
		/// </summary>
		public bool ReverseIpLookupForReferer
		{
			// ReverseIpLookup is treated as a bit set, so All enables this check together with the
			// source check below.
			get { return (ReverseIpLookup & ReverseIpLookup.Referer) != 0; }
		}

		/// <summary>
		/// True if reverse lookup for source is enabled.
		/// </summary>
		public bool ReverseIpLookupForSource
		{
			get { return (ReverseIpLookup & ReverseIpLookup.Source) != 0; }
		}

		public string ConnectionString
		{
			// Releases the current DataWriter and connection before replacing them. A connection
			// that IsJet rejects causes an exception after it has already been assigned.
			set {
				Dispose();
				Connection = ConnectionUtility.FromFile(value);
				if (!ConnectionUtility.IsJet(Connection))
					throw new ApplicationException("Other database than MDB are not supported");
			}
		}

		public OleDbConnection Connection = null;
			
		/// <summary>
		/// Opens a second, independent connection with the same connection string, leaving the
		/// shared Connection untouched.
		/// </summary>
		public OleDbConnection CreateConnection()
		{
			OleDbConnection connection = new OleDbConnection(this.Connection.ConnectionString);
			connection.Open();

			return connection;
		}

		public DataWriter		DataWriter	= null;

		private bool		IsUpgraded = false;
		private ConnectionInfo	_ConnectionInfo = null;

		/// <summary>
		/// Can be called more than once; the ConnectionString setter also calls it to drop the
		/// previous database.
		/// </summary>
		public void Dispose()
		{
			if (this.DataWriter != null)
			{
				this.DataWriter.Dispose();
				this.DataWriter = null;
			}

			if (Connection != null)
			{
				Connection.Dispose();
				Connection = null;
			}
		}

		/// <summary>
		/// Opens the shared connection only when it is closed, then runs the schema check. The
		/// check reaches ConnectionInfo, which calls back here, but the connection is open by then,
		/// so there is no second open.
		/// </summary>
		private void EnsureConnection()
		{
			OleDbConnection conn = this.Connection;
			if (conn == null)
				throw new ApplicationException("No database specified");

			if (conn.State == ConnectionState.Closed)
			{
				conn.Open();
				this.CheckSchemaVersion(false);
			}

		}

		/// <summary>
		/// Builds the DataWriter once, around the insert command for the wwwlog table. If opening
		/// the connection caused a schema upgrade, the upgrade follow-up runs here because it needs
		/// the new writer.
		/// </summary>
		private void EnsureDataAdapter()
		{
			if (this.DataWriter != null)
				return;

			EnsureConnection();

			TableInfo table = ConnectionInfo.Tables[TableName];
			OleDbCommand command = table.CreateInsertCommand();
			this.DataWriter		= new DataWriter(command);

			if (IsUpgraded)
				OnPostUpgrade();
		}

		public ConnectionInfo ConnectionInfo
		{
			// Subscribes OnBeforeUpgrade only when the instance is first fetched, so the handler
			// is attached once.
			get {
				if (_ConnectionInfo == null)
				{
					EnsureConnection();
					_ConnectionInfo = ConnectionInfo.GetInstance(Connection);
					_ConnectionInfo.BeforeUpgrade += new EventHandler(OnBeforeUpgrade);
				}

				return _ConnectionInfo;
			}
		}

		public TableInfo TableInfo
		{
			get {
				return ConnectionInfo.Tables[TableName];
			}
		}

		/// <summary>
		/// Row-scoped values are cleared before each log line is parsed, so they apply only to the
		/// row being built. The DataWriter must already exist.
		/// </summary>
		public void SetParameter(string name, string val)
		{
			DataWriter[name, Scope.Row] = val;
		}

		public void SetParameter(string name, DateTime val)
		{
			val = ConvertTimeZone(val);
			DataWriter[name, Scope.Row] = val;
		}

		/// <summary>
		/// Creates the DataWriter if needed, then hands the whole expression string to it.
		/// </summary>
		public void SetParameter(string expression)
		{
			EnsureDataAdapter();
			DataWriter.Eval(expression);
		}

		/// <summary>
		/// Timeout in seconds for database operation. Default to 3600 (1 hour).
		/// </summary>
		public int DefaultCommandTimeout = 3600;

		/// <summary>
		/// A negative DefaultCommandTimeout leaves the provider's default timeout in place.
		/// </summary>
		public OleDbCommand CreateCommand(OleDbConnection connection)
		{
			OleDbCommand command = connection.CreateCommand();
			if (DefaultCommandTimeout >= 0)
				command.CommandTimeout = DefaultCommandTimeout;

			return command;
		}

		public OleDbCommand CreateCommand()
		{
			return CreateCommand(this.Connection);
		}

		public OleDbCommand CreateCommand(string commandText, OleDbConnection connection)
		{
			OleDbCommand command = CreateCommand(connection);
			command.CommandText = commandText;
			return command;
		}

		public OleDbCommand CreateCommand(string commandText)
		{
			return CreateCommand(commandText, this.Connection);
		}

		/// <summary>
		/// The text contains a space, so ExecuteCore sends it as plain SQL. Like every Execute
		/// call, it first runs the schema check.
		/// </summary>
		public void BeginTransaction()
		{
			Execute("BEGIN TRANSACTION");
		}

		public void Commit()
		{
			Execute("COMMIT TRANSACTION");
		}

		/// <summary>
		/// Reformat the header line into array of column names.
		/// </summary>
		/// <param name="line">A header line starting with "#Fields: ".</param>
		/// <returns>An array of column names.</returns>
		private string[] ReadFieldDef(string line)
		{
			// Turns names such as "cs(User-Agent)" into "cs_User_Agent_", the same column names
			// the NCSA regex groups use, so both formats feed the same columns.
			string[] defs = line.Split(' ');
			for (int di = 0, de = defs.Length; di < de; di++)
			{
				char[] def = defs[di].ToCharArray();
				for (int i = 0, e = def.Length; i < e; i++)
				{
					if (ColumnNameCharacters.IndexOf(def[i])<0)
						def[i] = '_';
				}

				defs[di] = new string(def);
			}

			return defs;
		}

		/// <summary>
		/// Built on first read from the default columns site, server and filename. Only those for
		/// which the DataWriter has a parameter writer are kept, so the DataWriter must exist
		/// before this is read.
		/// </summary>
		public string[] FileMatchColumns
		{
			get
			{
				if (this._FileMatchColumns == null)
				{
					ArrayList list = new ArrayList();
					foreach (string dbcol in DefaultFileMatchColumns)
					{
						if (DataWriter.GetParameterWriter(dbcol) != null)
							list.Add(dbcol);
					}

					FileMatchColumns = (string[])list.ToArray(typeof(string));
				}

				return this._FileMatchColumns;
			}
			set
			{
				// A single empty string, such as splitting an empty option on a separator, means
				// no match columns at all.
				this._FileMatchColumns = (value.Length == 1 && value[0].Length == 0) ? new string[0] : value;
			}
		}

		/// <summary>
		/// Formats the SQL clause for the current file expressed as a combination of
		/// fields configured by FileMatchColumns.
		/// </summary>
		/// <returns>SQL expression.</returns>
		private string SqlFromClausureForMatch()
		{
			ConnectionInfo	info = this.ConnectionInfo;

			StringBuilder sb = new StringBuilder(" FROM ");
			info.Quote(sb, TableName);
			// The DataWriter appends the WHERE condition from its current values, which is why
			// SetCurrentFile must run first.
			DataWriter.GetSqlExpression(sb, " WHERE ", true);

			return sb.ToString();
		}

		/// <summary>
		/// Check if FIleMatchColumns columns contains the current file's parameters.
		/// </summary>
		private bool IsAlreadyRead(bool fOverWrite)
		{
			DateTime t0 = DateTime.Now;
			if (FileMatchColumns.Length == 0)
				return false;

			OleDbCommand command = CreateCommand();
			string whereClause = SqlFromClausureForMatch();
			command.CommandText = "SELECT TOP 1 *" + whereClause;
			Trace.WriteLine(command.CommandText, "SQL");
			OleDbDataReader reader = command.ExecuteReader();
			bool alreadyRead = reader.Read();
			reader.Close();
			if (alreadyRead)
			{
				if (fOverWrite)
				{
						command.CommandText = "DELETE " + TableName + whereClause;
						Trace.WriteLine(command.CommandText, "SQL");
						// Deleting a whole file's rows can take long, so the timeout is raised to
						// at least 180 seconds but never lowered.
						if (command.CommandTimeout < 180)
							command.CommandTimeout = 180;
						command.ExecuteNonQuery();

					alreadyRead = false;
				}
			}

			Trace.WriteLine(String.Format("Overwrite check elapsed {0:hh\\:mm\\:ss}", DateTime.Now - t0), "TIME");
			return alreadyRead;
		}

		private void DeleteCurrentFile()
		{
			Trace.WriteLine("Deleting current file in database: " + CurrentFileName, "FILE");
			if (this.FileMatchColumns == null)
			{
				Trace.WriteLine("Cannot do it because there is no file matching fields", "FILE");
				return;
			}

			OleDbCommand command = CreateCommand();
			string whereClause = SqlFromClausureForMatch();
			command.CommandText = "DELETE " + TableName + whereClause;
			Trace.WriteLine(command.CommandText, "SQL");
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// A directory is imported file by file; any other path is read as a single file. Both use
		/// the OverWrite field.
		/// </summary>
		public void Read(string path)
		{
			if (Directory.Exists(path))
			{
				ReadDirectory(path, OverWrite);
				return;
			}

			Read(path, OverWrite);
		}

		/// <summary>
		/// Read a log file specified by path.
		/// </summary>
		/// <param name="path">The path of a file to read.</param>
		/// <returns>True if the file was read, false if it was skipped.</returns>
		private bool Read(string path, bool fOverWrite)
		{
			if (!File.Exists(path))
				throw new FileNotFoundException("File not found", path);

			// Sets the file-scoped logpath and filename values that both the duplicate check and
			// the inserted rows rely on.
			SetCurrentFile(path);

			if (IsAlreadyRead(fOverWrite))
			{
				Trace.WriteLine("Skipping file " + path, "FILE");
				return false;
			}

			Trace.WriteLine("Reading file " + path, "FILE");

			this.DataWriter.BeginFile();

			DateTime dtStart = DateTime.Now;

			using (StreamReader stm = new StreamReader(path, Encoding.Default))
			{
				try {
					int	read = Read(stm);
					TotalLinesRead += read;
					DateTime dtEnd = DateTime.Now;
					TimeSpan elapsed = dtEnd - dtStart;
					Trace.WriteLine(String.Format("{0:hh\\:mm\\:ss} ({2} lines, {1:F4}/line) for file {3}", elapsed, elapsed.TotalSeconds/read, read, path), "TIME");
				} catch (Exception e) {
					// Rows are committed in batches of 1000, so a failure part way through would
					// leave a partial import. The file's rows are removed before the error is
					// rethrown, and any error from that cleanup is ignored.
					try {
						DeleteCurrentFile();
					} catch {
					}
					throw e;
				}

			}

			return true;
		}

		private void Read(string[] fileNames, bool fOverWrite)
		{
			foreach (string path in fileNames)
			{
				Read(path, fOverWrite);
			}
		}

		/// <summary>
		/// Log text fields whose value is matched to ones in the table column with the same name to specify 
		/// the log text file to read.
		/// </summary>
		private string[] _FileMatchColumns = null;

		private static readonly string[] DefaultFileMatchColumns = new string[] {
			"site", "server", "filename"
		};

		private static readonly string[] rgszNcsaGroups = {
			"c_ip", "cs_username", "cs_method", "sc_status", "sc_bytes",
			"cs_Referer_", "cs_User_Agent_"};

		/// <summary>
		/// If true, overrites the previously imported log by deleting 
		/// </summary>
		public bool		OverWrite	= false;

		private int	TotalLinesRead = 0;

		private static Regex	reNcsa	= null;

		/// <summary>
		/// The regex is built on first use and shared by all instances through the static field.
		/// </summary>
		private bool ReadLineNCSA(string line)
		{
			if (reNcsa == null)
				reNcsa = new RegexNcsaFormat();

			Match	m = reNcsa.Match(line);
			if (!m.Success)
			{
				Trace.WriteLine(WwwLogException.BuildMessage(this, "Invalid NCSA format", line), "PARSER");
				return false;
			}

			// Groups that did not take part in the match, such as the referer and agent in the
			// common format, are skipped, so those parameters stay cleared for the row.
			foreach (string parameter in rgszNcsaGroups)
			{
				Group txt = m.Groups[parameter];
				if (!txt.Success)
					continue;

				SetParameter(parameter, txt.Value);
			}

			DateTime	date = DateTime.ParseExact(m.Groups["date"].Value, DateFormat!=null?DateFormat:"dd/MMM/yyyy:HH:mm:ss", cultureUs.DateTimeFormat);
			int			tzOffset = int.Parse(m.Groups["tz"].Value);
			// The offset is parsed as a signed integer: "+0930" gives 930, which becomes 9 hours
			// and 30 minutes, and "-0530" gives -5 hours and -30 minutes.
			TimeSpan	tz = new TimeSpan(tzOffset/100, tzOffset%100, 0);

			// Auto decides once, on the first line, and stores the choice in the field for every
			// later line. It chooses Negative only when local time is in use and the machine's UTC
			// offset equals the log offset with its sign flipped. Normal subtracts the offset to
			// reach UTC.
			switch (this.NcsaTimeZone)
			{
			case NcsaTimeZone.Auto:
				// use negative time zone if available
				if (TimeZoneIsLocal && TimeZone.CurrentTimeZone.GetUtcOffset(date) == -tz)
				{
					Trace.WriteLine("Negative TimeZone detected and corrected: " + m.Groups["tz"].Value, "PARSER");
					this.NcsaTimeZone = NcsaTimeZone.Negative;
					goto case NcsaTimeZone.Negative;
				}
				else
				{
					this.NcsaTimeZone = NcsaTimeZone.Normal;
					goto case NcsaTimeZone.Normal;
				}

			case NcsaTimeZone.Normal:
				date -= tz;
				break;
			case NcsaTimeZone.Negative:
				date += tz;
				break;
			default:
				throw new WwwLogException(this, "Unknwon NcsaTimeZone: " + NcsaTimeZone, line);
			}
			SetParameter("date", date);

			// The URL is split at the first '?', or else at the first '#', into stem and query.
			// The separator itself belongs to neither part.
			string fullPath = m.Groups["url"].Value;
			int chParam = fullPath.IndexOf('?');
			if (chParam < 0)
				chParam = fullPath.IndexOf('#');
			if (chParam >= 0)
			{
				SetParameter("cs_uri_stem", fullPath.Substring(0, chParam));
				SetParameter("cs_uri_query", fullPath.Substring(chParam+1));
			} 
			else
				SetParameter("cs_uri_stem", fullPath);

			return true;
		}

		/// <summary>
		/// A line is rejected unless it has exactly as many space-separated values as the last
		/// #Fields header.
		/// </summary>
		private bool ReadLineW3C(string line, string[] fields, DateTime dtLog)
		{
			string[] parts = line.Split(' ');
			if (parts.Length != fields.Length)
			{
				Trace.WriteLine(WwwLogException.BuildMessage(this,
					String.Format("Line does not contain the same # of columns as #Fields: line: #Fields has {0} while the line has {1}",
						fields.Length, parts.Length), line), "PARSER");
				return false;
			}

			for (int i = 0, n = parts.Length; i < n; i++)
			{
				string field = fields[i];
				switch (field)
				{
				case "date":
					// A date column directly followed by a time column is merged into one DateTime
					// stored as "date". The index is then advanced so the time column is not
					// handled twice.
					if (i < n - 1 && fields[i + 1] == "time")
					{
						DateTime dt = DateTime.ParseExact(parts[i] + " " + parts[i + 1], "yyyy-M-d H:m:s", cultureUs);
						SetParameter("date", dt);
						++i;
					}
					else
						SetParameter(field, parts[i]);
					break;
				case "time":
					// A time column with no date column before it takes its day from the file's
					// #Date header.
					DateTime dtDate = dtLog.Date;
					DateTime dtTime = dtDate + DateTime.ParseExact(parts[i], "H:m:s", cultureUs).TimeOfDay;
					SetParameter("date", dtTime);
					break;
				default:
					SetParameter(field, parts[i]);
				break;
				}
			}

			return true;
		}

		/// <summary>
		/// Read lines of a log file from a text stream.
		/// </summary>
		private int Read(TextReader s)
		{
			EnsureDataAdapter();

			// The format is detected per file from the first non-empty line: '#' means W3C,
			// anything else means NCSA. The detected value is not written back to the LogFormat
			// field.
			LogFormat	lastFormat = this.LogFormat;
			string[]	fieldLine = null;
			bool		record = false;
			DateTime	dtLog = DateTime.MinValue;
			DateTime	dtTick = DateTime.Now;

			int	readerCount = 0;

			BeginTransaction();
			try
			{
				CurrentLineNumber = 0;

				for (;;)
				{
					string line = s.ReadLine();
					if (line == null)
						break;

					++this.CurrentLineNumber;

					line = line.Trim();
					if (line.Length == 0)
						continue;

					// Lines beginning with a NUL character are skipped.
					if (line[0] == 0)
						continue;

					if (lastFormat == LogFormat.Auto)
						lastFormat = line[0] == '#' ? LogFormat.W3C : LogFormat.NCSA;

					this.DataWriter.Clear(Scope.Row);
					switch (lastFormat)
					{
					case LogFormat.W3C:
						if (line[0] == '#')
						{
							// The header text is 9 characters long, so the field list starts at
							// index 9. Rows are recorded only while the current field list
							// contains cs_uri_stem.
							if (line.StartsWith("#Fields: "))
							{
								fieldLine = ReadFieldDef(line.Substring(9));
								record = Array.IndexOf(fieldLine, "cs_uri_stem") >= 0;
							}
							else if (line.StartsWith("#Date: "))
							{
								// "#Date: " is 7 characters long; this value supplies the day for
								// lines that have only a time column.
								dtLog = DateTime.ParseExact(line.Substring(7), "yyyy-M-d H:m:s", cultureUs);
							}

							continue;
						}
						else
						{
							if (!record)
								continue;

							if (!ReadLineW3C(line, fieldLine, dtLog))
								continue;
						}
						break;
					case LogFormat.NCSA:
						if (!ReadLineNCSA(line))
						{
							// The line is invalid, maybe a comment line. Skip to the next
							continue;
						}
						break;
					default:
						throw new WwwLogException(this, "No format in the list: " + this.LogFormat, line);
					}

					try
					{
						DataWriter.InsertRow();
						// Marks that Flush has new rows to post-process.
						fNeedAutoExec = true;
						++readerCount;

						if (readerCount % CommitPerLines == 0)
						{
							Commit();
							BeginTransaction();
						}

						if (readerCount % TimeTickPerLines == 0)
						{
							TimeSpan elapsed = DateTime.Now - dtTick;
							Trace.WriteLine(String.Format("{0:hh\\:mm\\:ss} ({2} lines, {1:F4}/line)", elapsed, elapsed.TotalSeconds/TimeTickPerLines, TimeTickPerLines), "TIME.TICK");
							dtTick = DateTime.Now;
						}
					}
					catch (Exception e)
					{
						throw new WwwLogException(this, "Database error", line, e);
					}
				}
			}
			finally
			{
				// The final commit runs even when an exception leaves the loop, so rows inserted
				// before the error are kept; the caller deletes them afterwards.
				Commit();
			}

			return readerCount;
		}

		public int CurrentLineNumber = 0;

		public string CurrentFileName = null;

		/// <summary>
		/// Ensures the DataWriter exists and stores the path and bare file name as file-scoped
		/// values for every row and match check.
		/// </summary>
		private void SetCurrentFile(string path)
		{
			CurrentFileName = path;
			string filename = Path.GetFileName(path);
			EnsureDataAdapter();
			DataWriter["logpath", Scope.File] = path;
			DataWriter["filename", Scope.File] = filename;
		}

		public string	MasterUrl = null;
		public int		MasterSearchDays = 3;

		private void ReadDirectory(string path, bool fOverWrite)
		{
			DirectoryInfo	dir = new DirectoryInfo(path);
			ReadDirectory(dir, fOverWrite);
		}

		public string		SubDirectoryAfterRead	= "{0:yyyy}";

		/// <summary>
		/// File names are sorted before reading. Without MasterUrl or OverWrite, files already in
		/// the database are skipped. When an unread file follows a read one, the loop steps back
		/// one index and reimports the read file with overwrite before moving on, since it may have
		/// grown. For example, with files 1 and 2 read and 3 new, file 2 is reimported, then file
		/// 3.
		/// </summary>
		private void ReadDirectory(DirectoryInfo dir, bool fOverWrite)
		{
			string path = dir.FullName;

			Trace.WriteLine("Reading directory: " + path, "DIR");
			DateTime t0 = DateTime.Now;
			TotalLinesRead = 0;

			string[] files = Directory.GetFiles(path);
			Array.Sort(files);

			// Read files until a newly written file is detected

			if (fOverWrite || MasterUrl != null)
			{
						Read(files, fOverWrite);
			}
			else
			{
				int fileCount = files.Length;
				bool lastReadFile = false;
				for (int i = 0; i < fileCount; i++)
				{
					string filename = files[i];
					SetCurrentFile(filename);
					bool currentReadFile = IsAlreadyRead(false);
					if (!currentReadFile)
					{
						if (lastReadFile)
						{
							filename = files[--i];
						}

						Read(filename, true);
					}
					else
						Trace.WriteLine("Skipping file " + filename, "FILE");

					lastReadFile = currentReadFile;
				}
			}

			// After the local files, new daily files are fetched from MasterUrl and read with
			// overwrite.
			if (MasterUrl != null)
			{
				Read(GetMasterFiles(path, files), true);
			}

			TimeSpan elapsed = DateTime.Now - t0;
			// The directory total is reset at the start of this method and accumulated by each
			// file read.
			Trace.WriteLine(String.Format("{0:hh\\:mm\\:ss} ({2} lines, {1:F4}/line) for directory {3}", elapsed, elapsed.TotalSeconds/TotalLinesRead, TotalLinesRead, path), "TIME");
		}

		/// <summary>
		/// The sub-directory name comes from formatting the date taken from the file name with
		/// SubDirectoryAfterRead; the default "{0:yyyy}" gives the four-digit year. A null or empty
		/// pattern leaves the file where it is.
		/// </summary>
		private void MoveToSubDirectory(string dir, string filename)
		{
			if (SubDirectoryAfterRead == null || SubDirectoryAfterRead.Length == 0)
				return;

			DateTime dt = ParseDateFromFileName(filename);
			string subdir = String.Format(SubDirectoryAfterRead, dt);
			subdir = Path.Combine(dir, subdir);
			if (!Directory.Exists(subdir))
				Directory.CreateDirectory(subdir);

			File.Move(Path.Combine(dir, filename), Path.Combine(subdir, filename));
		}

		/// <summary>
		/// Parse a file name to get a DateTime object.
		/// </summary>
		/// <returns>DateTime object represented by the 6 characters following the 2-character prefix of filename.</returns>
		private static DateTime ParseDateFromFileName(string filename)
		{
			// Ignores the first two characters and parses the next six as yyMMdd, as in the "ex" +
			// yyMMdd + ".log" names that GetMasterFiles builds.
			return DateTime.ParseExact(filename.Substring(2, 6), "yyMMdd", cultureUs);
		}

		private string[]  GetMasterFiles(string path, string[] files)
		{
			using WebClient	client = new WebClient();
			
			string url = MasterUrl;
			if (!url.EndsWith("/"))
				url += "/";
			
			client.BaseAddress = url;
			Uri	Url = new Uri(url);
			// User info such as "name:secret" in MasterUrl is split at ':' into the user name and
			// password for the download credentials.
			if (Url.UserInfo != null && Url.UserInfo.Length > 0)
			{
				string[] credentials = Url.UserInfo.Split(new char[] {':'});
				client.Credentials = new NetworkCredential(credentials[0], credentials[1]);
			}
			
			Trace.WriteLine("Checking master files at " + Url.Host, "HTTP");

			ArrayList masterFiles = null;

			Array.Sort(files);
			int fileCount = files.Length;
			if (fileCount == 0)
				throw new ApplicationException("No files in " + path);
			string lastFile = Path.GetFileName(files[fileCount-1]);
			DateTime lastDate = ParseDateFromFileName(lastFile);
			int noFileDays = MasterSearchDays;
			// The search starts at the day of the newest local file, so that file is downloaded
			// again, then moves one day at a time. A 404 uses up one of MasterSearchDays attempts
			// and a download restores the full count, so with 3 the search stops after three
			// missing days in a row. Any other web error is rethrown.
			for (; ; lastDate = lastDate.AddDays(1))
			{
				string filename = "ex" + lastDate.ToString("yyMMdd", cultureUs) + ".log";
				string localpath = Path.Combine(path, filename);

				try {
					client.DownloadFile(filename, localpath);
					Trace.WriteLine("Got new master log file: " + filename, "HTTP");
					noFileDays = MasterSearchDays;
				} catch (WebException e) {
					Trace.WriteLine("Searching master log file failed: " + filename + ": " + (e.Response != null ? ((HttpWebResponse)e.Response).StatusCode.ToString() : e.Message), "HTTP.ERROR");
					if (e.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
					{
						if (--noFileDays <= 0)
							break;

						continue;
					}
					else
						throw e;
				}

				if (masterFiles == null)
					masterFiles = new ArrayList();
				masterFiles.Add(localpath);
			}

			// When nothing was downloaded, the original local list is returned, and the caller
			// reads those files again with overwrite.
			if (masterFiles == null)
				return files;

			return (string[])masterFiles.ToArray(typeof(string));
		}

		/// <summary>
		/// Check the schema version in the database file.
		/// </summary>
		public void CheckSchemaVersion(bool fIgnoreVersion)
		{
			// Each schema element under the configuration root is applied in document order.
			XmlNodeList schemas = ConfigRoot.SelectNodes("schema");
			foreach (XmlNode schema in schemas)
			{
				ConnectionInfo.UpdateSchema(schema, fIgnoreVersion);
			}
		}

		/// <summary>
		/// Runs before a schema upgrade: it runs the ClearKeywords built-in, reloads the schema
		/// information and flags the upgrade for OnPostUpgrade.
		/// </summary>
		private void OnBeforeUpgrade(object sender, EventArgs e)
		{
			ExecuteCore("!ClearKeywords");

			ConnectionInfo.Refresh();
			IsUpgraded = true;
		}

		/// <summary>
		/// Rows with a zero or null site or server key are pointed at the dictionary id for the
		/// empty string. Columns without a dictionary are skipped.
		/// </summary>
		private void OnPostUpgrade()
		{
			string[] cols = new string[] {
				"site", "server"
			};

			foreach (string colname in cols)
			{
				DataDictionary dict = DataWriter.GetDataDictionary(colname);
				if (dict == null) continue;
				object id = dict.GetId("");
				ExecuteCore("UPDATE " + TableName + " SET FK_" + colname + "=" + id + " WHERE FK_" + colname + "=0 OR FK_" + colname + " IS NULL");
			}
		}

		/// <summary>
		/// Every public command first runs the schema check and, if a writer exists, calls its
		/// BeginFile.
		/// </summary>
		public void Execute(string cmd)
		{
			CheckSchemaVersion(false);
			if (DataWriter != null)
				DataWriter.BeginFile();

			this.ExecuteCore(cmd);
		}

		public bool RunAutoExec = true;

		private bool fNeedAutoExec = false;

		/// <summary>
		/// Runs AutoExec only when rows were inserted since the last flush and RunAutoExec is on.
		/// </summary>
		public void Flush()
		{
			if (!fNeedAutoExec || !RunAutoExec)
				return;
			AutoExec();
			fNeedAutoExec = false;
		}

		/// <summary>
		/// "^Auto" contains no space, so ExecuteCore treats it as a pattern and runs every stored
		/// procedure whose name begins with Auto.
		/// </summary>
		public void AutoExec()
		{
			Execute("!UpdateKeywords");
			Execute("!UpdateAgents");
			Execute("^Auto");
		}

		/// <summary>
		/// Execute a batch command line available as wwwlog.exe command option. Possible prefixes are:
		/// <ul>
		/// <li>&lt; - Execute SQL text file specified in the rest of cmdText.</li>
		/// <li>! - Execute built-in command in the rest of cmdText.</li>
		/// </ul>
		/// </summary>
		/// <param name="cmdText"></param>
		private void ExecuteCore(string cmdText)
		{
			// Text without a prefix that contains a space is run as SQL. A single word is used as
			// a regular expression over stored procedure names, and each matching procedure is
			// run.
			switch (cmdText[0])
			{
			case '<':
				StreamReader	stm = new StreamReader(cmdText.Substring(1));
				try {
					Execute(stm);
				} finally {
					stm.Close();
				}
				break;
			case '!':
				ExecuteBuiltin(cmdText.Substring(1));
				break;
			default:
				if (cmdText.IndexOf(' ') >= 0)
				{
					Execute(cmdText, CommandType.Text);
					return ;
				}

				foreach (string sp in this.ConnectionInfo.Procedures.FindKeys(new Regex(cmdText)))
				{
					Trace.WriteLine("Executing stored procedure: " + sp, "EXEC");
					Execute(sp, CommandType.StoredProcedure);
				}
				break;
			}
		}

		private void Execute(Stream stm)
		{
			StreamReader reader = new StreamReader(stm);

			Execute(reader);

			reader.Close();
		}

		/// <summary>
		/// Script format: blank lines and lines starting with ';' are skipped, and a trailing
		/// backslash joins the next trimmed line. "UPDATE t \" followed by "SET a=1" becomes
		/// "UPDATE t SET a=1". A leading '-' makes errors from that statement be ignored.
		/// </summary>
		private void Execute(StreamReader stm)
		{
			for (;;)
			{
				string ln = stm.ReadLine();
				if (ln == null)
					break;

				ln = ln.Trim();
				if (ln.Length == 0) continue;
				if (ln.StartsWith(";")) continue;

				while (ln.EndsWith("\\"))
				{
					String l2 = stm.ReadLine();
					if (l2 == null)
						// EOF
						throw new IOException("WwwLog.Execute: EOF unexpected");

					ln = ln.Substring(0, ln.Length-1) + l2.Trim();
				}

				bool	fShowError = true;

				if (ln.StartsWith("-"))
				{
					ln = ln.Substring(1, ln.Length-1);
					fShowError = false;
				}

				Execute(ln, CommandType.Text, true, fShowError);
			}
		}

		private void Execute(string cmdText, CommandType cmdType, bool fShowCommand, bool fShowError)
		{
			using (OleDbCommand command = this.CreateCommand())
			{
				command.CommandText = cmdText;
				command.CommandType = cmdType;
				Execute(command, fShowCommand, fShowError);
			}
		}
		

		/// <summary>
		/// The command text is traced only after it succeeds. When fShowError is false, an
		/// exception is discarded without any trace.
		/// </summary>
		private void Execute(OleDbCommand cmd, bool fShowCommand, bool fShowError)
		{
			try {
				cmd.ExecuteNonQuery();
				if (fShowCommand)
					Trace.WriteLine(cmd.CommandText, "SQL");
			} catch (Exception e) {
				if (fShowError) {
					Trace.WriteLine(String.Format("SQL FAILED: {0}\n{1}", e.Message, cmd.CommandText));
					throw;
				}
			}
		}

		private void Execute(string cmdText, CommandType cmdType)
		{
			Execute(cmdText, cmdType, true, true);
		}

		private void Execute(OleDbCommand cmd)
		{
			Execute(cmd, true, true);
		}

		private void ExecuteBuiltin(string cmdText)
		{
			Trace.WriteLine("Executing bulit-in: " + cmdText, "EXEC");
			// Names are matched case-insensitively. Any other non-empty name is looked up as an
			// embedded SQL script and then as an embedded schema XML. A name without a dot gets
			// the resource prefix and suffix added for both lookups.
			switch (cmdText.ToLower())
			{
			case "keyword":
				KeywordAnalyzer keyword = new KeywordAnalyzer(ConfigXml);
				keyword.GetKeywords(Connection);
				return ;
			case "updatekeywords":
				KeywordAnalyzer analyzer = new KeywordAnalyzer(ConfigXml);
				EnsureDataAdapter();
				analyzer.UpdateKeywords(this);
				return;
			case "updateagents":
				XmlNode browserElement = ConfigRoot.SelectSingleNode("browser");
				BrowserUpdater updater = new BrowserUpdater(browserElement);
				updater.Update(Connection);
				return ;
			case "updateschema":
				CheckSchemaVersion(true);
				return ;
			case "cleanupforeigntables":
				CleanupForeginTables();
				return ;
			case "autoexec":
				AutoExec();
				return ;
			default:
				if (cmdText.Length == 0)
				{
					return ;
				}

				string name = cmdText;
				if (name.IndexOf('.') < 0)
					name = "WwwLog.SQL." + cmdText + ".SQL";

				Assembly	assembly = Assembly.GetExecutingAssembly();
				Stream stm = assembly.GetManifestResourceStream(name);
				if (stm != null)
				{
					Execute(stm);
					stm.Close();
					return ;
				}

				name = "WwwLog.Dbm." + cmdText + ".xml";
				stm = assembly.GetManifestResourceStream(name);
				if (stm == null)
					throw new ApplicationException("Built-in command " + cmdText + " not found");

				XmlDocument xml = new XmlDocument();
				xml.Load(stm);
				stm.Close();

				// An embedded schema is applied with the version check ignored, the same as
				// "updateschema".
				ConnectionInfo.UpdateSchema(xml.DocumentElement, true);
				return ;
			}
		}

		public void DeleteOldData(string dt)
		{
			// The date text must look like "2/15/2020"-style year, month, day joined by slashes in
			// the order yyyy/M/d, for example year first then month then day.
			DeleteOldData(DateTime.ParseExact(dt, "yyyy/M/d", cultureUs));
		}

		/// <summary>
		/// Builds a Jet-style "DELETE [table] FROM [table]" statement for rows older than dt. When
		/// a DataWriter exists, its own conditions are joined with AND. Lookup rows left without
		/// references are then removed.
		/// </summary>
		public void DeleteOldData(DateTime dt)
		{
			EnsureConnection();
			ConnectionInfo info = ConnectionInfo;

			StringBuilder sql = new StringBuilder("DELETE ");
			info.Quote(sql, TableName);
			sql.Append(" FROM ");
			info.Quote(sql, TableName);
			sql.Append(" WHERE [date] < ?");
			if (DataWriter != null)
			{
				DataWriter.BeginFile();
				DataWriter.GetSqlExpression(sql, " AND ", false);
			}

			using (OleDbCommand command = CreateCommand(sql.ToString()))
			{
				OleDbParameter param = command.CreateParameter();
				param.DbType = DbType.DateTime;
				param.Value = dt;
				command.Parameters.Add(param);

				Execute(command);
			}

			CleanupForeginTables();
		}
		/// <summary>
		/// wwwlog is cleaned first, so referer rows it no longer uses are removed before the
		/// cs_Referer_ table's own foreign keys are examined.
		/// </summary>
		private void CleanupForeginTables()
		{
			CleanupForeginTables(TableName);
			CleanupForeginTables("cs_Referer_");
		}

		private void CleanupForeginTables(string table)
		{
			// Only the schema is loaded, to list the column names; no rows are read.
			using (OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM " + table, this.Connection))
			using (DataTable dt = new DataTable(table))
			{
				adapter.FillSchema(dt, SchemaType.Source);
				foreach (DataColumn dc in dt.Columns)
				{
					CleanupForeginTable(dc);
				}
			}
		}

		private void CleanupForeginTable(DataColumn column)
		{
			string name = column.ColumnName;
			// A column named FK_x is taken to reference the id column of table x.
			if (!name.StartsWith("FK_"))
				return;
			string tableName = column.Table.TableName;
			string foreignTableName = name.Substring(3);

			// Deletes rows of the referenced table that no row of this table points to, found with
			// a LEFT JOIN where the key is null. Jet needs the "table.*" form after DELETE.
			Execute("DELETE " + foreignTableName + (ConnectionUtility.IsJet(Connection) ? ".*" : "") + " FROM " + foreignTableName + " LEFT JOIN " +
				tableName + " ON " + foreignTableName + ".id=" + tableName + "." + name + " WHERE " + tableName + "." + name + " Is Null");
		}

		public class BuildNoSqlServer
		{
			public BuildNoSqlServer()
			{
			}
		}
	}

	/// <summary>
	/// NCSA common and combined log format: %h %l %u [%t] "%r" %>s %b [ "%{Referer}i" "%{User-agent}i"]
	/// </summary>
	public class RegexNcsaFormat : Regex
	{
		/// <summary>
		/// Matches host, user, bracketed date and signed four-digit zone, the quoted request with
		/// its method and URL, the status, and a byte count or '-'. The quoted referer and agent
		/// pair is optional, covering both the common and combined forms. With ExplicitCapture only
		/// the named groups capture, and their names match the W3C column names.
		/// </summary>
		public RegexNcsaFormat()
			: base(@"^(?<c_ip>\S+) \S+ (?<cs_username>\S+) \[(?<date>[^\]]+) (?<tz>[+-]\d{4})\] ""(?<cs_method>\S+) (?<url>\S+)[^""]*"" (?<sc_status>\d+) (?:(?<sc_bytes>\d+)|-)(?: ""(?<cs_Referer_>[^""]*)"" ""(?<cs_User_Agent_>[^""]*)"")?",
			RegexOptions.ExplicitCapture | RegexOptions.Compiled)
		{
		}
	}
}
