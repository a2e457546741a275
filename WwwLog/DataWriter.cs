/*
 * Collects the values of the log row being written and pushes them into the parameters of an
 * insert command. Values live in three case-insensitive tables indexed by Scope, and a lookup
 * searches from Scope.Row down to Scope.Global. The Global table is seeded first from the
 * connection's global properties and then from the Config table, and Eval can change it at run
 * time. BeginFile turns some of these settings into WwwLog.Current options and file filters.
 * InsertRow then checks cs_uri_stem against those filters, copies every value into its
 * ParameterWriter and runs the insert. GetSqlExpression reuses the same parameter values to build
 * an equality condition.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Solveto.Data;
using Solveto.Data.DbInfo;
using Solveto.Data.Querying;

namespace WwwLog {
    public class DataWriter : IDisposable {
        public OleDbCommand InsertCommand;
        public OleDbConnection Connection {
            get {
                return InsertCommand.Connection;
            }
        }
        public ConnectionInfo ConnectionInfo {
            get {
                return ConnectionInfo.GetInstance(Connection);
            }
        }

        /// <summary>
        /// One table per Scope value, indexed by (int)scope; keys compare case-insensitively.
        /// </summary>
        private Hashtable[] _hashes = new Hashtable[3];
        private DataDictionary Config;
        private Hashtable _params;

        public DataWriter(OleDbCommand cmd) {
            this.InsertCommand = cmd;

            for (int i = 0; i < _hashes.Length; i++) {
                _hashes[i] = CollectionsUtil.CreateCaseInsensitiveHashtable();
            }

            // The parameter writers are built from the command's parameters and are later looked
            // up by column name.
            CreteParameterWriters(cmd);
            Config = new DataDictionary(cmd.Connection, "Config", "Name", "Value");
            // Config is read second into the same Global table, so a Config entry overrides a
            // global property with the same key.
            ReadConfig(this.ConnectionInfo.GlobalProperties);
            ReadConfig(Config);
        }

        /// <summary>
        /// Only the command and the Config dictionary are released; the connection reached through
        /// InsertCommand is not closed here.
        /// </summary>
        public void Dispose() {
            if (InsertCommand != null) {
                InsertCommand.Dispose();
                InsertCommand = null;
            }
            if (Config != null) {
                Config.Dispose();
                Config = null;
            }
        }

        /// <summary>
        /// Reads or writes exactly one scope; the getter yields null for an absent key.
        /// </summary>
        public object this[string key, Scope scope] {
            get {
                return _hashes[(int)scope][key];
            }
            set {
                _hashes[(int)scope][key] = value;
            }
        }

        /// <summary>
        /// The getter returns the first non-null value from Scope.Row down to Scope.Global, so a
        /// Row value hides a Global one with the same key; the setter always writes Row scope.
        /// </summary>
        public object this[string key] {
            get {
                for (int scope = (int)Scope.Row; scope >= (int)Scope.Global; scope--) {
                    object val = this[key,(Scope)scope];
                    if (val != null) {
                        return val;
                    }
                }
                return null;
            }
            set {
                this[key,Scope.Row] = value;
            }
        }

        /// <summary>
        /// Convert.ToString turns a missing (null) value into "", which the checks in BeginFile
        /// rely on.
        /// </summary>
        public string GetString(string key) {
            return Convert.ToString(this[key]);
        }

        private static char[] expressionSeparator = new char[] {'='};

        /// <summary>
        /// Accepts "name=value" to set a Global value and "name-" to remove one, while a bare word
        /// without '=' is used as a regex that traces every matching Global key. A ':' at the end
        /// of the name also stores or deletes the entry in the Config table, so "Timeout:=60" saves
        /// 60 there and sets it globally, and "Timeout:-" deletes it from both.
        /// </summary>
        public void Eval(string expression) {
            string[] splitted = expression.Split(expressionSeparator, 2);
            string name = splitted[0].Trim();
            string val = null;

            if (splitted.Length == 1) {
                if (!name.EndsWith("-")) {
                    Regex re = new Regex(splitted[0]);
                    foreach (string key in _hashes[(int)Scope.Global].Keys) {
                        if (re.IsMatch(key)) {
                            Trace.WriteLine(key + "=" + this[key, Scope.Global]);
                        }
                    }
                    return;
                }
                name = name.Substring(0, name.Length-1).TrimEnd();
            } else if (splitted.Length != 2) {
                throw new System.ApplicationException("Expression must be in the form of name=value");
            } else {
                val = splitted[1].Trim();
            }
            // Eval only ever changes Global scope; Row values with the same key keep hiding the
            // result.
            Scope scope = Scope.Global;

            if (name.EndsWith(":")) {
                name = name.Substring(0, name.Length-1).TrimEnd();
                DataDictionary dic = Config;
                if (val == null) {
                    DataRow row = dic.DeleteRow(name);
                    if (row != null) {
                        dic.Update(row);
                    }
                } else {
                    dic.Update(dic.SetValue(name, val));
                }
            }

            if (val == null) {
                _hashes[(int)scope].Remove(name);
            } else {
                this[name,scope] = val;
            }
        }

        /// <summary>
        /// Copies every key of the dictionary into Global scope, replacing existing values.
        /// </summary>
        private void ReadConfig(DataDictionary dic) {
            foreach (string key in dic.Keys) {
                this[key,Scope.Global] = dic[key];
            }
        }

        public void Clear(Scope scope) {
            _hashes[(int)scope].Clear();
        }

        private void CreteParameterWriters(OleDbCommand cmd) {
            _params = ParameterWriter.Create(cmd);
        }

        /// <summary>
        /// Returns null for a column with no writer.
        /// </summary>
        public ParameterWriter GetParameterWriter(string columnName) {
            return (ParameterWriter)_params[columnName];
        }

        /// <summary>
        /// Returns null when the column has no ParameterWriter.
        /// </summary>
        public DataDictionary GetDataDictionary(string name) {
            ParameterWriter pw = GetParameterWriter(name);
            if (pw == null) {
                return null;
            }
            return pw.ForeginDataDictionary;
        }

        /// <summary>
        /// Settings that resolve to "" leave the current option untouched, and the enum names are
        /// parsed case-insensitively, so an unknown name throws. CommandTimeout updates both the
        /// default and the insert command. The two file regexes are rebuilt on every call and
        /// cleared when empty, so InsertRow filters nothing until this has run.
        /// </summary>
        public void BeginFile() {
            string val = GetString("HostnameLookups");
            if (val != "") {
                WwwLog.Current.ReverseIpLookup = (ReverseIpLookup)Enum.Parse(typeof(ReverseIpLookup), val, true);
            }
            val = GetString("NcsaTimeZone");
            if (val != "") {
                WwwLog.Current.NcsaTimeZone = (NcsaTimeZone)Enum.Parse(typeof(NcsaTimeZone), val, true);
            }
            val = GetString("CommandTimeout");
            if (val != "") {
                WwwLog.Current.DefaultCommandTimeout = InsertCommand.CommandTimeout = Convert.ToInt32(val);
            }
            val = GetString("FileInclude");
            this.RegexFileInclude = val != "" ? new Regex(val, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled) : null;
            val = GetString("FileExclude");
            this.RegexFileExclude = val != "" ? new Regex(val, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled) : null;
        }

        private Regex RegexFileInclude, RegexFileExclude;

        /// <summary>
        /// A skipped row never reaches the parameters, so they keep the previous row's values.
        /// </summary>
        public void InsertRow() {
            if (IsSkip) {
                return;
            }
            CopyToParameter();
            InsertRowCore();
        }

        /// <summary>
        /// An include match keeps the row even when the exclude pattern also matches, and a row the
        /// include pattern misses is still kept unless exclude matches. With include "\.aspx$" and
        /// exclude "^/img/", "/img/a.aspx" is kept, "/img/a.gif" is skipped and "/b.gif" is kept.
        /// cs_uri_stem must be set while a filter is active, since Regex.IsMatch throws on null.
        /// </summary>
        private bool IsSkip {
            get {
                if (this.RegexFileInclude != null) {
                    string val = (string)this["cs_uri_stem"];
                    if (RegexFileInclude.IsMatch(val)) {
                        return false;
                    }
                }
                if (this.RegexFileExclude != null) {
                    string val = (string)this["cs_uri_stem"];
                    if (RegexFileExclude.IsMatch(val)) {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Uses the same Row-to-Global search as the one-key indexer, but for every parameter
        /// writer; a writer is given null when no scope holds its key, so each parameter is written
        /// on every call.
        /// </summary>
        private void CopyToParameter() {
            foreach (DictionaryEntry ent in _params) {
                string key = (string)ent.Key;
                ParameterWriter pw = (ParameterWriter)ent.Value;

                bool csaved = false;
                for (int scope = (int)Scope.Row; scope >= (int)Scope.Global; scope--) {
                    object val = _hashes[scope][key];

                    if (val != null) {
                        pw.Write(val);
                        csaved = true;
                        break;
                    }
                }
                if (!csaved) {
                    pw.Write(null);
                }
            }
        }

        private void InsertRowCore() {
            this.InsertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Uses WwwLog.Current.FileMatchColumns as the column list.
        /// </summary>
        public void GetSqlExpression(StringBuilder expression, string prefix, bool fIncludeEmptyValues) {
            GetSqlExpression(expression, prefix, fIncludeEmptyValues, WwwLog.Current.FileMatchColumns);
        }

        /// <summary>
        /// Refreshes the parameters first, so the condition reflects the current values. A column
        /// is skipped when it has no writer, or when it has no value and fIncludeEmptyValues is
        /// false. A foreign-key column is compared as FK_col against the raw parameter value, and
        /// any other column as a quoted string with each ' doubled. The caller's prefix precedes
        /// the first term and " AND " every later one, so prefix " WHERE " with two columns gives "
        /// WHERE a='it''s' AND FK_b=12", with names quoted by ConnectionInfo.Quote.
        /// </summary>
        public void GetSqlExpression(StringBuilder expression, string prefix, bool fIncludeEmptyValues, params string[] columns) {
            CopyToParameter();
            ConnectionInfo ci = this.ConnectionInfo;

            foreach (string col in columns) {
                if (fIncludeEmptyValues || this[col] != null) {
                    ParameterWriter pw = GetParameterWriter(col);

                    if (pw != null) {
                        string val = pw.Parameter.Value.ToString();

                        if (pw.IsForeignKey) {
                            expression.Append(prefix);
                            ci.Quote(expression, "FK_" + col);
                            expression.Append("=" + val);
                        } else {
                            expression.Append(prefix);
                            ci.Quote(expression, col);
                            expression.Append("='" + val.Replace("'", "''") + "'");
                        }
                        prefix = " AND ";
                    }
                }
            }
        }
    }
}
