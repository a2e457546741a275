/*
 * Builds Jet 4.0 OLE DB connections for a database file by putting its full path into the fixed
 * template's single {0} slot.
 */
namespace Solveto.Data;

using System;
using System.Data.OleDb;
using System.IO;

public class Jet
{
	private const string ProviderName = "Microsoft.Jet.OLEDB.4.0";
	public static readonly string ConnectionStringTemplate = "Provider=" + ProviderName + ";"
		+ "User ID=Admin;Password=\"\";"
		+ "Data Source={0};"
		+ "Mode=ReadWrite|Share Deny None;"
		+ "Extended Properties=\"\";"
		+ "Jet OLEDB:System database=\"\";"
		+ "Jet OLEDB:Registry Path=\"\";"
		+ "Jet OLEDB:Database Password=\"\";"
		+ "Jet OLEDB:Engine Type=5;"
		+ "Jet OLEDB:Database Locking Mode=1;"
		+ "Jet OLEDB:Global Partial Bulk Ops=2;"
		+ "Jet OLEDB:Global Bulk Transactions=1;"
		+ "Jet OLEDB:New Database Password=\"\";"
		+ "Jet OLEDB:Create System Database=False;"
		+ "Jet OLEDB:Encrypt Database=False;"
		+ "Jet OLEDB:Don't Copy Locale on Compact=False;"
		+ "Jet OLEDB:Compact Without Replica Repair=False;"
		+ "Jet OLEDB:SFP=False";

	public static string GetConnectionString(string path)
	{
		// Relative paths are resolved against the current directory at call time, so the
		// connection does not depend on later directory changes.
		path = Path.GetFullPath(path);
		return String.Format(ConnectionStringTemplate, path);
	}

	public static OleDbConnection CreateConnection(string path)
	{
		return new OleDbConnection(GetConnectionString(path));
	}

	/// <summary>
	/// 接続オブジェクトに対して、プロバイダが Jet かどうか調べる
	/// </summary>
	/// <param name="connection"></param>
	/// <returns></returns>
	public static bool IsJet(OleDbConnection connection)
	{
		// A prefix match, so it accepts ProviderName and any other provider string that begins
		// with Microsoft.Jet.OLEDB.
		return connection.Provider.StartsWith("Microsoft.Jet.OLEDB");
	}

}
