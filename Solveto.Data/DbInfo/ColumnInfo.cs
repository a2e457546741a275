using System;
using System.Data;

namespace Solveto.Data.DbInfo
{
	/// <summary>
	/// A DataColumn built from one row of the OLE DB Columns schema rowset. The row is kept so
	/// COLUMN_FLAGS can be read later, as IsBlob does.
	/// </summary>
	public class ColumnInfo : DataColumn
	{
		private DataRow _row;
		public System.Data.OleDb.OleDbType OleDbType;
		public int MaxByteLength;
		
		internal ColumnInfo(DataRow row)
		{
			_row = row;

			// Column.ColumnName
			ColumnName = GetString("COLUMN_NAME");

			// Column.AllowDBNull
			AllowDBNull = GetBoolean("IS_NULLABLE");
			
			// Column.DefaultValue
			DefaultValue = row["COLUMN_DEFAULT"];
			
			// Column.MaxLength
			MaxLength = GetInt("CHARACTER_MAXIMUM_LENGTH", -1);

			// OleDbType
			System.Data.OleDb.OleDbType t = (System.Data.OleDb.OleDbType) GetInt("DATA_TYPE");
			// Makes ADO.NET think that it is variable-length string data type
			if(!GetFlag(DBCOLUMNFLAGSENUM.DBCOLUMNFLAGS_ISFIXEDLENGTH))
			{
				// Only these four types are remapped when the column is not fixed-length. Every
				// other DATA_TYPE is kept as the provider reports it.
				switch(t)
				{
					case System.Data.OleDb.OleDbType.Char:		t = System.Data.OleDb.OleDbType.VarChar; break;
					case System.Data.OleDb.OleDbType.WChar:		t = System.Data.OleDb.OleDbType.VarWChar; break;
					case System.Data.OleDb.OleDbType.Binary:	t = System.Data.OleDb.OleDbType.VarBinary; break;
					case System.Data.OleDb.OleDbType.Numeric:	t = System.Data.OleDb.OleDbType.VarNumeric; break;
				}
			}
			this.OleDbType = t;

			// Max byte length
			this.MaxByteLength = GetInt("CHARACTER_OCTET_LENGTH", -1);
		}
		
		public bool IsBlob
		{
			get
			{
				// Re-reads COLUMN_FLAGS on every call. A DBNull COLUMN_FLAGS makes Convert.ToInt32
				// throw.
				return GetFlag(DBCOLUMNFLAGSENUM.DBCOLUMNFLAGS_ISLONG);
			}
		}

		// Value access
		public bool GetBoolean(string columnName)
		{
			return Convert.ToBoolean(this._row[columnName]);
		}
		public string GetString(string columnName)
		{
			return Convert.ToString(this._row[columnName]);
		}
		public int GetInt(string columnName)
		{
			return Convert.ToInt32(this._row[columnName]);
		}
		
		public int GetInt(string columnName, int defaultValue)
		{
			// DBNull becomes defaultValue. The constructor passes -1, the DataColumn value for no
			// length limit, for columns without a character length.
			if(!this._row.IsNull(columnName))
				return Convert.ToInt32(this._row[columnName]);
			else
				return defaultValue;
		}

		// COLUMN_FLAGS
		[Flags] private enum DBCOLUMNFLAGSENUM
		{
			DBCOLUMNFLAGS_ISBOOKMARK = 0x00000001,
			DBCOLUMNFLAGS_MAYDEFER = 0x00000002,
			DBCOLUMNFLAGS_WRITE = 0x00000004,
			DBCOLUMNFLAGS_WRITEUNKNOWN = 0x00000008,
			DBCOLUMNFLAGS_ISFIXEDLENGTH = 0x00000010,
			DBCOLUMNFLAGS_ISNULLABLE = 0x00000020,
			DBCOLUMNFLAGS_MAYBENULL = 0x00000040,
			DBCOLUMNFLAGS_ISLONG = 0x00000080,
			DBCOLUMNFLAGS_ISROWID = 0x00000100,
			DBCOLUMNFLAGS_ISROWVER = 0x00000200,
			DBCOLUMNFLAGS_CACHEDEFERRED = 0x00001000,
		}

		private bool GetFlag(DBCOLUMNFLAGSENUM flag)
		{
			return (GetInt("COLUMN_FLAGS") & (int)flag) != 0;
		}
		
		// Data trimming
		/// <summary>
		/// Trim a string and truncate if its length is greater than the maximum length of this column
		/// </summary>
		/// <param name="val">The string to trim and truncate</param>
		/// <returns>true if truncated, false otherwise</returns>
		public bool Trim(ref string val)
		{
			return Trim(ref val, this);
		}
		/// <summary>
		/// Trim a string and truncate if its length is greater than the maximum length of a specified column
		/// </summary>
		/// <param name="val">The string to trim and truncate</param>
		/// <param name="column">The column which the string is to be stored</param>
		/// <returns>true if truncated, false otherwise</returns>
		public static bool Trim(ref string val, DataColumn column)
		{
			// Only string columns are accepted. A string column whose MaxLength is -1 (unlimited)
			// still reaches the negative-length throw below.
			if(column.DataType != typeof(string))
				throw(new InvalidOperationException("Trim() supports string columns only"));

			return Trim(ref val, column.MaxLength);
		}
		/// <summary>
		/// Trim a string and truncate if its length is greater than cchLength
		/// </summary>
		/// <param name="val">The string to trim and truncate</param>
		/// <param name="cchMax">The maximum length of the string</param>
		/// <returns>true if truncated, false otherwise</returns>
		public static bool Trim(ref string val, int cchMax)
		{
			if(cchMax < 0)
				throw(new InvalidOperationException("Negative cchMax not supported in Trim()"));

			// cchMax 0 means no limit. Example: "abcdef" with cchMax 4 becomes "abcd" and returns
			// true; "abcd" is left unchanged and returns false.
			if(cchMax == 0 || val.Length <= cchMax)
				return false;

			val = val.Substring(0, cchMax);
			return true;
		}
		/// <summary>
		/// Returns the possibly shortened copy. A null val is returned as is only when cchMax is 0;
		/// otherwise val.Length throws.
		/// </summary>
		public static string Trim(string val, int cchMax)
		{
			Trim(ref val, cchMax);
			return val;
		}
	}
}
