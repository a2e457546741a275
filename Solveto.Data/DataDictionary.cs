/*
 * Keeps a keyed lookup of one database table, loaded through an adapter that TableInfo builds from
 * LoadColumnNames. After each load, OnTableChanged records the key's maximum length and, for a
 * table with an identity column, attaches an IdentityWriteBack so that saved rows get their
 * generated id. GetId depends on this: it finds or adds a row, saves it if it is new, and then
 * reads the identity.
 */
namespace Solveto.Data;

using System;
using System.Data;
using System.Data.OleDb;
using Solveto.Data.DbInfo;

public class DataDictionary : DataDictionaryBase
{
	protected OleDbConnection Connection;		// SelectCommand.Connection の ショートカット
	public readonly string TableName;
	protected OleDbDataAdapter DataAdapter;

	protected int _MaxKeyLength;
	protected string IdentityColumnName;
	public DataColumn IdentityColumn;
	protected IdentityWriteBack IdentityWriteBack;

	public DataDictionary(OleDbConnection connection, string tableName, string keyColumnName, string valueColumnName, params string[] additionalColumns)
		: base(keyColumnName, valueColumnName)
	{
		Connection = connection;
		TableName = tableName;

		// The size counts the key, the value column only when one is given, and the extras. For
		// example, key "Code", value "Name" and extras {"Memo"} give {"Code","Name","Memo"}, while
		// a null value gives {"Code","Memo"}.
		string[] ss = new string[1 + ((valueColumnName != null)? 1 : 0) + additionalColumns.Length];
		ss[0] = keyColumnName;
		int i = 1;
		if (valueColumnName != null) ss[i++] = valueColumnName;
		additionalColumns.CopyTo(ss, i);

		// Assigned through the property so that the key check runs; the key is always first here,
		// so the check passes.
		LoadColumnNames = ss;
	}

	public DataDictionary(OleDbConnection connection, string tableName, string keyColumnName)
		:this(connection, tableName, keyColumnName, null, new string[]{}) {}

	public override void Refresh()
	{
		// The write-back is hooked to the old adapter, so it is released before that adapter is
		// disposed; the next LoadTable builds a new adapter.
		DisposeTableRelatedObjects();
		if (DataAdapter != null)
		{
			DataAdapter.Dispose();
			DataAdapter = null;
		}

		base.Refresh();
	}

	private void DisposeTableRelatedObjects()
	{
		if (IdentityWriteBack != null)
		{
			IdentityWriteBack.Dispose();
			IdentityWriteBack = null;
		}
	}

	private string[] _LoadColumnNames;
	public string[] LoadColumnNames
	{
		get { return _LoadColumnNames; }
		set
		{
			// Null is accepted; otherwise Array.IndexOf must find the key column name, and that
			// comparison is case-sensitive.
			if (value != null && Array.IndexOf(value, KeyColumnName) < 0)
				throw new ApplicationException("Key column " + KeyColumnName + " is not in LoadColumnNames for " + TableName);
			_LoadColumnNames = value;
		}
	}

	public void AddLoadCoumnNames(params string[] columnNames)
	{
		int cLen = _LoadColumnNames.Length;
		string[] ss = new string[cLen + columnNames.Length];
		_LoadColumnNames.CopyTo(ss, 0);
		columnNames.CopyTo(ss, cLen);
		LoadColumnNames = ss;
	}

	protected override DataTable LoadTable()
	{
		DataTable dt = new DataTable(TableName);
		if (DataAdapter == null)
		{
			// Built once and reused by later loads until Refresh clears it.
			DataAdapter = TableInfo.CreateDataAdapter(LoadColumnNames);
		}
		DataAdapter.Fill(dt);

		return dt;
	}

	protected override void OnTableChanged()
	{
		DisposeTableRelatedObjects();

		base.OnTableChanged();

		TableInfo table = TableInfo;

		DataColumn key = table.Columns[KeyColumnName];
		// Stores -1 when TableInfo has no such column.
		_MaxKeyLength = key != null ? key.MaxLength : -1;

		IdentityColumnName = table.IdentityColumnName;
		if (IdentityColumnName != null)
		{
			IdentityColumn = DataTable.Columns[IdentityColumnName];
			// Uses DataAdapter, so this relies on LoadTable having already created it.
			IdentityWriteBack = new IdentityWriteBack(DataAdapter, IdentityColumnName);
		}
		else
		{
			IdentityColumn = null;
		}
	}

	public ConnectionInfo ConnectionInfo
	{
		get { return ConnectionInfo.GetInstance(Connection); }
	}

	public TableInfo TableInfo
	{
		get
		{
			return ConnectionInfo.Tables[TableName];
		}
	}

	/// <summary>
	/// SelectCommand, InsertCommand, UpdateCommand, DeleteCommand にトランザクションを代入する。
	/// ただし例外は期待しない
	/// </summary>
	public OleDbTransaction Transaction
	{
		set
		{
			// Needs a loaded adapter whose four commands all exist.
			DataAdapter.SelectCommand.Transaction
				= DataAdapter.InsertCommand.Transaction
				= DataAdapter.UpdateCommand.Transaction
				= DataAdapter.DeleteCommand.Transaction = value;
		}
	}

	public void Update()
	{
		DataAdapter.Update(DataTable);
	}

	public void Update(DataRow row)
	{
		DataAdapter.Update(new DataRow[] { row });
	}

	/// <summary>
	/// fAdded が真を返した時のみ Update する
	/// </summary>
	/// <param name="key"></param>
	/// <returns></returns>
	public DataRow FindOrAddRowAndUpdate(object key, out bool fAdded)
	{
		DataRow row = FindOrAddRow(key, out fAdded);
		// Saving the new row at once lets the identity write-back fill in its id before GetId
		// reads it.
		if (fAdded) Update(row);
		return row;
	}

	/// <summary>
	/// fAdded が真を返した時のみ Update する
	/// </summary>
	/// <param name="key"></param>
	/// <returns></returns>
	public DataRow FindOrAddRowAndUpdate(object key)
	{
		bool dummy;
		return FindOrAddRowAndUpdate(key, out dummy);
	}

	public int MaxKeyLength
	{
		get { return _MaxKeyLength; }
	}

	public bool TrimKey(ref string key)
	{
		return ColumnInfo.Trim(ref key, MaxKeyLength);
	}

	public DataRow FindOrAddRow(string key, out bool fAdded, out bool fTrimmed)
	{
		fTrimmed = TrimKey(ref key);
		return FindOrAddRow(key, out fAdded);
	}

	public object GetId(object key, out bool fAdded)
	{
		DataRow row = FindOrAddRowAndUpdate(key, out fAdded);
		if (IdentityColumn == null) throw new InvalidOperationException("GetId() against no-identity table for " + TableName);
		return row[IdentityColumn];
	}

	public object GetId(object key)
	{
		bool fAdded;
		return GetId(key, out fAdded);
	}

	public object GetId(string key, out bool fAdded, out bool fTrimmed)
	{
		fTrimmed = TrimKey(ref key);
		return GetId(key, out fAdded);
	}

}
