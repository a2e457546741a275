using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.OleDb;
using System.Diagnostics;
using System.Net;
using WwwLog;

namespace Solveto.Data.Querying {
    /// <summary>
    /// Writes the value of a log field into a parameter of the INSERT command.
    /// A column named FK_&lt;field&gt; stores the id of the field's text in the table &lt;field&gt;.
    /// </summary>
    public class ParameterWriter {
        public readonly OleDbParameter Parameter;
        public readonly DataDictionary ForeginDataDictionary;

        public ParameterWriter(OleDbParameter parameter, DataDictionary foreginDataDictionary) {
            Parameter = parameter;
            ForeginDataDictionary = foreginDataDictionary;
        }

        public bool IsForeignKey {
            get {
                return ForeginDataDictionary != null;
            }
        }

        /// <summary>
        /// One writer per parameter of cmd, keyed by the log field it takes.
        /// </summary>
        public static Hashtable Create(OleDbCommand cmd) {
            Hashtable writers = CollectionsUtil.CreateCaseInsensitiveHashtable();
            foreach (OleDbParameter parameter in cmd.Parameters) {
                string name = parameter.SourceColumn;
                // A source column such as FK_cs_uri_stem gives the field cs_uri_stem. Its text is
                // stored as an id from the table of that name, through the columns Value and id.
                // The field c_ip gets the address writer. Field names are matched
                // case-insensitively.
                if (name.StartsWith("FK_")) {
                    name = name.Substring(3);
                    DataDictionary dictionary = new DataDictionary(cmd.Connection, name, "Value", null, "id");
                    writers[name] = name == "c_ip" ? new ForeignStringParameterWriterForIPAddress(parameter, dictionary) : new ParameterWriter(parameter, dictionary);
                } else {
                    writers[name] = new ParameterWriter(parameter, null);
                }
            }
            return writers;
        }

        public void Write(object value) {
            if (IsForeignKey) {
                // For a foreign key, null is stored as the id of the empty text, not as DBNull.
                Parameter.Value = GetId(ForeginDataDictionary, value != null ? GetText(value) : "");
            } else {
                Parameter.Value = value != null ? value : DBNull.Value;
            }
        }

        protected virtual string GetText(object value) {
            return Convert.ToString(value);
        }

        /// <summary>
        /// The id of value in dictionary; a new value is added, one longer than the key column is cut.
        /// </summary>
        public static object GetId(DataDictionary dictionary, string value) {
            bool fAdded, fTrimmed;
            object id = dictionary.GetId(value, out fAdded, out fTrimmed);
            if (fTrimmed) {
                Trace.WriteLine(String.Format("{0}: cut to {1} characters: {2}", dictionary.TableName, dictionary.MaxKeyLength, value), "DATA.TRIM");
            }
            return id;
        }

        /// <summary>
        /// The writer of the client address: it writes the host name of the address when
        /// HostnameLookups includes Source.
        /// </summary>
        public class ForeignStringParameterWriterForIPAddress : ParameterWriter {
            private Hashtable _entries = new Hashtable();

            public ForeignStringParameterWriterForIPAddress(OleDbParameter parameter, DataDictionary foreginDataDictionary)
                : base(parameter, foreginDataDictionary) {
            }

            protected override string GetText(object value) {
                string address = Convert.ToString(value);
                // With ReverseIpLookupForSource off, the address text is stored unchanged.
                if (!WwwLog.WwwLog.Current.ReverseIpLookupForSource) {
                    return address;
                }
                // No sites are passed, so aliases are never used for the client address.
                string host = GetHostByAddress(address, null);
                return host != null ? host : address;
            }

            /// <summary>
            /// The name of an IP address literal, one that sites knows if any; null when host is
            /// no address or its lookup finds nothing.
            /// </summary>
            public string GetHostByAddress(string host, SearchSites sites) {
                IPAddress address;
                if (!IPAddress.TryParse(host, out address)) {
                    return null;
                }
                // Results are cached per writer and never evicted. A failed lookup is cached as
                // null, so each address is resolved at most once.
                if (!_entries.ContainsKey(host)) {
                    IPHostEntry found = null;
                    try {
                        found = Dns.GetHostEntry(address);
                    } catch (Exception e) {
                        Trace.WriteLine("Reverse lookup failed: " + host + ": " + e.Message, "DNS");
                    }
                    _entries[host] = found;
                }
                IPHostEntry entry = (IPHostEntry)_entries[host];
                // A host name equal to the address text counts as no name.
                if (entry == null || entry.HostName == null || entry.HostName == host) {
                    return null;
                }
                // The first alias that sites knows wins over the primary host name.
                if (sites != null) {
                    foreach (string alias in entry.Aliases) {
                        if (sites[alias] != null) {
                            return alias;
                        }
                    }
                }
                return entry.HostName;
            }
        }
    }
}
