/*
 * Groups rows of the wwwlog table into visitor sessions and stores, for each row, the id of the
 * row that began its session in idStart. Update reads rows ordered by site and date. It gets or
 * creates a session through GetSession, keyed by IP address plus user agent, and writes only the
 * idStart values that differ from what is stored. Sessions live in one static table shared by all
 * calls. A session ends once it runs longer than MaxDuration or stays idle longer than Timeout,
 * and a zero value turns that limit off.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Text;

namespace WwwLog
{
	public class Session
	{
		/// <summary>
		/// Static map from session key string to Session; it keeps state between rows and is
		/// emptied at site changes and when Update ends.
		/// </summary>
		static Hashtable _str2id = new Hashtable();

		public long StartId;
		DateTime StartTime;
		DateTime LastAccessTime;
		/// <summary>
		/// Zero turns off the total-length limit checked in IsValid.
		/// </summary>
		static public TimeSpan MaxDuration = TimeSpan.FromMinutes(60);
		/// <summary>
		/// Zero (the default) turns off the idle limit.
		/// </summary>
		static public TimeSpan Timeout = TimeSpan.Zero;

		static int SessionCount;
		static int SessionTimeoutCount;

		public static void Update(WwwLog wlog)
		{
			bool hasSessionStartIdColumn = wlog.TableInfo.HasColumn("idStart");
			if (!hasSessionStartIdColumn) {
				Trace.WriteLine("This database is not created for session tracking", "SESSION");
				return;
			}

			DateTime sws = DateTime.Now;
			int rows = 0;
			int nupdate = 0;
			SessionCount = 0;
			SessionTimeoutCount = 0;

			StringBuilder cmdTxt = new StringBuilder();
			cmdTxt.Append("SELECT id, idStart, FK_site, [date], FK_c_ip, FK_cs_User_Agent_ FROM wwwlog WITH (NOLOCK)");

			// When a DataWriter exists, it starts its file and may add a condition to the query.
			if (wlog.DataWriter != null) {
				wlog.DataWriter.BeginFile();
				wlog.DataWriter.GetSqlExpression(cmdTxt, " WHERE ", false, "site");
			}
			// Ordering by site then date lets the loop clear sessions at each site change and see
			// each visitor's hits in time order.
			cmdTxt.Append(" ORDER BY FK_site, [date]");

			using (OleDbCommand cmdSelect = wlog.CreateCommand(cmdTxt.ToString()))
			using (OleDbConnection connReadWrite = wlog.CreateConnection())
			using (OleDbCommand cmdUpdate = wlog.CreateCommand("UPDATE wwwlog SET idStart=? WHERE id=?", connReadWrite))
			using (OleDbCommand cmdBeginTransaction = wlog.CreateCommand("BEGIN TRANSACTION", connReadWrite))
			using (OleDbCommand cmdCommit = wlog.CreateCommand("COMMIT TRANSACTION", connReadWrite))
			{
				if (wlog.DefaultCommandTimeout >= 0) {
					cmdUpdate.CommandTimeout = wlog.DefaultCommandTimeout;
				}
				OleDbParameter paramStart = cmdUpdate.CreateParameter();
				paramStart.DbType = DbType.Int64;
				cmdUpdate.Parameters.Add(paramStart);
				OleDbParameter paramId = cmdUpdate.CreateParameter();
				paramId.DbType = DbType.Int64;
				cmdUpdate.Parameters.Add(paramId);

				Trace.WriteLine(cmdSelect.CommandText, "SQL");
				// The reader stays open on its own command while updates run on the separate
				// connReadWrite connection.
				OleDbDataReader reader = cmdSelect.ExecuteReader();
				Trace.WriteLine(string.Format("SQL for session tracking elapsed {0:hh\\:mm\\:ss}", DateTime.Now-sws), "TIME.TICK");

				try {
					cmdBeginTransaction.ExecuteNonQuery();

					int site1 = 0;
					while (reader.Read()) {
						long id = reader.GetInt64(0);
						int site = reader.GetInt32(2);
						DateTime dt = reader.GetDateTime(3);
						object ip = reader[4];
						object user_agent = reader[5];
						rows++;

						// Sessions never span sites, so the whole table is dropped when the site
						// id changes.
						if (site1 != site) {
							site1 = site;
							Clear();
						}
						else if (rows % 1000000 == 0) {
							// Every millionth row, expired sessions are pruned against the current
							// row's date to keep the table small.
							Clear(dt);
						}
						if (rows % WwwLog.TimeTickPerLines == 0) {
							TimeSpan ts1 = DateTime.Now - sws;
							Trace.WriteLine(string.Format("Session tracking elapsed {0:hh\\:mm\\:ss} ({2} rows, {1:F4}/row)", ts1, ts1.TotalSeconds/rows, rows), "TIME.TICK");
						}

						Session session = GetSession(dt, ip, user_agent);
						if (session.IsNewSession) {
							// The first row of a session stores NULL in idStart; it is written
							// only when a value is already there.
							if (!reader.IsDBNull(1)) {
								paramId.Value = id;
								paramStart.Value = DBNull.Value;
								cmdUpdate.ExecuteNonQuery();
								nupdate++;
							}
							// A nonzero StartId marks the session as started, so later rows link
							// to this row's id.
							session.StartId = id;
						}
						else {
							// Example: a session that began at id 500 writes 500 to a later row
							// whose idStart is NULL or 480, and skips one that already holds 500.
							if (reader.IsDBNull(1) || reader.GetInt64(1) != session.StartId) {
								paramId.Value = id;
								paramStart.Value = session.StartId;
								cmdUpdate.ExecuteNonQuery();
								nupdate++;
							}
							session.LastAccessTime = dt;
						}
						// Whenever the update count is a multiple of CommitPerLines, the open
						// transaction is committed and a new one begun.
						if (nupdate % WwwLog.CommitPerLines == 0) {
							cmdCommit.ExecuteNonQuery();
							cmdBeginTransaction.ExecuteNonQuery();
						}
					}
					cmdCommit.ExecuteNonQuery();
				}
				finally {
					reader.Close();
					Clear();
				}
			}

			TimeSpan ts = (DateTime.Now - sws);
			Trace.WriteLine(string.Format("Session tracking elapsed {0:hh\\:mm\\:ss} ({2} rows, {1:F4}/row)", ts, ts.TotalSeconds/rows, rows), "TIME");
			Trace.WriteLine(string.Format("{0} sessions found, {1} timeout, {2} entries changed", SessionCount, SessionTimeoutCount, nupdate), "SESSION");

		}

		/// <summary>
		/// Registers itself under its key and replaces any expired session stored there; StartId 0
		/// marks it as new until the caller sets it.
		/// </summary>
		private Session(DateTime dt, string idstr)
		{
			_str2id[idstr] = this;
			StartId = 0;
			StartTime = LastAccessTime = dt;
			SessionCount++;
		}

		public bool IsNewSession
		{
			get {
				return StartId == 0;
			}
		}

		private static Session GetSession(DateTime dt, object ip, object user_agent)
		{
			return GetSession(dt, ip.ToString(), user_agent.ToString(), null/*cookie*/);
		}

		public static Session GetSession(DateTime dt, string ip, string user_agent, string cookie)
		{
			if (cookie != null) {
				// An empty cookie or "-" counts as no cookie.
				if (cookie.Length == 0 || cookie == "-") {
					cookie = null;
				}
			}

			//! PATCH
			cookie = null;

			string idstr = GetSessionString(ip, user_agent, cookie);
			object o = _str2id[idstr];
			// When nothing is stored under the cookie key, a session stored under the plain IP and
			// agent key is moved to the cookie key.
			if (o == null && cookie != null) {
				string idstr0 = GetSessionString(ip, user_agent);
				if (idstr != idstr0) {
					o = _str2id[idstr0];
					if (o != null) {
						_str2id[idstr] = o;
						_str2id.Remove(idstr0);
					}
				}
			}
			if (o != null) {
				Session session = (Session)o;
				if (session.IsValid(dt)) {
					return session;
				}
				// An expired session is counted as a timeout and replaced by a new session under
				// the same key.
				SessionTimeoutCount++;
			}
			return new Session(dt, idstr);
		}

		public static void Clear(DateTime dt)
		{
			DateTime sws = DateTime.Now;
			ArrayList list = new ArrayList();
			int n = _str2id.Count;
			// Keys are collected first and removed afterwards, since a Hashtable cannot change
			// while it is enumerated.
			foreach (DictionaryEntry entry in _str2id) {
				Session session = (Session)entry.Value;
				if (session == null || !session.IsValid(dt)) {
					list.Add(entry.Key);
				}
			}
			foreach (string key in list) {
				_str2id.Remove(key);
			}
			Trace.WriteLine(string.Format("Removing expired sessions elapsed {0:hh\\:mm\\:ss} ({1} -> {2})", DateTime.Now-sws, n, _str2id.Count), "TIME.TICK");
		}

		public static void Clear()
		{
			_str2id.Clear();
		}

		private static string[] CookieIdNames = new string[] { "ASP.NET_SessionId=", "ASPSESSIONID" };
		
		private static string GetSessionString(string ip, string user_agent, string cookie)
		{
			if (cookie != null) {
				string[] cookies = cookie.Split(';');
				for (int i = 0; i < cookies.Length; ++i) {
					cookies[i] = cookies[i].Trim(new char[] { '+', ' ' });
				}
				// The names are tried in CookieIdNames order; for example, the cookie "a=1;
				// ASP.NET_SessionId=xyz" yields "ASP.NET_SessionId=xyz".
				foreach (string id_name in CookieIdNames) {
					foreach (string s in cookies) {
						if (s.StartsWith(id_name)) {
							return s;
						}
					}
				}
			}
			return GetSessionString(ip, user_agent);
		}

		private static string GetSessionString(string ip, string user_agent)
		{
			return ip + "." + user_agent;
		}

		public static string SessionCookieString
		{
			get {
				return string.Join(";", CookieIdNames);
			}
			set {
				// Splits on ';', trims '+' and spaces, and drops empty parts, so " A= ; ;B"
				// becomes the names "A=" and "B".
				string[] names = value.Split(';');
				ArrayList list = new ArrayList();
				foreach (string name0 in names) {
					string name = name0.Trim(new char[] { '+', ' ' });
					if (name.Length > 0) {
						list.Add(name);
					}
				}
				CookieIdNames = (string[])list.ToArray(typeof(string));
			}
		}

		public bool IsValid(DateTime dt)
		{
			// A date earlier than the start or last access (out of order) makes the session
			// invalid.
			TimeSpan duration = dt.Subtract(StartTime);
			if (duration < TimeSpan.Zero) {
				return false;
			}
			// Example: with MaxDuration at 60 minutes, a session started at 10:00 is invalid for a
			// hit at 11:01.
			if (MaxDuration != TimeSpan.Zero && duration > MaxDuration) {
				return false;
			}
			duration = dt.Subtract(LastAccessTime);
			if (duration < TimeSpan.Zero) {
				return false;
			}
			if (Timeout != TimeSpan.Zero && duration > Timeout) {
				return false;
			}
			return true;
		}
	}
}
