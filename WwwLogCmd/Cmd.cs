/*
 * Runs the wlog command. Main times the run and reports failures; Cmd installs a TraceFilter on
 * Trace with a default category list; DoCmd parses the command line and drives the WwwLog engine.
 * Options take effect in the order they appear, interleaved with log.Read for each plain argument,
 * and log.Flush runs once after the last. An exception that escapes prints every exception in its
 * InnerException chain and ends the process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using WwwLog;

namespace WwwLogCmd
{
/// <summary>
/// wlog.exe のメインクラス
/// </summary>
public class Cmd
{
    // WwwLog のコアエンジン
	WwwLog.WwwLog log = new WwwLog.WwwLog();

    /// <summary>
    /// メインのエントリーを表します。
    /// </summary>
    /// <param name="args">コマンドライン</param>
	[STAThread]
	static void Main(string[] args)
	{
        try
        {
            DateTime ts0 = DateTime.Now;
            new WwwLog.WwwLog.BuildNoSqlServer();
            var cmd = new Cmd();
            cmd.DoCmd(args);
            DateTime ts1 = DateTime.Now;

            // TIME is not in the default category list, so this line shows only if -T enables it,
            // as "-T TIME" or "-T *"; a run of 1 h 2 min 3 s prints 01:02:03.
            Trace.WriteLine(
                String.Format("Total elapsed: {0:hh\\:mm\\:ss}", ts1-ts0),
                "TIME");
        }
        catch (System.Security.SecurityException ex)
        {
            // Prints a hint and rethrows, so this case bypasses the general handler below.
            System.Console.WriteLine("wlog.exe はローカルなディスクに一度保存してから実行する必要があります。");
            throw ex;
        }
        catch (Exception e)
        {
            // Walks from the outer exception through each InnerException, printing message, type,
            // HResult in hex and stack trace.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                System.Console.WriteLine(
                    "Exception: " + x.Message + System.Environment.NewLine +
                    "Exception Type: " + x.GetType().ToString() + System.Environment.NewLine +
                    "HResult=0x" + System.Runtime.InteropServices.Marshal.GetHRForException(x).ToString("X") + System.Environment.NewLine +
                    x.StackTrace
                );
            }
            Environment.Exit(1);
        }
	}

    /// <summary>
    /// トレースメッセージのフィルターです。
    /// </summary>
	WwwLog.TraceFilter TraceFilter;

    public Cmd()
    {
        TraceFilter = new WwwLog.TraceFilter();
        // Adding to Trace.Listeners routes every Trace write in the process through this filter.
        Trace.Listeners.Add(TraceFilter);
        // These categories are shown from the start; -T items go through the same ParseOptions on
        // top, so -T can add or hide categories.
        TraceFilter.ParseOptions("DIR,FILE,HTTP,HTTP.ERROR,PARSER,EXEC,DATA.TRIM,SCHEMA,KEYWORD,DSO");
    }

    /// <summary>
    /// コマンドラインを解析してログファイルを読みます。
    /// </summary>
    /// <param name="args"></param>
    void DoCmd(string[] args)
    {
		// コマンドライン引数が無しならヘルプ表示
		if (args.Length == 0)
			this.ShowHelp();

        try
		{
            // The parser reads Environment.GetCommandLineArgs itself, so args serves only for the
            // empty check above, and that check ends the process through ShowHelp; n and o are
            // flags and every other letter takes a value.
            ObvaDex.CommandLineParser iter = new ObvaDex.CommandLineParser(
              "a:c:d:e:f:k:m:nor:t:T:u:x:y:",
              false);
            while (iter.Read())
            {
                switch (iter.Option)
                {
				case 'a':
					log.DeleteOldData((string)iter.OptionArgument);
					break;
				case 'c':
                    // Leaves DoCmd and reaches Main's general catch, which exits with code 1.
                    throw new ApplicationException("-c is available only in wlog for SQL Server");
                case 'd':
                    log.ConnectionString = (string)iter.OptionArgument;
					break;
				case 'e':
					log.SetParameter((string)iter.OptionArgument);
					break;
				case 'f':
                    try
                    {
                        log.Format = (string)iter.OptionArgument;
                    }
                    catch (Exception ex)
                    {
                        // A bad format name is reported and parsing continues with the next
                        // argument.
                        Console.WriteLine("Invalid log format name specified: {0}\n{1}",
                            (string)iter.OptionArgument, ex.Message);
                    }
                    break;
				case 'k':
                    {
                        WwwLog.KeywordAnalyzer a = new WwwLog.KeywordAnalyzer(log.ConfigXml);
                        foreach (string x in a.GetKeywords((string)iter.OptionArgument))
                        {
                            Console.WriteLine(x);
                        }
                    }
					break;
                case 'm':
                    // -m takes a comma-separated list, stored as an array.
                    log.FileMatchColumns = ((string)iter.OptionArgument).Split(',');
                    break;
				case 'n':
					this.log.RunAutoExec = false;
					break;
				case 'o':
					this.log.OverWrite = true;
					break;
				case 't':
					// double.Parse and int.Parse use the current culture, and malformed text
					// throws FormatException out to Main.
					this.log.TimeZoneOffset = double.Parse((string)iter.OptionArgument);
					break;
				case 'T':
					TraceFilter.ParseOptions((string)iter.OptionArgument);
					break;
				case 'u':
					this.log.MasterUrl = (string)iter.OptionArgument;
					break;
				case 'x':
					this.log.Execute((string)iter.OptionArgument);
					break;
                case 'y':
                    this.log.MasterSearchDays = int.Parse((string)iter.OptionArgument);
                    break;
				case '\0':
                    // A plain argument is read at once with whatever settings earlier options have
                    // made.
                    log.Read(iter.Argument);
					break;
				default:
                    // Among the configured letters only r has no case of its own and lands here.
                    this.ShowHelp();
                    break;
				}
            }
			log.Flush();
        }
        catch (ObvaDex.CommandLineParser.InvalidOptionException)
        {
			// An unknown option or a missing value shows help and exits with code 0, so log.Flush
			// does not run.
			this.ShowHelp();
		}
    }

	/// <summary>
	/// ヘルプ表示。
    /// </summary>
	void ShowHelp()
    {
        Assembly asm = Assembly.GetEntryAssembly();

		System.Console.WriteLine(
			"wlog" + " " + GetVersion(asm) + System.Environment.NewLine +
			"ひとつのログファイルを読む場合 : wlog -d wwwlog.mdb LogFile\n" +
			"ディレクトリのログファイルを読む場合 : wlog -d wwwlog.mdb LogFileDirectory\n" +
			"主要オプション:\n" +
			"-d wwwlog.mdb : データベースファイル名を指定します\n" +
			"-e name=value : 変数 name を value に設定します\n" +
            "-u url        : HTTP で取得するログファイルの URL を指定します\n" +
            "詳細は http://www.logtools.example/wlog を参照してください。"
			);
		// Ends the process, so control never returns to the caller.
		System.Environment.Exit(0);
    }

    /// <summary>
    /// Prefers AssemblyInformationalVersionAttribute, then the file's trimmed product version, else
    /// null, which concatenates as nothing after "wlog ".
    /// </summary>
    static string GetVersion(Assembly asm)
    {
        var infvers = (AssemblyInformationalVersionAttribute[])asm.GetCustomAttributes(
            typeof(AssemblyInformationalVersionAttribute), false);
        if (infvers.Length > 0)
            return infvers[0].InformationalVersion;
        var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
        if (fvi != null)
        {
            var v = fvi.ProductVersion;
            if (v != null)
            {
                v = v.Trim();
                if (v.Length > 0)
                    return v;
            }
        }
        return null;
    }
}
}
