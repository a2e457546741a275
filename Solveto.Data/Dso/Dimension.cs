/*
 * Wraps a dimension COM object together with its Levels collection, which Attach opens whenever a
 * non-null object is attached. Create applies the dimension's attributes and then adds levels.
 * These are an "(All)" level unless noAllLevel is set, four date-part levels for each level
 * element marked isDateTime, and otherwise one level per element, with properties copied by Cube's
 * helpers. WriteXml writes the matching dimension and level elements and leaves default values
 * out.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Data.OleDb;
using Solveto.Data.DbInfo;

namespace Solveto.Data.Dso {

	public class Dimension : ComLateBindObject {
		public MDStore Levels;

		public Dimension(object objDimension) : base(objDimension) {
		}

		public override void Attach(object comObject) {
			base.Attach(comObject);
			if (comObject != null)
				Levels = MDStore.Of(comObject, "Levels");
		}

		/// <summary>
		/// Levels is only set after a non-null Attach, so this expects an attached dimension;
		/// Cube.DeleteDimension calls it only in that case.
		/// </summary>
		public override void Release() {
			Levels.Release();
			base.Release();
		}


		public string Name {
			get { return (string)GetProperty("Name"); }
		}

		public object DataSource {
			set { PutRefProperty("DataSource", value); }
		}

		public string FromClause {
			set { SetProperty("FromClause", value); }
		}

		public string JoinClause {
			set { SetProperty("JoinClause", value); }
		}

		public bool IsChanging {
			get { return (bool) GetProperty("IsChanging"); }
			set { SetProperty("IsChanging", value); }
		}

		#region Methods
		public void Update() {
			InvokeMethod("Update");
		}

		/// <summary>
		/// The name attribute is required. It is the fallback name of levels without one and forms
		/// the All level's key, for example "All Time".
		/// </summary>
		public void Create(XmlNode node) {
			string name = node.Attributes["name"].Value;
			Cube.SetPropertyString(this, "FromClause", node);
			Cube.SetPropertyString(this, "JoinClause", node);
			Cube.SetPropertyBool(this, "IsVirtual", node);
			Cube.SetPropertyBool(this, "IsChanging", node);
			Cube.SetPropertyString(this, "DependsOnDimension", node);

			// create fake All level
			if (!ConnectionInfo.ToBoolean(node.Attributes["noAllLevel"]))
				AddAllLevel(name);

			foreach(XmlNode ln in node.SelectNodes("level")) {
				if (ConnectionInfo.ToBoolean(ln.Attributes["isDateTime"])) {
					AddDateLevel(ln);
					continue;
				}
				XmlAttribute name_attr = ln.Attributes["name"];
				// A level name drops everything up to the first dot: dbo.Sales.Region becomes
				// Sales.Region.
				string name2 = (name_attr != null) ? name_attr.Value : name;
				int i = name2.IndexOf('.');
				if (i >= 0)
					name2 = name2.Substring(i + 1); // remove table name
				using (ComLateBindObject level = new ComLateBindObject(Levels.AddNew(name2))) {
					Cube.SetPropertyString(level, "MemberKeyColumn", ln);
					Cube.SetPropertyEnum(level, "ColumnType", ln, typeof(OleDbType));
					Cube.SetPropertyInt(level, "ColumnSize", ln);
					Cube.SetPropertyString(level, "MemberNameColumn", ln);
					Cube.SetPropertyBool(level, "AreMemberKeysUnique", ln);
					Cube.SetPropertyBool(level, "AreMemberNamesUnique", ln);
					Cube.SetPropertyBool(level, "IsVisible", ln);
					// Ordering, HideMemberIf and Grouping are changed only when their attributes
					// are present.
					Cube.SetPropertyEnum(level, "Ordering", ln, typeof(OrderTypes), null);
					Cube.SetPropertyEnum(level, "HideMemberIf", ln, typeof(HideIfValues), null);
					Cube.SetPropertyEnum(level, "Grouping", ln, typeof(GroupingValues), null);
				}
			}
		}

		/// <summary>
		/// These enums are passed to COM properties by numeric value, so each member's number
		/// matters.
		/// </summary>
		enum LevelTypes {
			None = 0,
			levAll = 1
		}

		enum OrderTypes {
			orderName = 0,
			orderKey = 1,
			orderMemberProperty = 2
		}

		enum HideIfValues {
			hideNever = 0,
			hideIfBlankName = 3
		}

		enum GroupingValues {
			groupingNone,
			groupingAutomatic
		}

		private void DeleteAllLevels() {
			try {
				IsChanging = false;
			} catch {}
			// Removing from the last position down keeps the remaining positions valid; three
			// levels are removed as 3, 2, 1.
			for (int i = Levels.Count; i > 0; i--)
				Levels.Remove(i);
		}

		/// <summary>
		/// The All level uses a constant text key column such as "All Time", a Char column type and
		/// LevelType levAll.
		/// </summary>
		private void AddAllLevel(string name) {
			using (ComLateBindObject level = CreateLevel("(All)", "All " + name, OleDbType.Char)) {
				level.SetProperty("LevelType", LevelTypes.levAll);
			}
		}

		/// <summary>
		/// Each date level element produces Year, Month, Day and Hour levels, each ordered by key.
		/// A key column [Fact].[Date] gives DatePart(year, "Fact"."Date") and so on. The element's
		/// other attributes are not applied.
		/// </summary>
		private void AddDateLevel(XmlNode levelNode) {
			string keyColumn = Cube.ToString(levelNode.Attributes["memberKeyColumn"]);
			AddLevel("Year", "DatePart(year, " + keyColumn + ")", OrderTypes.orderKey, OleDbType.SmallInt);
			AddLevel("Month", "DatePart(month, " + keyColumn + ")", OrderTypes.orderKey, OleDbType.TinyInt);
			AddLevel("Day", "DatePart(day, " + keyColumn + ")", OrderTypes.orderKey, OleDbType.TinyInt);
			AddLevel("Hour", "DatePart(hour, " + keyColumn + ")", OrderTypes.orderKey, OleDbType.TinyInt);
		}

		private void AddLevel(string name, string keyColumn, OrderTypes order, OleDbType keyType) {
			using (ComLateBindObject level = CreateLevel(name, keyColumn, keyType)) {
				level.SetProperty("Ordering", order);
			}
		}

		/// <summary>
		/// The caller owns and must dispose the returned wrapper; EstimatedSize is always set to 1.
		/// </summary>
		private ComLateBindObject CreateLevel(string name, string columnName, OleDbType columnType) {
			Trace.WriteLine("Creating level " + name, "DSO");
			ComLateBindObject level = new ComLateBindObject(Levels.AddNew(name));
			level.SetProperty("MemberKeyColumn", columnName);
			level.SetProperty("ColumnType", columnType);
			level.SetProperty("EstimatedSize", 1);
			return level;
		}

		#endregion

		internal void WriteXml(TextWriter writer, string indent) {
			writer.Write(indent + "<dimension");
			Cube.WriteXml(writer, this, "Name");
			Cube.WriteXml(writer, this, "FromClause");
			Cube.WriteXml(writer, this, "JoinClause");
			Cube.WriteXml(writer, this, "IsVirtual", false);
			Cube.WriteXml(writer, this, "IsChanging", false);
			Cube.WriteXml(writer, this, "DependsOnDimension");

			writer.WriteLine(">");
			for (int j = 0; j < Levels.Count; j++) {
				ComLateBindObject level = new ComLateBindObject(Levels[j + 1]);
				writer.Write(indent + "\t<level");

				Cube.WriteXml(writer, level, "Name");
				Cube.WriteXml(writer, level, "LevelType", LevelTypes.None);
				Cube.WriteXml(writer, level, "MemberKeyColumn");
				// ColumnType has no default, so it is always written, as an OleDbType name.
				Cube.WriteXml(writer, level, "ColumnType", null, typeof(OleDbType));
				Cube.WriteXml(writer, level, "ColumnSize", 0);
				Cube.WriteXml(writer, level, "AreMemberKeysUnique");
				// MemberNameColumn is left out when it equals the level's key column.
				Cube.WriteXml(writer, level, "MemberNameColumn", level.GetProperty("MemberKeyColumn"));
				Cube.WriteXml(writer, level, "AreMemberNamesUnique");
				Cube.WriteXml(writer, level, "IsVisible");
				Cube.WriteXml(writer, level, "Ordering", OrderTypes.orderName);
				Cube.WriteXml(writer, level, "HideMemberIf", HideIfValues.hideNever);
				Cube.WriteXml(writer, level, "Grouping", GroupingValues.groupingNone);
				Cube.WriteXml(writer, level, "EstimatedSize", 1);
				writer.WriteLine(" />");
				level.Dispose();
			}
			writer.WriteLine(indent + "</dimension>");
		}
	}
}
