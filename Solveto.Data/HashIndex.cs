/*
 * Maps each value of one DataColumn to its row through a Hashtable that ignores case when the
 * table does. With auto update on, RowChanging removes a row's current value before a change,
 * delete or rollback, and RowChanged adds the new value after a change, add or rollback. Turning
 * auto update on rebuilds the whole index, and Dispose unhooks the events.
 */
namespace Solveto.Data;

using System;
using System.Collections;
using System.Data;

public class HashIndex : IDisposable
{
	public readonly DataColumn Column;
	private Hashtable _hash;
	public bool IsUnique = true;

	/// <summary>
	/// カラムに対するハッシュインデックスを作る。
	/// </summary>
	/// <param name="column">ハッシュインデックスに使用するカラム</param>
	public HashIndex(DataColumn column, bool isAutoUpdate)
	{
		Column = column;
		DataTable dt = column.Table;

		_hash = dt.CaseSensitive ? new Hashtable() : new Hashtable(
			CaseInsensitiveHashCodeProvider.Default,
			CaseInsensitiveComparer.Default);
		// Defaults to true through the other constructor, which rebuilds the index and subscribes
		// at once.
		this.AutoUpdate=isAutoUpdate;
	}

	public HashIndex(DataColumn column)
		: this(column, true) {}


	public void Dispose()
	{
		this.AutoUpdate = false;
	}

	/// <summary>
	/// 現在の状態を反映する
	/// </summary>
	public void UpdateIndex()
	{
		this._hash.Clear();
		DataColumn key = Column;
		DataTable dt = key.Table;
		foreach (DataRow row in dt.Rows)
		{
			UpdateIndex(row);
		}
	}

	private void UpdateIndex(DataRow row)
	{
		DataColumn key = Column;
		object v = row[key];
		object r = _hash[v];
		if (r != null)
		{
			// A second row with the same value throws when IsUnique is set; otherwise the first
			// row stays indexed.
			if (this.IsUnique && r != (object)row)
			{
				throw new InvalidConstraintException("Key " + v.ToString() + " not unique");
			}
		}
		else
		{
			_hash[v] = row;
		}
	}

	private void RemoveIndex(DataRow row)
	{
		DataColumn key = Column;
		// Runs before the change is applied, so the Current version is still the old value being
		// removed.
		object v = row[key, DataRowVersion.Current];
		object r = _hash[v];
		if (r == null) return;
		_hash.Remove(v);
	}

	public DataRow this[string key]
	{
		get
		{
			// Lookups accept only string keys, so non-string column values cannot be found here.
			return (DataRow)_hash[key];
		}
	}

	public bool AutoUpdate
	{
		set
		{
			DataTable dt = Column.Table;
			if(value)
			{
				this.UpdateIndex();
				dt.RowChanging += new DataRowChangeEventHandler(this.OnRowChanging);
				dt.RowChanged += new DataRowChangeEventHandler(this.OnRowChanged);
			}
			else
			{
				dt.RowChanging -= new DataRowChangeEventHandler(this.OnRowChanging);
				dt.RowChanged -= new DataRowChangeEventHandler(this.OnRowChanged);
			}
		}
	}

	private void OnRowChanging(object sender, DataRowChangeEventArgs e)
	{
		switch (e.Action)
		{
			case System.Data.DataRowAction.Delete:
			case System.Data.DataRowAction.Change:
				this.RemoveIndex(e.Row);
				break;
			case DataRowAction.Rollback:
				if (e.Row.HasVersion(DataRowVersion.Current))
					this.RemoveIndex(e.Row);
				break;
			default:
				break;
		}
	}

	private void OnRowChanged(object sender, DataRowChangeEventArgs e)
	{
		switch (e.Action)
		{
			case DataRowAction.Change:
			case DataRowAction.Add:
				this.UpdateIndex(e.Row);
				break;
			case DataRowAction.Rollback:
				if (e.Row.RowState != DataRowState.Detached)
					this.UpdateIndex(e.Row);
				break;
		}
	}
}
