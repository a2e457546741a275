/*
 * Presents a DataTable as a dictionary keyed by one column, with an optional second column holding
 * the value. The table is loaded on first access to DataTable through the overridable LoadTable.
 * Every assignment runs OnTableChanged, which resolves the key and value columns and makes the key
 * column the primary key so that Rows.Find can locate rows. Refresh disposes the table and clears
 * it, so the next access loads it again. The row helpers, string getters and IDictionary members
 * all go through DataTable and FindRow, so any of them may trigger the load.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using Solveto.Data.DbInfo;

namespace Solveto.Data
{
	public abstract class DataDictionaryBase : IDisposable, IDictionary, IListSource
	{
		/// <summary>
		/// Null means the table is not loaded yet. IsTableLoaded tests this field rather than the
		/// property, so the test itself never starts a load.
		/// </summary>
		protected DataTable _DataTable;

		public readonly string KeyColumnName;
		protected DataColumn KeyColumn;
		/// <summary>
		/// Null when the dictionary has only a key column. In that case value access throws
		/// InvalidOperationException, and AddRow accepts only a null value.
		/// </summary>
		protected string ValueColumnName;
		protected DataColumn ValueColumn;

		public DataDictionaryBase(string keyColumnName, string valueColumnName) : this(keyColumnName)
		{
			ValueColumnName = valueColumnName;
		}
		public DataDictionaryBase(string keyColumnName)
		{
			KeyColumnName = keyColumnName;
		}
		public DataDictionaryBase(DataTable table, string keyColumnName, string valueColumnName) : this(keyColumnName, valueColumnName)
		{
			DataTable = table;
		}
		public DataDictionaryBase(DataTable table, string keyColumnName) : this(table, keyColumnName, null)
		{}

		public void Dispose()
		{
			// Dispose only releases the table through Refresh; a later access to DataTable loads
			// it again.
			Refresh();
		}

		public DataTable DataTable
		{
			get
			{
				EnsureLoad();
				return _DataTable;
			}
			set
			{
				_DataTable = value;
				OnTableChanged();
			}
		}
		protected bool IsTableLoaded
		{
			get
			{
				return _DataTable != null;
			}
		}
		public void EnsureLoad()
		{
			// Assigning through the setter rather than the field runs OnTableChanged on the loaded
			// table. If LoadTable returns null, the table stays unloaded and the next access tries
			// again.
			if (!IsTableLoaded)
				DataTable = LoadTable();
		}
		protected virtual DataTable LoadTable()
		{
			throw new NotImplementedException();
		}
		protected virtual void OnTableChanged()
		{
			DataTable table = _DataTable;
			if (table == null)
				return;

			KeyColumn = table.Columns[KeyColumnName];
			ValueColumn = (ValueColumnName != null ? table.Columns[ValueColumnName] : null);

			// Rows.Find throws without a primary key, so FindRow and everything built on it depend
			// on this step. It also makes the table reject a second row with the same key.
			table.PrimaryKey = new DataColumn[]{KeyColumn};
		}
		public virtual void Refresh()
		{
			if (_DataTable != null)
			{
				_DataTable.Dispose();
				_DataTable = null;
			}
		}

		public DataRow FindRow(object key)
		{
			return DataTable.Rows.Find(key);
		}
		public DataRow AddRow(object key, object value)
		{
			DataTable table = DataTable;
			DataRow row = table.NewRow();
			row[KeyColumn] = key;

			// A null value leaves the value column at its default, so FindOrAddRow can add
			// key-only rows even when there is no value column. A non-null value with no value
			// column throws.
			if (ValueColumn != null && value != null)
				row[ValueColumn] = value;
			else if(value != null)
				throw new InvalidOperationException("No value colum is set");
				
			// Throws ConstraintException if the key already exists, because the key column is the
			// primary key.
			table.Rows.Add(row);
			return row;
		}
		
		public DataRow NewRow()
		{
			DataTable table = DataTable;
			return table.NewRow();
		}
		
		/// <summary>
		/// The row stays detached until it is passed to AddRow(DataRow), so the caller can fill
		/// other columns first.
		/// </summary>
		public DataRow NewRow(object key)
		{
			DataTable table = DataTable;
			DataRow row = table.NewRow();
			row[KeyColumn] = key;
			return row;
		}
		public void AddRow(DataRow row)
		{
			DataTable table = DataTable;
			table.Rows.Add(row);
		}
		
		public DataRow FindOrAddRow(object key, out bool fAdded)
		{
			DataRow row = FindRow(key);

			if (row == null)
			{
				row = AddRow(key, null);
				fAdded = true;
			}
			else
				fAdded = false;

			return row;
		}
		public DataRow FindOrAddRow(object key)
		{
			bool fAdded;
			return FindOrAddRow(key, out fAdded);
		}

		public DataRow SetValue(object key, object value)
		{
			// Checked before FindOrAddRow so that a missing value column throws without adding a
			// row.
			RequireValueColumn();

			DataRow row = FindOrAddRow(key);
			row[ValueColumn] = value;
			return row;
		}
		public DataRow DeleteRow(object key)
		{
			DataRow row = FindRow(key);
			if (row != null)
				row.Delete();
			return row;
		}

		public string[] FindKeys(Regex re)
		{
			ArrayList keys = new ArrayList();
			string key;

			foreach (DataRow row in DataTable.Rows)
			{
				// Keys are matched in their string form, so a key of 42 is tested as "42".
				key = Convert.ToString(row[KeyColumn]);
				if (re.IsMatch(key))
					keys.Add(key);
			}

			return (string[]) keys.ToArray(typeof(string));
		}

		public string GetString(object key)
		{
			return GetString(key, null);
		}
		public string GetString(object key, string defaultValue)
		{
			// Tests the column name rather than the resolved column, so this check does not load
			// the table.
			if (ValueColumnName == null)
				throw new InvalidOperationException("No value colum is set");

			return GetString(key, ValueColumnName, defaultValue);
		}
		protected string GetString(object key, string columnName, string defaultValue)
		{
			DataRow row = FindRow(key);
			if (row == null)
				return defaultValue;
			// The default is returned only when the row is missing. A row whose value is DBNull
			// gives an empty string, because Convert.ToString turns DBNull into "".
			return Convert.ToString(row[columnName]);
		}

		protected string GetString(object key, DataColumn column, string defaultValue)
		{
			DataRow row = FindRow(key);
			if (row == null)
				return defaultValue;
			return Convert.ToString(row[column]);
		}
		
		protected void RequireValueColumn()
		{
			// ValueColumn is set only by OnTableChanged, so the table must be loaded before it is
			// checked.
			EnsureLoad();
			if (ValueColumn == null)
				throw new InvalidOperationException("No value colum is set");
		}

		#region IDictionary Members
		public int Count
		{
			get
			{
				// Rows in the Deleted state stay in Rows until AcceptChanges, so they are counted.
				return DataTable.Rows.Count;
			}
		}
		
		public bool IsSynchronized { get { return DataTable.Rows.IsSynchronized; } }
		public object SyncRoot { get { return DataTable.Rows.SyncRoot; } }
		
		public void CopyTo(Array array, int index)
		{
			DataTable.Rows.CopyTo(array, index);
		}
		
		public IEnumerator GetEnumerator()
		{
			return DataTable.Rows.GetEnumerator();
		}
		public bool IsFixedSize { get { return false; } }
		public bool IsReadOnly { get { return false; } }

		public bool Contains(object key)
		{
			return FindRow(key) != null;
		}
		
		public object this[object key]
		{
			get 
			{ 
				RequireValueColumn();

				DataRow row = FindRow(key);
				// A missing key gives null.
				return (row != null)? row[ValueColumn] : null; 
			}
			set
			{
				// Updates the value of an existing row, or adds a new row for the key.
				SetValue(key, value);
			}
		}
		public void Add(object key, object value)
		{
			AddRow(key, value);
		}
		public void Remove(object key)
		{
			DeleteRow(key);
		}
		/// <summary>
		/// Select() returns a separate array without deleted rows. This matters because deleting a
		/// newly added row removes it from Rows, which would break a foreach over Rows.
		/// </summary>
		public void Clear() { foreach (DataRow row in DataTable.Select()) row.Delete(); }
		public ICollection Keys { get { return new ColumnSelector(DataTable, KeyColumn); } }
		public ICollection Values { get { throw new NotImplementedException(); } }
		IDictionaryEnumerator IDictionary.GetEnumerator() { throw new NotImplementedException();  }
		#endregion

		#region IListSource Members
		public bool ContainsListCollection { get { return false; } }
		public IList GetList()
		{
			// The table's default view serves as the list for data binding.
			return DataTable.DefaultView;
		}
		#endregion
	}
}
