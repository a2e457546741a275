/*
 * An exception that records a WwwLog's current file name and line number along with the offending
 * line, plus option enums for reverse lookup, log format, scope and time zone.
 */
using System;

namespace WwwLog
{
	public class WwwLogException : System.ApplicationException
	{
		public readonly string CurrentFileName;
		public readonly int CurrentLineNumber;
		public readonly string CurrentLine;

		/// <summary>
		/// The file name and line number are read from wlog when the exception is built, so they
		/// describe the reader's position at that moment.
		/// </summary>
		public WwwLogException(WwwLog wlog, string message, string logline, Exception innerException)
			: base(BuildMessage(wlog, message, logline), innerException)
		{
			this.CurrentFileName = wlog.CurrentFileName;
			this.CurrentLineNumber = wlog.CurrentLineNumber;
			this.CurrentLine = logline;
		}

		public WwwLogException(WwwLog wlog, string message, string logline)
			: this(wlog, message, logline, null)
		{
		}

		/// <summary>
		/// The message goes first, followed by three tab-indented lines: file name, line number and
		/// line text.
		/// </summary>
		public static string BuildMessage(WwwLog wlog, string message, string logline)
		{
			return message + Environment.NewLine + "\tログファイル名 : " + wlog.CurrentFileName + Environment.NewLine +
				"\t行番号 : " + wlog.CurrentLineNumber + Environment.NewLine +
				"\t行の内容 : " + logline;
		}
	}


	/// <summary>
	/// Values combine bitwise, so All (3) equals Referer (1) | Source (2).
	/// </summary>
	[Flags()]
	public enum ReverseIpLookup
	{
		None = 0,
		Referer = 1,
		Source = 2,
		All = 3,
	}

	public enum LogFormat
	{
		/// <summary>
		/// 自動的に判定する
		/// </summary>
		Auto = 0,

		/// <summary>
		/// W3C拡張ログファイル形式
		/// </summary>
		W3C = 1,

		/// <summary>
		/// NCSA Combined Log Format
		/// </summary>
		NCSA = 2
	}

	/// <summary>
	/// Min and Max alias Global and Row, giving the range 0 to 2.
	/// </summary>
	public enum Scope
	{
		Min = 0,
		Global = 0,
		File = 1,
		Row = 2,
		Max = 2
	}

	public enum NcsaTimeZone
	{
		Auto = 0,
		Normal = 1,
		Negative = 2,
	}
}
