/*
 * Applies a tree of user-agent rules, built from an XML element, to every row of the
 * cs_User_Agent_ table. Each node may have a regex, taken from a "match" attribute on a "case" or
 * "filter" element, plus name=value assignments taken from its text, and each child element
 * becomes a nested node. For a row, a matching regex copies its named groups into same-named
 * columns, and then the node's fixed assignments are written. The row is then handed to the
 * children in order, and the first matching "case" child stops its later siblings.
 * Update(OleDbConnection) loads the table, runs the tree over it and writes the changes back.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml;

namespace WwwLog {
    public class BrowserUpdater {
        /// <summary>
        /// Separators between statements in a text node; runs of whitespace leave empty pieces,
        /// which ReadConfig skips.
        /// </summary>
        private static char[] Spaces = new char[] {' ', '\t', '\r', '\n'};
        /// <summary>
        /// Stays null for nodes without a "match" attribute; such a node accepts every row.
        /// </summary>
        private Regex reMatch = null;
        /// <summary>
        /// Each entry pairs a column name (Key) with the string written into it (Value).
        /// </summary>
        private DictionaryEntry[] Statements = null;
        /// <summary>
        /// True only for "case" elements; a parent stops trying its remaining children after a
        /// matching child with this flag.
        /// </summary>
        private bool StopOnMatch = false;
        private BrowserUpdater[] Children = null;

        public BrowserUpdater(XmlNode node) {
            ReadConfig(node);
        }

        /// <summary>
        /// Any element name reaches the recursion at the end, so "browser" and unknown elements
        /// still collect statements and children, just without a pattern.
        /// </summary>
        private void ReadConfig(XmlNode node) {
            switch (node.Name) {
            case "case":
            case "filter":
                if (node.Name == "case") {
                    StopOnMatch = true;
                }
                XmlNode n = node.Attributes["match"];
                if (n != null) {
                    reMatch = new Regex(n.Value, RegexOptions.Compiled);
                }
                break;
            case "browser": break;
            }
            ReadConfig(node.ChildNodes);
        }

        /// <summary>
        /// A "#text" node supplies statements; every other child node becomes a nested
        /// BrowserUpdater, whatever its name.
        /// </summary>
        private void ReadConfig(XmlNodeList nodeList) {
            ArrayList alStatements = new ArrayList();
            ArrayList alChildren = new ArrayList();

            foreach (XmlNode node in nodeList) {
                if (node.Name == "#text") {
                    // For example "Browser=IE Version=6" gives two statements.
                    string[] statements = node.Value.Trim().Split(Spaces);
                    foreach (string statement in statements) {
                        if (statement == String.Empty) {
                            continue;
                        }
                        // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c",
                        // and "Platform=" gives an empty value.
                        int i = statement.IndexOf('=');
                        if (i < 0) {
                            throw new System.ApplicationException("'=' not found in " + statement);
                        }
                        alStatements.Add(new DictionaryEntry(statement.Substring(0, i), statement.Substring(i + 1)));
                    }
                } else {
                    alChildren.Add(new BrowserUpdater(node));
                }
            }
            Children = (BrowserUpdater[])alChildren.ToArray(typeof(BrowserUpdater));
            Statements = (DictionaryEntry[])alStatements.ToArray(typeof(DictionaryEntry));
        }

        public void Update(OleDbConnection connection) {
            DateTime dt = DateTime.Now;

            // The command builder derives the UPDATE commands that da.Update below needs from this
            // SELECT.
            using (OleDbDataAdapter da = new OleDbDataAdapter("SELECT * FROM cs_User_Agent_", connection)) {
                using (new OleDbCommandBuilder(da)) {
                    using (DataTable table = new DataTable()) {
                        da.Fill(table);
                        Update(table);
                        da.Update(table);
                        TimeSpan t = DateTime.Now - dt;
                        Trace.WriteLine(String.Format("Browser update elapsed {0:hh\\:mm\\:ss} ({2} lines, {1:F4}/line)", t, t.TotalSeconds / table.Rows.Count, table.Rows.Count), "TIME");
                    }
                }
            }
        }

        public void Update(DataTable table) {
            foreach (DataRow row in table.Rows) {
                Update(row);
            }
        }

        /// <summary>
        /// Returns false only when this node's regex fails; a node without a regex returns true, so
        /// a pattern-less "case" child always ends its parent's search.
        /// </summary>
        private bool Update(DataRow row) {
            string agent = (string)row["Value"];
            // Only this local copy has '+' turned into spaces for matching; the row's Value column
            // is left unchanged.
            agent = agent.Replace('+', ' ');

            if (reMatch != null) {
                Match match = reMatch.Match(agent);
                if (!match.Success) {
                    return false;
                }
                // Group values go in first, so a fixed statement for the same column overwrites
                // them; statements are written only for nodes that have a regex.
                Update(row, match);
                foreach (DictionaryEntry ent in Statements) {
                    row[ent.Key.ToString()] = ent.Value.ToString();
                }
            }

            // Children see columns already set by this node, and a later matching child overwrites
            // them.
            foreach (BrowserUpdater child in Children) {
                if (child.Update(row) && child.StopOnMatch) {
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// match.Groups[name] returns an unsuccessful Group when the pattern has no group of that
        /// name, so only columns named by a group are touched; an empty capture stores DBNull, and
        /// a value the column rejects is dropped, leaving the old value.
        /// </summary>
        private void Update(DataRow row, Match match) {
            DataTable table = row.Table;

            foreach (DataColumn column in table.Columns) {
                Group g = match.Groups[column.ColumnName];
                if (g.Success) {
                    object val;
                    if (g.Value == String.Empty) {
                        val = DBNull.Value;
                    } else {
                        val = g.Value;
                    }
                    try {
                        row[column] = val;
                    } catch (Exception) {}
                }
            }
        }
    }
}
