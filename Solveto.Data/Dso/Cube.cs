/*
 * Builds or rebuilds an OLAP cube inside a database from an XML schema node through late-bound COM
 * calls, and writes an existing cube back out as XML. Every constructor runs Connect. Connect
 * needs at least one data source in the database, binds the first one, and attaches to the cube of
 * that name in the database's MDStores unless a COM object was already supplied. Create then adds
 * the cube if needed and applies cube attributes, measures, dimensions and commands. It ends with
 * Update on the cube and then on the database. The static helpers map a PascalCase COM property to
 * an XML attribute with its first letter lowercased, in both directions, and Dimension uses them
 * too.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Data.OleDb;
using System.Collections;
using System.Xml;
using Solveto.Data.DbInfo;

namespace Solveto.Data.Dso {

	public class Cube : ComLateBindObject {

		public readonly string ServerName;
		public readonly string Name;
		public readonly Database Database;

		/// <summary>
		/// This constructor builds its own Database, so only this path marks it for disposal.
		/// ServerName is set only here and stays null for the other constructors.
		/// </summary>
		public Cube(string serverName, string databaseName, string name) : this(new Database(serverName, databaseName), name) {
			ServerName = serverName;
			DisposeDatabaseOnDispose = true;
		}
		private bool DisposeDatabaseOnDispose = false;

		/// <summary>
		/// Attached in Connect to the database's first data source and handed to each dimension
		/// created in CreateDimension.
		/// </summary>
		private ComLateBindObject DataSource = new ComLateBindObject();

		public Cube(Database database, string name) {
			Database = database;
			Name = name;
			Connect();
		}

		/// <summary>
		/// Wraps a COM cube object that already exists and reads its name from it. Because the base
		/// constructor already attached it, Connect skips the lookup by name.
		/// </summary>
		internal Cube(Database database, object comObject) : base(comObject) {
			Database = database;
			Name = (string)GetProperty("Name");
			Connect();
		}

		public override void Attach(object comObject) {
			base.Attach(comObject);
		}

		/// <summary>
		/// Releases the cube, then its data source wrapper, then the Database, but the Database
		/// only when this cube created it.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			DataSource.Dispose();
			if (DisposeDatabaseOnDispose && Database != null) 
				Database.Dispose();
		}

		/// <summary>
		/// The collections are indexed from 1, so index 1 is the first data source.
		/// </summary>
		private void Connect() {
			if (Database.DataSources.Count <= 0)
				throw new ApplicationException("No DataSource in database " + Database.Name);
			DataSource.Attach(Database.DataSources[1]);
			if (!IsAttached)
				Attach(Database.MDStores[Name]);
		}

		public string DefaultMeasure {
			set { SetProperty("DefaultMeasure", value);	}
		}

		public string SourceTable {
			get { return (string)GetProperty("SourceTable"); }
			set { SetProperty("SourceTable", value); }
		}

		public string JoinClause {
			set { SetProperty("JoinClause", value); }
		}

		public double EstimatedRows {
			get { 
				object value = GetProperty("EstimatedRows");
				return Convert.ToDouble(value);
			}
			set { SetProperty("EstimatedRows", value); }
		}

		public void Update() {
			InvokeMethod("Update");
		}

		public void Process() {
			Trace.WriteLine("Processing cube " + Name + " started...", "DSO");
			DateTime start = DateTime.Now;
			InvokeMethod("Process");
			Trace.WriteLine("Processing cube " + Name + " completed", "DSO");
			// {1} is the cube name and {0} the elapsed TimeSpan, whose colons must be escaped in a
			// custom format; 1 h 2 min 3 s prints as 01:02:03.
			Trace.WriteLine(String.Format("Processing cube {1} elapsed: {0:hh\\:mm\\:ss}", DateTime.Now - start, Name), "TIME");
		}

		/// <summary>
		/// Passed to AggregateFunction by numeric value; aggSum (0) is applied when the measure has
		/// no aggregateFunction attribute.
		/// </summary>
		enum AggregatesTypes {
			aggSum = 0,
			aggCount
		};

		/// <summary>
		/// Parsed from a command's commandType attribute; cmdUnknown (0) counts as the default and
		/// is left out when writing XML.
		/// </summary>
		enum CommandTypes {
			cmdUnknown = 0,
			cmdCreateMember,
			cmdCreateSet,
			cmdUseLibrary,
			cmdCreateAction,
			cmdCreateCellCalculation
		};

		/// <summary>
		/// Adds the cube to the database if Connect did not find it. It then makes sure the cube's
		/// own DataSources collection holds an entry named after the bound data source.
		/// </summary>
		private void EnsureCreated() {
			if (!IsAttached)
				using (MDStore mdSore = MDStore.Of(Database))
					Attach(mdSore.AddNew(Name));
			using (MDStore mdDataSources = MDStore.Of(this, "DataSources")) {
				string dsName = (string)DataSource.GetProperty("Name");
				if (mdDataSources[dsName] == null)
					mdDataSources.AddNew(dsName);
			}
		}

		public void Create(XmlNode cubeSchemaNode) {
			EnsureCreated();
			SetPropertyString(this, "SourceTable", cubeSchemaNode);

			ArrayList joinConds = new ArrayList();
			foreach(XmlNode jn in cubeSchemaNode.SelectNodes("join")) {
				joinConds.Add(ToString(jn.Attributes["clause"]));
			}
			// Join clauses are combined with AND after brackets become double quotes; clauses
			// a.x=b.x and [b].y=c.y give a.x=b.x AND "b".y=c.y. With no join elements an empty
			// clause is still set.
			JoinClause = String.Join(" AND ", (String[])joinConds.ToArray(typeof(string)));
			SetPropertyBool(this, "AllowDrillThrough", cubeSchemaNode);

			foreach(XmlNode mn in cubeSchemaNode.SelectNodes("measures/measure")) {
				CreateMeasure(mn);
			}
			// Set after the measures loop, so a measure named here has already been added above.
			SetPropertyString(this, "DefaultMeasure", cubeSchemaNode);

			foreach(XmlNode dn in cubeSchemaNode.SelectNodes("dimensions/dimension")) {
				CreateDimension(dn);
			}

			foreach(XmlNode cn in cubeSchemaNode.SelectNodes("commands/command")) {
				CreateCommand(cn);
			}

			// The cube is updated before the database, so the database update includes this cube's
			// changes.
			Update();
			Database.Update();
		}

		/// <summary>
		/// A measure element without a sourceColumn attribute deletes any measure of that name
		/// instead of creating one. Otherwise the measure is reused or added, and its attributes
		/// are copied onto it.
		/// </summary>
		private void CreateMeasure(XmlNode node) {
			string name = node.Attributes["name"].Value;
			using (MDStore measures = new MDStore(GetProperty("Measures"))) {
				object mcom = measures[name];
				if (node.Attributes["sourceColumn"] == null) {
					if (mcom != null) {
						// The COM reference returned by the lookup is released before the measure
						// is removed from the collection.
						System.Runtime.InteropServices.Marshal.ReleaseComObject(mcom);
						measures.Remove(name);
					}
					return;
				}
				Trace.WriteLine("Creating measure " + name, "DSO");
				if (mcom == null) mcom = measures.AddNew(name);
				using (ComLateBindObject measure = new ComLateBindObject(mcom)) {
					SetPropertyString(measure, "SourceColumn", node);
					SetPropertyEnum(measure, "SourceColumnType", node, typeof(OleDbType));
					SetPropertyEnum(measure, "AggregateFunction", node, typeof(AggregatesTypes), AggregatesTypes.aggSum);
					SetPropertyString(measure, "FormatString", node);
				}
			} // measures
		}

		/// <summary>
		/// A dimension with existing set only relinks a database dimension of the plain name to
		/// this cube. Otherwise every copy is removed from all cubes and from the database. With no
		/// level element the dimension stays deleted. With levels it is rebuilt either under its
		/// plain name (isShared) or under the private name Cube^Dim, for example Sales^Time. It is
		/// then added to this cube, and re-added to the other cubes that had it only when shared.
		/// </summary>
		private void CreateDimension(XmlNode node) {
			string name = node.Attributes["name"].Value;
			string fullName = Name + '^' + name;
			MDStore dbDimensions = Database.Dimensions;

			using (MDStore cubeDimensions = new MDStore(GetProperty("Dimensions"))) {
				if (ConnectionInfo.ToBoolean(node.Attributes["existing"])) {
					Trace.WriteLine("Adding existing dimension " + name, "DSO");
					DeleteDimension(cubeDimensions, fullName);
					DeleteDimension(cubeDimensions, name);
					cubeDimensions.AddNew(name);
					return;
				}

				// The returned collections belong to this method and are disposed on every path
				// below.
				MDStore[] sharedCubes = DeleteSharedDimension(name);
				DeleteDimension(cubeDimensions, fullName);
				DeleteDimension(dbDimensions, name);
				DeleteDimension(dbDimensions, fullName);
				if (node.SelectSingleNode("level") == null) {
					foreach (MDStore cubeDims in sharedCubes)
						cubeDims.Dispose();
					return;
				}

				bool isShared = ConnectionInfo.ToBoolean(node.Attributes["isShared"]);
				DeleteDimension(dbDimensions, (isShared) ? fullName : name);
				if (!isShared) name = fullName;

				Trace.WriteLine("Creating dimension " + name, "DSO");
				using (Dimension cubeDimension = new Dimension(dbDimensions[name])) {
					if (!cubeDimension.IsAttached)
						cubeDimension.Attach(dbDimensions.AddNew(name));
					cubeDimension.DataSource = DataSource.WrappedObject;
					cubeDimension.Create(node);
					cubeDimension.Update();
					cubeDimensions.AddNew(name);
					// add shared dimensions to other cubes
					foreach (MDStore cubeDims in sharedCubes) {
						if (isShared)
							cubeDims.AddNew(name);
						cubeDims.Dispose();
					}
				}
			} // cubeDimentions
		} 

		/// <summary>
		/// Returns false and does nothing when no dimension of that name exists. Otherwise it
		/// releases the dimension and its Levels before removing it from the collection.
		/// </summary>
		private bool DeleteDimension(MDStore dimensions, string name) {
			Dimension dim = new Dimension(dimensions[name]);
			if (!dim.IsAttached) 
				return false;
			dim.Release();
			dimensions.Remove(name);
			return true;
		}

		/// <summary>
		/// Removes the named dimension from every cube in the database, this one included. It keeps
		/// open the dimension collections of the other cubes that had it, so the caller can re-add
		/// the dimension there and must dispose them.
		/// </summary>
		private MDStore[] DeleteSharedDimension(string name) {
			ArrayList shared = new ArrayList();
			for (int i = 0; i < Database.MDStores.Count; i++) {
				// open cubes
				using (Cube cube = Database.CreateCubeObject(i + 1)) {
					MDStore cubeDims = new MDStore(cube.GetProperty("Dimensions"));
					if (!cube.DeleteDimension(cubeDims, name) || cube.Name == Name)
						cubeDims.Dispose();
					else
						shared.Add(cubeDims);
				}
			}
			return (MDStore[])shared.ToArray(typeof(MDStore));
		}

		/// <summary>
		/// Reuses a command of the same name or adds one. The statement attribute is required, and
		/// commandType is applied only when present.
		/// </summary>
		private void CreateCommand(XmlNode node) {
			string name = node.Attributes["name"].Value;
			using (MDStore cmds = new MDStore(GetProperty("Commands"))) {
				Trace.WriteLine("Creating command " + name, "DSO");
				ComLateBindObject command = new ComLateBindObject(cmds[name]);
				if (!command.IsAttached)
					command.Attach(cmds.AddNew(name));
				SetPropertyEnum(command, "CommandType", node, typeof(CommandTypes));
				command.SetProperty("Statement", node.Attributes["statement"].Value);
				command.Dispose();
			}
		}

		/// <summary>
		/// Counts the rows of SourceTable through OLE DB, using the data source's connection
		/// string, and stores the count in EstimatedRows. A negative timeout keeps the command's
		/// default. This overload does not call Update.
		/// </summary>
		public void UpdateEstimatedRows(int commandTimeout) {
			Trace.WriteLine("Counting EstimatedRows...", "DSO");
			string connectString = (string)DataSource.GetProperty("ConnectionString");
			string sql = "SELECT COUNT(*) FROM " + SourceTable;
			Trace.WriteLine(sql, "SQL");
			using (OleDbConnection conn = new OleDbConnection(connectString)) {
				using (OleDbCommand cmd = new OleDbCommand(sql, conn)) {
					conn.Open();
					if (commandTimeout >= 0)
						cmd.CommandTimeout = commandTimeout;
					EstimatedRows = Convert.ToDouble(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Any failure while counting is swallowed. The previous estimate is kept unless it is 0,
		/// in which case rowsToSetOnFail is used; for example, 0 becomes 1000 when 1000 is passed.
		/// Update runs on every path.
		/// </summary>
		public void UpdateEstimatedRows(int commandTimeout, int rowsToSetOnFail) {
			try {
				UpdateEstimatedRows(commandTimeout);
			} catch(Exception) {
				Trace.WriteLine("Failed to count fact table, use default value", "DSO");
				if (EstimatedRows == 0) EstimatedRows = rowsToSetOnFail;
			} finally {
				Trace.WriteLine("EstimatedRows=" + EstimatedRows, "DSO");
				Update();
			}
		}

		/// <summary>
		/// Disposing the StreamWriter also closes the given stream.
		/// </summary>
		public void WriteXml(Stream stm) {
			using(StreamWriter sw = new StreamWriter(stm)) 
				WriteXml(sw);
		}

		/// <summary>
		/// Throws FileNotFoundException when no cube of this name was attached. It writes cube
		/// attributes, then one dimension element per cube dimension and one command element per
		/// command, walking each collection from index 1.
		/// </summary>
		public void WriteXml(TextWriter writer) {
			if (!IsAttached)
				throw new FileNotFoundException("Cube not found", Name);
			writer.Write("<cube");
			WriteXml(writer, this, "Name");
			WriteXml(writer, this, "SourceTable");
			WriteXml(writer, this, "JoinClause");
			WriteXml(writer, this, "DefaultMeasure");
			writer.WriteLine(">");

			writer.WriteLine("\t<dimensions>");
			using (MDStore cubeDims = new MDStore(GetProperty("Dimensions"))) {
				for (int i = 0; i < cubeDims.Count; i++) {
					Dimension dim = new Dimension(cubeDims[i + 1]);
					dim.WriteXml(writer, "\t\t");
					dim.Dispose();
				}
			} // cubeDims
			writer.WriteLine("\t</dimensions>");

			writer.WriteLine("\t<commands>");
			using (MDStore cmds = new MDStore(GetProperty("Commands"))) {
				for (int i = 0; i < cmds.Count; i++) {
					ComLateBindObject cmd = new ComLateBindObject(cmds[i + 1]);
					writer.Write("\t\t<command");

					WriteXml(writer, cmd, "Name");
					// CommandType is written as its enum name and left out when it is cmdUnknown.
					WriteXml(writer, cmd, "CommandType", CommandTypes.cmdUnknown);
					WriteXml(writer, cmd, "Statement");
					writer.WriteLine(" />");
					cmd.Dispose();
				}
			} // cmds
			writer.WriteLine("\t</commands>");
			writer.WriteLine("</cube>");
		}

		#region Utilities
		/// <summary>
		/// Wraps each part in double quotes and joins them with dots: ("dbo", "Sales") gives
		/// "dbo"."Sales".
		/// </summary>
		public static string Quote(params string[] rgs) {
			return '\"' + String.Join("\".\"", rgs) + '\"';
		}

		/// <summary>
		/// Property SourceTable reads attribute sourceTable; a missing or empty attribute leaves
		/// the property unchanged.
		/// </summary>
		internal static void SetPropertyString(ComLateBindObject obj, string propertyName,XmlNode node) {
			string strAttrName = Char.ToLower(propertyName[0]) + propertyName.Substring(1);
			string value = ToString(node.Attributes[strAttrName]);
			if (value != "")
				obj.SetProperty(propertyName, value);
		}

		/// <summary>
		/// Turns square brackets into double quotes, so [dbo].[Fact] becomes "dbo"."Fact"; a
		/// missing attribute yields an empty string.
		/// </summary>
		internal static string ToString(XmlAttribute attr) {
			if (attr == null) return "";
			string value = attr.Value;
			value = value.Replace("[", "\"");
			value = value.Replace("]", "\"");
			return value;
		}

		/// <summary>
		/// A missing attribute leaves the property unchanged, and int.Parse throws on a value that
		/// is not an integer.
		/// </summary>
		internal static void SetPropertyInt(ComLateBindObject obj, string propertyName, XmlNode node) {
			string strAttrName = Char.ToLower(propertyName[0]) + propertyName.Substring(1);
			XmlAttribute attr = node.Attributes[strAttrName];
			if (attr == null) return;
			obj.SetProperty(propertyName, int.Parse(attr.Value));
		}

		internal static void SetPropertyEnum(ComLateBindObject obj, string propertyName, XmlNode node, Type type) {
			SetPropertyEnum(obj, propertyName, node, type, null);
		}

		/// <summary>
		/// An attribute present is parsed as an enum name of the given type, and Enum.Parse throws
		/// on a name it does not know. Without the attribute, defaultValue is applied, or nothing
		/// happens when it is null.
		/// </summary>
		internal static void SetPropertyEnum(ComLateBindObject obj, string propertyName, XmlNode node, Type type, object defaultValue) {
			string strAttrName = Char.ToLower(propertyName[0]) + propertyName.Substring(1);
			XmlAttribute attr = node.Attributes[strAttrName];
			if (attr != null)
				defaultValue = Enum.Parse(type, attr.Value);
			else if (defaultValue == null)
				return;
			obj.SetProperty(propertyName, defaultValue);
		}

		internal static void SetPropertyBool(ComLateBindObject obj, string propertyName, XmlNode node) {
			string strAttrName = Char.ToLower(propertyName[0]) + propertyName.Substring(1);
			XmlAttribute attr = node.Attributes[strAttrName];
			if (attr == null) return;
			bool value = ConnectionInfo.ToBoolean(attr);
			obj.SetProperty(propertyName, value);
		}


		internal static void WriteXml(TextWriter writer, ComLateBindObject obj, string propertyName) {
			WriteXml(writer, obj, propertyName, null);
		}

		/// <summary>
		/// Only an enum default supplies the enum type, so its value is written as a name; a
		/// default such as 0 or false is only compared.
		/// </summary>
		internal static void WriteXml(TextWriter writer, ComLateBindObject obj, string propertyName, object defaultValue) {
			// try to deduce enum type
			Type enumType = null;
			if (defaultValue != null) {
				enumType = defaultValue.GetType();
				if (!enumType.IsEnum)
					enumType = null;
			}
			WriteXml(writer, obj, propertyName, defaultValue, enumType);
		}

		internal static void WriteXml(TextWriter writer, ComLateBindObject obj, string propertyName, object defaultValue, Type enumType) {
			object value = obj.GetProperty(propertyName);
			// Nothing is written for a null value or one equal to the default converted to the
			// value's own type. For example, a LevelType of 0 against LevelTypes.None is left out.
			if (value == null || (defaultValue != null && value.Equals(Convert.ChangeType(defaultValue, value.GetType()))))
				return;
			string strAttrName = Char.ToLower(propertyName[0]) + propertyName.Substring(1);
			if (enumType != null)
				value = Enum.GetName(enumType, value);
			// Values are XML-escaped and written in single quotes; an enum value 1 of LevelTypes
			// is written as levAll.
			writer.Write(" " + strAttrName + "='" + System.Security.SecurityElement.Escape(value.ToString()) + "'");
		}
		#endregion
	}
}
