/*
 * Connects to an analysis server through the DSO.Server ProgID, attaches to the named database and
 * opens its DataSources, Dimensions and MDStores collections, which Cube and Dimension use for
 * lookups and additions. Create builds one Cube for each selected cube element of a schema.
 * UpdateEstimatedRows and CreateCubeObject open existing cubes by position. Dispose releases the
 * collections, then the database, then the server object.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Solveto.Data.DbInfo;

namespace Solveto.Data.Dso {
	public class Database : ComLateBindObject, _IDatabaseEvents  {
		public readonly string ServerName;
		public readonly string Name;

		/// <summary>
		/// Created from its ProgID and connected in Connect.
		/// </summary>
		private ComLateBindObject Server = new ComLateBindObject();
		/// <summary>
		/// These collections stay unattached until Connect has found the database.
		/// </summary>
		public readonly MDStore DataSources = new MDStore();
		public readonly MDStore Dimensions = new MDStore();
		public readonly MDStore MDStores = new MDStore();

		public event DatabaseEventHandler BeforeAction;

		public Database(string serverName, string databaseName) {
			ServerName = serverName;
			Name = databaseName;
			Connect();
		}

		public override void Attach(object comObject) {
			base.Attach(comObject);
			AddEventHandlers();
		}

		/// <summary>
		/// The collections are released before the database object, and the server object last.
		/// </summary>
		public override void Dispose() {
			RemoveEventHandlers();
			MDStores.Dispose();
			Dimensions.Dispose();
			DataSources.Dispose();
			base.Dispose();
			Server.Dispose();
		}

		/// <summary>
		/// Throws ApplicationException when the server has no database of this name, before any
		/// collection is attached.
		/// </summary>
		private void Connect() {
			Trace.WriteLine("Connecting to " + ServerName + "...", "DSO");
			Server.AttachFromProgId("DSO.Server");
			Server.InvokeMethod("Connect", ServerName);

			using (MDStore databases = MDStore.Of(Server)) {
				Attach(databases[Name]);
			} // databases
			
			if (!IsAttached)
				throw new ApplicationException("Database " + Name + " not found");
			
			DataSources.Attach(GetProperty("DataSources"));
			Dimensions.Attach(GetProperty("Dimensions"));
			MDStores.Attach(GetProperty("MDStores"));
		}

		public void Create(XmlNode schemaNode) {
			// The XPath //cube selects every cube element in the whole document, not only those
			// under schemaNode. Cubes for which ConnectionInfo.EvalFeature returns false are
			// skipped, and a selected cube without a name throws.
			foreach(XmlNode cn in schemaNode.SelectNodes("//cube")) {
				if (ConnectionInfo.EvalFeature(cn)) {
					string cubeName = ConnectionInfo.ToString(cn.Attributes["name"], null);
					if (cubeName == null)
						throw new ApplicationException("No name attribute in <cube>");
					using(Cube cube = new Cube(this, cubeName)) {
						cube.Create(cn);
					}
				}
			}
		}

		public void Update() {
			InvokeMethod("Update");
		}

		public void Process() {
			Trace.WriteLine("Processing database " + Name + " started...", "DSO");
			DateTime start = DateTime.Now;
			InvokeMethod("Process");
			Trace.WriteLine("Processing database " + Name + " completed", "DSO");
			Trace.WriteLine(String.Format("Processing database {1} elapsed: {0:hh\\:mm\\:ss}", DateTime.Now - start, Name), "TIME");
		}

		/// <summary>
		/// The index is either a name or a position from 1, as passed to the MDStores collection.
		/// </summary>
		public Cube CreateCubeObject(object index) {
			return new Cube(this, MDStores[index]);
		}

		public void UpdateEstimatedRows(int commandTimeout, int rowsToSetOnFail) {
			// Positions run from 1 to Count inclusive, and each cube is disposed right after its
			// update.
			for(int i=1; i<= MDStores.Count; i++) {
				using(Cube cube = CreateCubeObject(i)) {
					cube.UpdateEstimatedRows(commandTimeout, rowsToSetOnFail);
				}
			}
		}

		private void AddEventHandlers() {
		}

		private void RemoveEventHandlers() {
		}

		#region  _IDatabaseEvents Members

		delegate void ReportBeforeHandler(object obj, int action, ref bool cancel, ref bool skip);

		/// <summary>
		/// Raises BeforeAction only when a handler is attached, passing the Name read from the
		/// reporting COM object and the action code.
		/// </summary>
		private void OnReportBefore(object obj, int action, ref bool cancel, ref bool skip) {
			if (BeforeAction != null)
			using (ComLateBindObject o = new ComLateBindObject(obj)) {
				DatabaseEventArgs e = new DatabaseEventArgs((string)o.GetProperty("Name"), action);
				BeforeAction(this, e);
			}
		}

		void _IDatabaseEvents.RaiseReportBefore(ref object obj, ref short action, ref bool Skip) {
			// not impemented
		}

		void _IDatabaseEvents.RaiseReportProgress(ref object obj, ref short action, ref long counter, [MarshalAs(UnmanagedType.BStr)] ref string message) {
			// not impemented
		}

		void _IDatabaseEvents.RaiseReportError(ref object obj, ref short action, ref long errorCode, [MarshalAs(UnmanagedType.BStr)] ref string message) {
			// not impemented
		}

		void _IDatabaseEvents.RaiseReportWarning(ref object obj, ref short action, ref long errorCode, [MarshalAs(UnmanagedType.BStr)] ref string message) {
			// not impemented
		}

		void _IDatabaseEvents.RaiseReportAfter(ref object obj, ref short action, ref bool success) {
			// not impemented
		}

		#endregion
	}

	/// <summary>
	/// Success is set only by the three-argument constructor and is false otherwise.
	/// </summary>
	public class DatabaseEventArgs : EventArgs {
		public readonly string Name;
		public readonly int Action;
		public bool Cancel;
		public readonly bool Success;

		internal DatabaseEventArgs(string name, int action) {
			Name = name;
			Action = action;
			Cancel = false;
		}

		internal DatabaseEventArgs(string name, int action, bool success) : this(name, action) {
			Success = success;
		}

	}

}
