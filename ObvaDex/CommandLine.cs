/*
 * Splits a command line into getopt-style options and plain arguments. The input is either the
 * process arguments or a string split by RegexCommandLine. Configure records for each option
 * character whether it is a flag (bool) or takes a value (string). Read then walks _args, with
 * _iarg choosing the argument and _ich the character inside a "-xyz" group, and stores each option
 * it meets in _optionArguments. Option, OptionArgument and Argument describe the position Read
 * last reached, so Read must come first; ReadToEnd drains the remaining plain arguments into
 * Arguments, and AppendArguments extends the list and resumes reading.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections;

namespace ObvaDex
{
/// <summary>
/// このモジュールはコマンドライン引数を解析するのに使います。
///	コマンドライン引数を順次取得します。
/// 使用方法:
/// CommandLineParser iter = new CommandLineParser("vo:");
/// while (iter.Read()) {
///     switch (iter.Option) {
///     case 'v':
///         // -v が与えられた場合の動作
///         break;
///     case 'o':
///         // -o が与えられた場合の動作
///         break;
///     case '\0':
///         // ファイル名
///         break;
///     }
/// }
/// // コマンドラインが正しくない場合
/// catch (CommandLine.InvalidOptionException ex) {
///     Console.WriteLine("${0} は正しい引数ではありません", ex.Option);
/// }
///
/// AppendArguments メソッドで、途中でコマンドラインを追加する機能があります。
/// </summary>
public class CommandLineParser
{
    /// <summary>
    /// Set only by the constructor that reads the process arguments; the constructor taking another
    /// parser leaves it unchanged.
    /// </summary>
    public static CommandLineParser Current;

	/// <summary>
	/// Size of the tables indexed by character code, so only option characters with codes 0 to 126
	/// fit.
	/// </summary>
	const int MaxOptionChars = 127;

    /// <summary>
    /// Read increments _iarg before reading, so index 0 is never reported; for
    /// Environment.GetCommandLineArgs that element is the program path.
    /// </summary>
    string[] _args;
    /// <summary>
    /// 0 means Read has not run yet; _args.Length or more means the list is exhausted.
    /// </summary>
    int _iarg;
    /// <summary>
    /// 0 when positioned on a plain argument; 1 or more while walking the characters of a "-abc"
    /// group.
    /// </summary>
    int _ich;
    /// <summary>
    /// Indexed by option character: true for a flag that appeared, the value string for a value
    /// option, null if absent; a repeated option keeps the last value.
    /// </summary>
    object[] _optionArguments;
    /// <summary>
    /// Null until ReadToEnd has run, which the Arguments property checks.
    /// </summary>
    string[] _arguments;
    /// <summary>
    /// Built lazily by SplitCommandLine and shared by all instances.
    /// </summary>
    static Regex ReCommandLine;

    /// <summary>
    /// コマンドラインを解析して初期化の準備を行います。
    /// </summary>
    /// <param name="optionsConfig">
    /// オプションを定義する文字列。オプション文字に続く ':' は、オプション
    /// がオプション引数を持つことを表します。たとえば "Vo:" は -V と -o arg を
    /// サポートします。
    /// </param>
    /// <param name="fReadToEnd">
    /// true:オプションを取り除いた残りのコマンドラインを、Arguments プロパティに
    /// 設定します。
    /// </param>
	public CommandLineParser(string optionsConfig, bool fReadToEnd)
	{
        Current = this;
        // Configure must run before Read, because Read rejects any character whose _optionTypes
        // entry is still null.
        this.Configure(optionsConfig);
        this.Reset(System.Environment.GetCommandLineArgs());
        if (fReadToEnd)
            this.ReadToEnd();
    }

	/// <summary>
	/// typeof(bool) for a flag, typeof(string) for an option taking a value, null for an unknown
	/// character; the second constructor replaces this array with the source parser's.
	/// </summary>
	Type[] _optionTypes = new Type[MaxOptionChars];

    /// <summary>
    /// このコンストラクタは、別途解析したコマンドラインを追加するための
    /// ものです。
    /// </summary>
    /// <param name="parser">オプション定義を引き継ぐ CommandLineParser
    /// を指定します。</param>
    /// <param name="commandLine">解析するコマンドライン。</param>
    /// <param name="fReadToEnd"></param>
	public CommandLineParser(
        CommandLineParser parser,
        string commandLine,
        bool fReadToEnd)
	{
		// Both parsers now share one definition array, while Reset still gives this parser its own
		// fresh _optionArguments.
		this._optionTypes = parser._optionTypes;
        // The first token of the split string lands at index 0, which Read skips.
        Reset(SplitCommandLine(commandLine));
        if (fReadToEnd)
            ReadToEnd();
    }

    /// <summary>
    /// Example: "a:nt:" sets 'a' and 't' to string and 'n' to bool; the i++ steps over each ':' so
    /// the colon itself is never registered.
    /// </summary>
    private void Configure(string optionsConfig)
    {
        for (int i = 0, n = optionsConfig.Length; i < n; i++) {
            char o = optionsConfig[i];
            var t = typeof(bool);
            if (i < n - 1 && optionsConfig[i + 1] == ':') {
                i++;
                t = typeof(string);
            }
            this._optionTypes[o] = t;
        }
    }

    /// <summary>
    /// Puts the parser before the first argument and discards values and plain arguments from any
    /// earlier pass.
    /// </summary>
    private void Reset(string[] args)
    {
        this._args = args;
        this._iarg = 0;
        this._ich = 0;
        this._optionArguments = new object[MaxOptionChars];
        this._arguments = null;
    }

    /// <summary>
    /// Raised by Read and OptionArgument for an unconfigured character or for a value option with
    /// nothing after it; Option carries that character.
    /// </summary>
    public class InvalidOptionException : System.Exception
    {
        public readonly char Option;

        public InvalidOptionException(
            char option,
            string message)
            : base(message)
        {
            Option = option;
        }

        public InvalidOptionException(char option) 
            : this(option, string.Format("Invalid option -{0}", option))
        {
        }
    }

    /// <summary>
    /// Example: prog -o "a b" c yields prog, -o, a b, c; quotes group words and are dropped, and an
    /// empty or all-whitespace string yields an empty array because nothing matches.
    /// </summary>
    public static string[] SplitCommandLine(string commandLine)
    {
        ArrayList l = new ArrayList();
        if (ReCommandLine == null)
            ReCommandLine = new RegexCommandLine();
        Match m = ReCommandLine.Match(commandLine);
        if (m.Success) {
            // Each repetition of the pattern adds a capture to the one Arg group, so Captures
            // holds the tokens in order.
            Group cg = m.Groups["Arg"];
            foreach (Capture c in cg.Captures)
                l.Add(c.Value);
        }
        return (string[])l.ToArray(typeof(string));
    }

    public void AppendArguments(string commandLine, bool fReadToEnd)
	{
		// startIndex is 1 when the parser already holds arguments, so the first token of the new
		// line is not appended; with an empty list every token is kept.
		this.AppendArguments(CommandLineParser.SplitCommandLine(commandLine),
			this._args != null && this._args.Length > 0 ? 1 : 0, fReadToEnd);
    }

    public void AppendArguments(string[] args, int startIndex, bool fReadToEnd)
	{
        int n1 = this._args.Length;
        int n2 = args.Length - startIndex;
        string[] newArgs = new string[n1 + n2];
        this._args.CopyTo(newArgs, 0);
        Array.Copy(args, startIndex, newArgs, n1, n2);
        this._args = newArgs;
        // Example: with 3 old arguments and _iarg at 3, _iarg becomes 2 with _ich 0, so the next
        // Read's increment lands on index 3, the first appended argument; while reading is still
        // in progress nothing moves.
        if (n1 > 0 && this._iarg >= n1) {
            // 読み終わっていた場合は、追加した最初の引数から読む
            this._iarg = n1 - 1;
            this._ich = 0;
        }

        if (fReadToEnd)
            this.ReadToEnd();
	}

	/// <summary>
	/// 次のコマンドライン引数を読みます。
	/// </summary>
	public bool Read()
	{
		if (this._iarg >= this._args.Length)
			return false;
		// Finish the "-xyz" group under _ich before moving on, so in "-no" the 'o' is returned as
		// a further option from the same argument.
		if (this._ich > 0) {
			Type t = this.OptionType;
			this._ich++;
			// f is true when characters remain after the current option character.
			bool f = this._ich < this._args[this._iarg].Length;
			if (t == typeof(bool)) {
				if (f) {
					if (this.Option >= MaxOptionChars || this._optionTypes[this.Option] == null)
						throw new InvalidOptionException(this.Option);
					this._optionArguments[this.Option] = this.OptionArgument;
					return true;
				}
			} else {
				// For "-d file" the value is the next argument, which is skipped here, so two
				// arguments are consumed; for "-dfile" the value sits in the same argument and
				// only one is.
				if (!f)
					this._iarg++;
			}
		}
		this._iarg++;
		if (this._iarg >= this._args.Length)
			return false;

		string s = this._args[this._iarg];
		// A lone "-" has length 1 and is therefore returned as a plain argument.
		if (s.Length > 1 && s[0] == '-') {
			this._ich = 1;
			switch (this.Option) {
			case '\0': // NOP
				break;
			default:
				if (this.Option < '\0' ||
					this.Option >= MaxOptionChars ||
					this._optionTypes[this.Option] == null)
					throw new InvalidOptionException(this.Option);
				// Reading OptionArgument also checks a value option and throws when, for example,
				// "-d" is the last argument.
				this._optionArguments[this.Option] = this.OptionArgument;
				break;
			}
		} else {
			this._ich = 0;
		}
		return true;
	}

    private void CheckRange()
    {
        // _iarg is 0 only before the first Read, because Read always advances before returning
        // true.
        if (this._iarg == 0)
            throw new InvalidOperationException("Must call CommandLineParser.Read() first");
        if (this._iarg >= this._args.Length)
            throw new InvalidOperationException("No more arguments");
    }

    /// <summary>
    /// 現在のオプション。-e のように指定される「e」。オプション文字を
    /// 指定しないとき(中途にある -o 引数など)は '\0' を返します。
    /// </summary>
    public char Option
    {
        get {
            this.CheckRange();
            if (this._ich == 0)
                return '\0';
            else
                return this._args[this._iarg][this._ich];
        }
    }

    /// <summary>
    /// 現在(-e のように指定される) e オプションがとる値の型を取得します。
    /// </summary>
    public Type OptionType {
        // Returns null for a character that was not configured and throws while positioned on a
        // plain argument.
        get {
            char c = this.Option;
            if (c == '\0')
                throw new InvalidOperationException("No option is available at this time");
            return this._optionTypes[c];
        }
    }

    /// <summary>
    /// 現在の (-e のように指定される) e オプションに指定された値。引数を持たない
    /// オプションの場合は true を返します。
    /// 例: "-eabc" は "abc"。"-e abc" は "abc"。
    /// </summary>
    public object OptionArgument
    {
        get {
            Type t = this.OptionType;
            if (t == typeof(bool)) {
                return true;
            }
            // For "-eabc" _ich is 1, so ich is 2 and the value is "abc"; for "-e abc" ich reaches
            // the length and the next argument is returned. Nothing advances here; Read does the
            // skipping.
            int ich = this._ich + 1;
            string s = this._args[this._iarg];
            if (ich >= s.Length) {
                if (this._iarg + 1 >= this._args.Length)
                    throw new InvalidOptionException(this.Option, string.Format("Option -{0} requires an argument", this.Option));
                s = this._args[this._iarg+1];
            } else {
                s = s.Substring(ich);
            }
            return s;
        }
    }

    /// <summary>
    /// オプション文字以外の引数を取得します。
    /// 例: "-e abc def" と書かれていて、
    /// Read() == true {
    ///  Option == 'e'
    /// }
    /// Read() == true {
    ///  Option == '\0' && Argument == "def"
    /// }
    /// </summary>
    public string Argument {
        get {
            this.CheckRange();
            // Null while positioned on an option, so callers test Option for '\0' first.
            if (this._ich > 0) {
                return null;
            }
            return this._args[this._iarg];
        }
    }

    /// <summary>
    /// The Win32 call returns 0 on failure, which the wrapper below turns into returning the input
    /// path unchanged.
    /// </summary>
    [DllImport("Kernel32", EntryPoint = "GetLongPathName")]
    static extern int GetLongPathName(string shortPath, StringBuilder longPath, int cchBuffer);

    /// <summary>
    /// ロングファイル名の正式な表記を取得します。
    /// 正式パスを得られない場合は path を返します。
    /// </summary>
    /// <param name="path">パス</param>
    /// <returns>正式パス</returns>
    public static string GetLongPathName(string path)
	{
		// Room for 1024 characters plus the terminating null, and the same size is passed as the
		// buffer length.
		StringBuilder sb = new StringBuilder(1 + 1024);
		if (CommandLineParser.GetLongPathName(path, sb, 1 + 1024) == 0)
			return path;
		return sb.ToString();
    }

    /// <summary>
    /// 現在の引数リストに含まれている、-<by>c</by> で指定されたオプションが
    /// 持つ引数を取得します。存在しない場合は null を返します。
    /// 引数を持たないオプションの場合は bool 値 true を返します。
    /// </summary>
    /// <param name="option">オプション文字</param>
    /// <returns>オプション引数(true)</returns>
    public object GetOptionArgument(char option)
    {
		// '\0' is refused because it marks a plain argument rather than an option.
		if (option <= '\0' || option >= MaxOptionChars)
			throw new ArgumentException("Invalid option character to check");
        return this._optionArguments[option];
    }

    /// <summary>
    /// 現在の引数リストに、-<by>c</by> で指定されたオプションが
    /// 含まれている場合は true、含まれていない場合は false を返します。
    /// </summary>
    /// <param name="option">オプション文字</param>
    /// <returns>含まれている場合は true</returns>
    public bool HasOption(char option)
    {
        // True both for a flag that appeared and for any option given a value, since both store
        // non-null entries.
        return this.GetOptionArgument(option) != null;
    }

    /// <summary>
    /// 現在の位置から Arguments にコマンドラインを読みます。
    /// </summary>
    public void ReadToEnd()
    {
        // Earlier Arguments are kept and new plain arguments appended, so calling again after
        // AppendArguments extends the list; option values are consumed by Read and never appear
        // here.
        ArrayList l = new ArrayList();
        if (this._arguments != null)
            l.AddRange(_arguments);
        while (this.Read()) {
            if (this.Option == '\0')
                l.Add(this.Argument);
        }
        this._arguments = (string[])l.ToArray(typeof(string));
    }

    /// <summary>
    /// ReadToEnd で読まれた Arguments を取得します。
    /// </summary>
    public string[] Arguments
    {
        get {
            if (this._arguments == null)
                throw new InvalidOperationException("Must call CommandLineParser.ReadToEnd() to get Arguments");
            return this._arguments;
        }
    }

	public string GetString(char option, string defaultValue)
	{
		// Throws unless the option was configured with ':'.
		if (this._optionTypes[option] != typeof(string))
			throw new InvalidOperationException("Option " + option +
				" is not configured properly");
		// Only values that Read has already passed are recorded, so an option later in the list
		// reads as absent and yields defaultValue.
		object o = this._optionArguments[option];
		if (o == null)
			return defaultValue;
		return (string)o;
	}

	public string GetString(char option)
	{
		return this.GetString(option, null);
	}
}

/// <summary>
/// A token is either a double-quoted run with its quotes removed or a run of non-whitespace, and
/// tokens are separated by whitespace; ExplicitCapture keeps only the named Arg group, and since
/// the pattern is not anchored, leading whitespace is skipped.
/// </summary>
public class RegexCommandLine : System.Text.RegularExpressions.Regex
{
  public RegexCommandLine()
    : base("(\"(?<Arg>[^\"]*)\"|(?<Arg>\\S+))(\\s+(\"(?<Arg>[^\"]*)\"|(?<Arg>\\S+)))*",
      RegexOptions.ExplicitCapture | RegexOptions.Compiled)
  {
  }
}
}
