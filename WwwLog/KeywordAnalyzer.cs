/*
 * Extracts search keywords from referrer URLs, using search-site definitions loaded from an XML
 * document. UpdateKeywords takes the cs_Referer_ rows still missing FK_Keywords or FK_Host and
 * resolves each URL's host to a search site. It stores the id of the host and, for rows missing
 * keywords, the id of the space-joined keyword string, adding one Keyword row per term. The host
 * is first corrected through SearchSites, and when no site matches, a reverse IP lookup through
 * the c_ip parameter writer of WwwLog.Current can be tried. GetKeywords(connection) prints each
 * keyword with the hit count of its referrer.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using Solveto.Data;
using Solveto.Data.DbInfo;
using System.Xml;
using Solveto.Data.Querying;

namespace WwwLog {
    public class KeywordAnalyzer {
        SearchSites _sites;

        public KeywordAnalyzer(XmlDocument doc) {
            _sites = new SearchSites(doc);
        }

        /// <summary>
        /// Shared zero-length result returned whenever no keywords are found.
        /// </summary>
        internal static string[] Empty = new string[0];

        private void CheckUrlForKeywordWarning(string url) {
        }

        public void UpdateKeywords(WwwLog wlog) {
            OleDbConnection connection = wlog.Connection;
            ConnectionInfo ci = wlog.ConnectionInfo;
            TableInfo table = ci.Tables["Keyword"];

            // Only rows still missing one of the two keys are loaded, so referrers already fully
            // resolved are not parsed again.
            using (OleDbCommand selectCommand = wlog.CreateCommand("SELECT * FROM cs_Referer_ WHERE FK_Keywords IS NULL OR FK_Host IS NULL")) {
                using (OleDbDataAdapter dataAdapter = new OleDbDataAdapter(selectCommand)) {
                    using (ci.CreateCommandBuilder(dataAdapter)) {
                        using (DataTable srcTable = new DataTable()) {
                            using (DataDictionary keywordsDictionary = new DataDictionary(connection, "Keywords", "Value", null, "id")) {
                                using (DataTable dstTable = table.CreateSchemaDataTable()) {
                                    using (DataDictionary hostDictionary = new DataDictionary(connection, "Host", "Value", null, "id")) {
                                        dataAdapter.Fill(srcTable);
                                        // Keyword values are cut to the length of the
                                        // Keyword.Value column before insertion.
                                        int maxLength = table.ColumnsInfo["Value"].MaxLength;

                                        int n = srcTable.Rows.Count;
                                        DateTime startTime = DateTime.Now;
                                        foreach (DataRow row in srcTable.Rows) {
                                            string url = (string)row["Value"];
                                            string resolvedHostName;
                                            string[] keywords = GetKeywords(url, out resolvedHostName);
                                            // FK_Host is recomputed for every loaded row, even one
                                            // that already has it; an unresolved host is stored as
                                            // the id of "".
                                            row["FK_Host"] = ParameterWriter.GetId(hostDictionary, resolvedHostName != null ? resolvedHostName : "");
                                            if (row.IsNull("FK_Keywords")) {
                                                // The keywords are joined with single spaces, so
                                                // ["red","shoes"] maps to the id of "red shoes", and
                                                // an empty result maps to the id of "".
                                                object idKeywords = ParameterWriter.GetId(keywordsDictionary, String.Join(" ", keywords));
                                                row["FK_Keywords"] = idKeywords;

                                                foreach (string keyword in keywords) {
                                                    // "cache:" terms stay in the joined string but get
                                                    // no row of their own in the Keyword table.
                                                    if (keyword.StartsWith("cache:")) {
                                                        continue;
                                                    }
                                                    DataRow newRow = dstTable.NewRow();
                                                    newRow["idKeywords"] = idKeywords;
                                                    newRow["Value"] = ColumnInfo.Trim(keyword, maxLength);
                                                    dstTable.Rows.Add(newRow);
                                                }
                                            }
                                        }
                                        TimeSpan t = DateTime.Now - startTime;
                                        // n counts the referrer rows loaded, and the per-item time
                                        // is the elapsed seconds divided by it.
                                        Trace.WriteLine(String.Format("Keyword parsing elapsed {0:hh\\:mm\\:ss} ({2} keywords, {1:F4}/keyword)", t, t.TotalSeconds / n, n), "TIME");
                                        // New Keyword rows are written before the referrer rows
                                        // get their new foreign keys.
                                        table.DefaultDataAdapter.Update(dstTable);
                                        dataAdapter.Update(srcTable);
                                        t = DateTime.Now - startTime;
                                        Trace.WriteLine(String.Format("Keyword update elapsed {0:hh\\:mm\\:ss} ({2} keywords, {1:F4}/keyword)", t, t.TotalSeconds / n, n), "TIME");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each referrer is joined to wwwlog rows by id to count its hits, and each non-empty
        /// keyword is printed with that count, separated by a tab. The same keyword coming from
        /// different referrers is printed on separate lines rather than summed. The reader and
        /// command are closed in the finally block even when parsing throws.
        /// </summary>
        public void GetKeywords(OleDbConnection connection) {
            OleDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT cs_Referer_.id, cs_Referer_.Value, Count(FK_cs_Referer_) As [Count] FROM cs_Referer_ INNER JOIN wwwlog ON cs_Referer_.id=wwwlog.FK_cs_Referer_ GROUP BY cs_Referer_.id, cs_Referer_.Value";
            cmd.CommandType = CommandType.Text;
            OleDbDataReader rs = cmd.ExecuteReader();
            try {
                while (rs.Read()) {
                    string val = (string)rs["Value"];
                    string[] kws = GetKeywords(val);

                    if (kws.Length == 0) {
                        CheckUrlForKeywordWarning(val);
                    } else {
                        foreach (string kw in kws) {
                            if (kw != String.Empty) {
                                Console.WriteLine(kw + "\t" + rs["Count"]);
                            }
                        }
                    }
                }
            } finally {
                rs.Close();
                cmd.Dispose();
            }
        }

        public string[] GetKeywords(string url) {
            string resolvedHostName;
            return GetKeywords(url, out resolvedHostName);
        }

        /// <summary>
        /// Any exception, such as an unparsable URL or a failed lookup, is traced under "URI" and
        /// yields Empty and a null host.
        /// </summary>
        private string[] GetKeywords(string url, out string resolvedHostName) {
            try {
                Uri uri = new Uri(url, true);
                SearchSite site = GetSearchSite(uri, out resolvedHostName);
                if (site == null) {
                    return Empty;
                }
                return site.GetKeywords(uri);
            } catch (Exception e) {
                Trace.WriteLine("Exception " + e.Message + ": " + url, "URI");

                resolvedHostName = null;
                return Empty;
            }
        }

        /// <summary>
        /// resolvedHostName receives the corrected host even when no site matches, so FK_Host can
        /// still be recorded. It changes to the reverse-lookup result only when that lookup returns
        /// a non-empty name, which is then used for a second site search.
        /// </summary>
        private SearchSite GetSearchSite(Uri uri, out string resolvedHostName) {
            string host = uri.Host;
            if (host == null || host.Length == 0) {
                resolvedHostName = null;
                return null;
            }
            resolvedHostName = host = SearchSites.CorrectHostName(host);

            SearchSite ret = _sites[host];
            if (ret != null) {
                return ret;
            }

            if (!WwwLog.Current.ReverseIpLookupForReferer) {
                return null;
            }
            // The "as" cast gives null when there is no c_ip writer or it is of another type, and
            // the lookup is then skipped.
            ParameterWriter.ForeignStringParameterWriterForIPAddress pw = WwwLog.Current.DataWriter.GetParameterWriter("c_ip") as ParameterWriter.ForeignStringParameterWriterForIPAddress;
            if (pw == null) {
                return null;
            }

            host = pw.GetHostByAddress(host, _sites);
            if (host == null || host.Length == 0) {
                return null;
            }
            resolvedHostName = host;
            return _sites[host];
        }
    }
}
