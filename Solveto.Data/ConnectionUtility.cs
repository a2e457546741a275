namespace Solveto.Data;

using System;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;

public abstract class ConnectionUtility
{
	// Data Link API を使う
	public static OleDbConnection ShowNewConnectionDialog(IWin32Window owner)
	{
		// Starts from an SQLOLEDB connection string, so the dialog opens in edit mode with that
		// provider chosen rather than through PromptNew.
		string cnstr = ConnectionUtility.ShowDialog(owner, "Provider=SQLOLEDB");
		if (cnstr == null) return null;

		return new OleDbConnection(cnstr);
	}

	/// <summary>
	/// OleDbConnection の設定を変える。OK を押された場合は接続文字列を設定する。
	/// </summary>
	/// <param name="connection">設定を変える接続</param>
	/// <returns>DialogResult.OK なら ConnectionString を変更済み。</returns>
	public static DialogResult ShowDialog(OleDbConnection connection)
	{
		return ConnectionUtility.ShowDialog(null, connection);
	}

	/// <summary>
	/// OleDbConnection の設定を変える。OK を押された場合は接続文字列を設定する。
	/// </summary>
	/// <param name="owner">対話型ウィンドウのオーナー</param>
	/// <param name="connection">設定を変える接続</param>
	/// <returns>DialogResult.OK なら ConnectionString を変更済み。</returns>
	public static DialogResult ShowDialog(IWin32Window owner, OleDbConnection connection)
	{
		if (connection == null) throw new ArgumentNullException("connection");

		string cnstr = ConnectionUtility.ShowDialog(owner, connection.ConnectionString);
		if (cnstr == null) return DialogResult.Cancel;

		// ConnectionString cannot be changed while the connection is open. On Cancel the
		// connection is left as it was.
		if (connection.State == ConnectionState.Open) connection.Close();
		connection.ConnectionString = cnstr;
		return DialogResult.OK;
	}

	/// <summary>
	/// OleDb の ConnectionString を対話型で決める
	/// </summary>
	/// <param name="connectionString">初期値。オーナーは null。なければ Microsoft の Data Link API を使う。</param>
	/// <returns>文字列を与えて OK なら Connection String、それ以外は null</returns>
	public static string ShowDialog(string connectionString)
	{
		return ShowDialog(null, connectionString);
	}

	/// <summary>
	/// OleDb の ConnectionString を対話型で決める
	/// </summary>
	/// <param name="owner"></param>
	/// <param name="connectionString">初期値。なければ Microsoft の Data Link API を使う。</param>
	/// <returns>文字列を与えて OK なら Connection String、それ以外は null</returns>
	public static string ShowDialog(IWin32Window owner, string connectionString)
	{
		// この多用をして DataLinks を New するスタイルは、どう見ても ADO の書き方だよ。苦笑。
		Type adoDltypeinfo = Type.GetTypeFromProgID("DataLinks", true);
		object adoDl = Activator.CreateInstance(adoDltypeinfo);

		Type adoCntypeinfo = Type.GetTypeFromProgID("ADODB.Connection", true);
		object adoCn = null;
		try
		{

			// parent hWnd の変更
			if (owner != null) adoDltypeinfo.InvokeMember("hWnd", BindingFlags.SetProperty, null, adoDl, new object[] { owner.Handle.ToInt32() });

			// Connection オブジェクトを作る
			if (connectionString != null)
			{
				adoCn = Activator.CreateInstance(adoCntypeinfo);
				adoCntypeinfo.InvokeMember("ConnectionString", BindingFlags.SetProperty, null, adoCn, new object[] { connectionString });

				// PromptEdit returns false when the user cancels.
				if (!(bool)adoDltypeinfo.InvokeMember("PromptEdit", BindingFlags.InvokeMethod, null, adoDl, new object[] { adoCn }))
				{
					return null;
				}
			}
			else
			{
				// PromptNew returns null when the user cancels.
				adoCn = adoDltypeinfo.InvokeMember("PromptNew", BindingFlags.InvokeMethod, null, adoDl, new object[] { });
				if (adoCn == null) return null;
			}

			// cn はInvokingObject だが、Connection と解釈する。
			return (string)adoCntypeinfo.InvokeMember("ConnectionString", BindingFlags.GetProperty, null, adoCn, new object[] { });
		}
		catch (TargetInvocationException e)
		{
			// Unwraps the reflection wrapper so callers see the error raised by the COM object
			// itself.
			throw e.InnerException != null ? e.InnerException : e;
		}
		finally
		{
			// Runs on every exit, including cancel and error, so neither COM object outlives this
			// call.
			if (adoCn != null) Marshal.ReleaseComObject(adoCn);
			if (adoDl != null) Marshal.ReleaseComObject(adoDl);
		}

	}

	/// <summary>
	/// Jet や SQL Server の UDL から接続を得る
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static OleDbConnection FromFile(string path)
	{
		// Text containing "Provider=" is taken as a connection string, not a file path.
		if (path.IndexOf("Provider=") >= 0) return new OleDbConnection(path);
		// CreateConnection で文字列チェックしているので、ここではしないことにする。

		string ext = Path.GetExtension(path).ToLower();
		// The extension is compared in lower case. Any other extension returns null.
		switch (ext)
		{
			case ".udl":
				return FromUdlFile(path);
			case ".mdb":
				return FromJetFile(path);

		}
		return null;
	}

	/// <summary>
	/// <para>UDL ファイル(path) を開き、OleDbConnection を作る</para>
	/// <para>ファイルの文字コードは UTF-16。</para>
	/// </summary>
	/// <param name="path">UDL ファイルのファイルパス</param>
	/// <returns></returns>
	public static OleDbConnection FromUdlFile(string path)
	{
		// UTF-16 is the default, and a byte order mark, if present, overrides it.
		using (StreamReader reader = new StreamReader(path, System.Text.Encoding.Unicode, true))
		{
			string file = reader.ReadToEnd();
			// The file must start with an [oledb] line, followed by one or more lines starting
			// with ';', then the connection string line. Any other layout throws.
			Regex re = new UdlRegex();
			Match m = re.Match(file);
			if (!m.Success)
			{
				throw new InvalidCastException(string.Format("File {0} is invalid", path));
			}

			return new OleDbConnection(m.Groups["cn"].Value);
		}
	}

	/// <summary>
	/// MDB ファイルから OleDbConnection を作る。
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static OleDbConnection FromJetFile(string path)
	{
		return Jet.CreateConnection(path);
	}


	/// <summary>
	/// FileDialog filter made of description|pattern pairs.
	/// </summary>
	public static readonly string OpenFilter = "UDL ファイル (*.udl)|*.udl|MDB ファイル (*.mdb)|*.mdb|すべてのファイル|*.*";

	/// <summary>
	/// 接続オブジェクトに対して、プロバイダが Jet かどうか調べる
	/// </summary>
	/// <param name="conn"></param>
	/// <returns></returns>
	public static bool IsJet(OleDbConnection conn)
	{
		// Case-sensitive prefix match, so every provider name starting with this text counts as
		// Jet.
		return conn.Provider.StartsWith("Microsoft.Jet.OLEDB");
	}

	/// <summary>
	/// 接続オブジェクトに対して、プロバイダが SQL Server かどうか調べる
	/// </summary>
	/// <param name="conn"></param>
	/// <returns></returns>
	public static bool IsSqlServer(OleDbConnection conn)
	{
		return conn.Provider.StartsWith("SQLOLEDB");
	}

	/// <summary>
	/// 接続オブジェクトに対して、ローカルな(=Microsoftフレンドリーな) Provider かどうか調べる
	/// </summary>
	/// <param name="conn"></param>
	/// <returns></returns>
	public static bool IsMsEngine(OleDbConnection conn)
	{
		return IsJet(conn) || IsSqlServer(conn);
	}

	/// <summary>
	/// 接続オブジェクトに対して、Oracle が入っている Provider かどうか調べる
	/// </summary>
	/// <param name="conn"></param>
	/// <returns></returns>
	public static bool IsOracle(OleDbConnection conn)
	{
		return conn.Provider.StartsWith("MSDAORA");
	}

	/// <summary>
	/// Matches the value after "Data Source=" up to the next ';', only when the key follows a ';'
	/// and optional spaces. Trailing spaces before the ';' are part of the match.
	/// </summary>
	private static Regex reServer = new Regex(@"(?<=;\s*Data Source=)[^;]*?\s*(?=;)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static Regex reDatabase = new Regex(@"(?<=;\s*Initial Catalog=)[^;]*?\s*(?=;)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// データソースとカタログを置き換えて接続文字列を作る
	/// </summary>
	/// <param name="connectionString">接続文字列</param>
	/// <param name="server">データソース</param>
	/// <param name="database">カタログ</param>
	/// <returns></returns>
	public static string ChangeConnectionString(string connectionString, string server, string database)
	{
		// Wrapping in ';' lets a key be matched when it comes first or last, and Substring strips
		// the two added characters. Example: "Data Source=a;Initial Catalog=b" with server "x"
		// gives "Data Source=x;Initial Catalog=b". An absent key leaves the string unchanged.
		connectionString = ";" + connectionString + ";";
		if (server != null) connectionString = reServer.Replace(connectionString, server);
		if (database != null) connectionString = reDatabase.Replace(connectionString, database);
		return connectionString.Substring(1, connectionString.Length - 2);
	}

	public static string GetDataSource(string connectionString)
	{
		return GetComponent(connectionString, reServer);
	}

	public static string GetInitialCatalog(string connectionString)
	{
		return GetComponent(connectionString, reDatabase);
	}

	private static string GetComponent(string connectionString, Regex re)
	{
		Match m = re.Match(";" + connectionString + ";");
		// Null when the key is absent. An empty value gives "".
		if (!m.Success) return null;
		return m.Value;
	}

}

public class UdlRegex : Regex
{
	/// <summary>
	/// UDL ファイルをチェックして、使用される OLEDB の接続文字列を調べる正規表現
	/// </summary>
	public UdlRegex()
		: base(@"^\[oledb]\r?\n(?:^;.*\r?\n)+(?<cn>.+)", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled)
	{
	}

}
