/*
 * Copies server-generated identity values into newly inserted DataRows. For SQL Server with an
 * insert command and a named column, SELECT @@IDENTITY is appended to the insert and its first
 * record is mapped back to the row. Otherwise the handler runs SELECT @@IDENTITY after each insert
 * and writes the result to the named column or to the first AutoIncrement column.
 */
namespace Solveto.Data;

using System;
using System.Data;
using System.Data.OleDb;

public class IdentityWriteBack : IDisposable
{
	private const string IdentityCommandText = "SELECT @@IDENTITY";
	private OleDbDataAdapter DataAdapter;
	private OleDbCommand cmdIdentity;
	private DataColumn IdentityColumn;
	private string IdentityColumnName;

	public IdentityWriteBack(OleDbDataAdapter da, string idColumnName)
	{
		DataAdapter = da;
		IdentityColumnName = idColumnName;

		bool fReturnIdentity = ConnectionUtility.IsSqlServer(da.SelectCommand.Connection);
		if (fReturnIdentity && da.InsertCommand == null) fReturnIdentity = false;
		if (fReturnIdentity && IdentityColumnName == null) fReturnIdentity=false;

		if (fReturnIdentity)
		{
			OleDbCommand cm = da.InsertCommand;
			// Doubling "]" keeps the alias valid: a]b becomes [a]]b].
			cm.CommandText += ";" + IdentityCommandText + " AS [" + IdentityColumnName.Replace("]", "]]") + "]";
			cm.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
		}
		else
		{
			da.RowUpdated += new OleDbRowUpdatedEventHandler(this.OnRowUpdated);
		}
	}

	public IdentityWriteBack(OleDbDataAdapter da) : this(da, null) { }

	public void Dispose()
	{
		if (DataAdapter != null)
		{
			DataAdapter.RowUpdated -= new OleDbRowUpdatedEventHandler(this.OnRowUpdated);
			DataAdapter = null;
		}

		if (cmdIdentity != null)
		{
			cmdIdentity.Dispose();
			cmdIdentity = null;
		}
	}

	private void OnRowUpdated(object sender, OleDbRowUpdatedEventArgs args)
	{
		if (args.StatementType != StatementType.Insert) return;

		if (cmdIdentity == null)
		{
			cmdIdentity = new OleDbCommand(IdentityCommandText, args.Command.Connection);
		}

		// The command must share the insert's transaction, because OleDb rejects commands that
		// leave out the connection's pending transaction.
		cmdIdentity.Transaction = args.Command.Transaction;
		object id = cmdIdentity.ExecuteScalar();

		DataRow row = args.Row;
		DataColumn column = IdentityColumn;

		if (column == null)
		{
			if (IdentityColumnName == null)
			{
				foreach (DataColumn column0 in row.Table.Columns)
				{
					if (column0.AutoIncrement)
					{
						// The column found is cached, so later inserts skip this search.
						IdentityColumn = column = column0;
						break;
					}
				}
			}
			else
			{
				IdentityColumn = column = row.Table.Columns[IdentityColumnName];
			}

			if (column == null) throw new ApplicationException("No Identity columns in table " + row.Table.TableName);
			// Cleared because assigning to a ReadOnly column throws.
			if (column.ReadOnly) column.ReadOnly = false;
		}

		row[column] = id;
	}
}
