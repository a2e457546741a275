// Stand-in (stubs/) for System.Data.OleDb, which Mono does not implement: the data adapter and
// command builder over the stand-in OleDbCommand. Fill, FillSchema, Update and the generated
// commands come from System.Data.Common.
using System;
using System.Data;
using System.Data.Common;

namespace System.Data.OleDb
{
	public delegate void OleDbRowUpdatedEventHandler(object sender, OleDbRowUpdatedEventArgs e);

	public class OleDbRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		public OleDbRowUpdatedEventArgs(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(dataRow, command, statementType, tableMapping)
		{
		}

		public new OleDbCommand Command { get { return (OleDbCommand)base.Command; } }
	}

	public class OleDbDataAdapter : DbDataAdapter
	{
		public event OleDbRowUpdatedEventHandler RowUpdated;

		// Set by an OleDbCommandBuilder: it makes the commands that Update needs.
		internal Action<RowUpdatingEventArgs> RowUpdatingHandler;

		public OleDbDataAdapter(OleDbCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
			: this(new OleDbCommand(selectCommandText, selectConnection))
		{
		}

		public new OleDbCommand SelectCommand
		{
			get { return (OleDbCommand)base.SelectCommand; }
			set { base.SelectCommand = value; }
		}

		public new OleDbCommand InsertCommand
		{
			get { return (OleDbCommand)base.InsertCommand; }
			set { base.InsertCommand = value; }
		}

		public new OleDbCommand UpdateCommand
		{
			get { return (OleDbCommand)base.UpdateCommand; }
			set { base.UpdateCommand = value; }
		}

		public new OleDbCommand DeleteCommand
		{
			get { return (OleDbCommand)base.DeleteCommand; }
			set { base.DeleteCommand = value; }
		}

		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new OleDbRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			if (RowUpdated != null)
				RowUpdated(this, (OleDbRowUpdatedEventArgs)value);
		}

		/// <summary>
		/// There is no public RowUpdating event here, unlike System.Data.OleDb; only a command
		/// builder's handler is called.
		/// </summary>
		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			if (RowUpdatingHandler != null)
				RowUpdatingHandler(value);
		}
	}

	public class OleDbCommandBuilder : DbCommandBuilder
	{
		public OleDbCommandBuilder()
		{
		}

		public OleDbCommandBuilder(OleDbDataAdapter adapter)
		{
			DataAdapter = adapter;
		}

		/// <summary>
		/// Sets nothing in this stub; System.Data.OleDb copies each parameter's OleDbType,
		/// precision and scale from the schema row.
		/// </summary>
		protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
		{
		}

		protected override string GetParameterName(int parameterOrdinal)
		{
			return "p" + parameterOrdinal;
		}

		protected override string GetParameterName(string parameterName)
		{
			return parameterName;
		}

		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return "?";
		}

		protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
			// called with the current adapter to remove the handler, with a new one to add it
			((OleDbDataAdapter)adapter).RowUpdatingHandler = adapter == DataAdapter ? null : new Action<RowUpdatingEventArgs>(RowUpdatingHandler);
		}
	}
}
