/*
 * Wraps an Excel workbook through late-bound COM calls. Besides refresh, save and close, it
 * rewrites the connection of every pivot cache, and optionally its command text, in the workbook.
 */
using System;
using Solveto.Data;

namespace WwwLog.Excel {
    public class Workbook : ComLateBindObject {
        public Workbook(object comObject) : base(comObject) {}

        public void RefreshAll() {
            InvokeMethod("RefreshAll");
        }

        public void Save() {
            InvokeMethod("Save");
        }

        public void Close() {
            InvokeMethod("Close");
        }

        /// <summary>
        /// serverName "?" shows the connection dialog prefilled with each existing connection, "??"
        /// shows an empty dialog, and any other value has its server and database swapped into the
        /// existing string. A null result, for example from a cancelled dialog, throws "Canceled"
        /// and leaves the remaining caches untouched. A null commandText keeps each cache's command
        /// text.
        /// </summary>
        public void SetPivotCaches(string serverName, string databaseName, string commandText) {
            using (ComLateBindObject pivotCaches = new ComLateBindObject(InvokeMethod("PivotCaches"))) {
                int n = (int)pivotCaches.GetProperty("Count");
                System.Collections.Specialized.HybridDictionary connections = new System.Collections.Specialized.HybridDictionary();
                // The PivotCaches collection is indexed from 1 to Count.
                for (int i = 1; i <= n; i++) {
                    using (ComLateBindObject pivotCache = new ComLateBindObject(pivotCaches.InvokeMethod("Item", i))) {
                        string connection = (string)pivotCache.GetProperty("Connection");
                        // The replacement is remembered per original string, so each distinct
                        // connection is prompted for or converted only once, and caches sharing a
                        // connection get the same new one.
                        string newConnection = (string)connections[connection];
                        if (newConnection == null) {
                            if (serverName == "?") {
                                newConnection = connection;
                                if (newConnection.StartsWith("OLEDB;")) {
                                    // The "OLEDB;" prefix is removed before the dialog and added
                                    // back below, so stored connections always carry it.
                                    newConnection = newConnection.Substring(6, newConnection.Length - 6);
                                }
                                newConnection = Solveto.Data.ConnectionUtility.ShowDialog(newConnection);
                            } else if (serverName == "??") {
                                newConnection = Solveto.Data.ConnectionUtility.ShowDialog((string)null);
                            } else {
                                newConnection = Solveto.Data.ConnectionUtility.ChangeConnectionString(connection, serverName, databaseName);
                            }
                            if (newConnection == null) {
                                throw new System.ApplicationException("Canceled");
                            }
                            if (!newConnection.StartsWith("OLEDB;")) {
                                newConnection = "OLEDB;" + newConnection;
                            }
                            connections[connection] = newConnection;
                            System.Diagnostics.Trace.WriteLine("PivotCache(" + i + ").Connection=" + newConnection, "Excel");
                        }

                        // The property is written only when the string actually changes.
                        if (connection != newConnection) {
                            pivotCache.SetProperty("Connection", newConnection);
                        }

                        if (commandText != null && commandText != (string)pivotCache.GetProperty("CommandText")) {
                            pivotCache.SetProperty("CommandText", commandText);
                        }
                        System.Diagnostics.Trace.WriteLine("PivotCache(" + i + ").CommandText=" + pivotCache.GetProperty("CommandText"), "Excel");
                    }
                }
            }
        }
    }
}
