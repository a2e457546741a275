/*
 * Filters trace output by category and passes what survives to BaseTraceListener, which starts as
 * a writer to the console. ParseOptions fills two case-insensitive sets, _show and _hide, plus the
 * fShowAll flag. The Write and WriteLine overloads that take a category consult them through
 * IsCategoryOk, while the overloads without a category always forward the message.
 */
using System;
using System.Diagnostics;
using System.Collections.Specialized;

namespace WwwLog
{
    /// <summary>
    /// Trace メッセージをフィルターし、標準出力にメッセージを送るクラス
    /// </summary>
public class TraceFilter : TraceListener
{
    /// <summary>
    /// 出力ターゲットのトレースリスナーです。
    /// </summary>
	public TraceListener BaseTraceListener;
    /// <summary>
    /// Set by "*" and cleared by "-*"; lets through any category not in _hide.
    /// </summary>
    bool fShowAll = false;
    /// <summary>
    /// Constructed with true, so keys compare case-insensitively and "http" matches "HTTP".
    /// </summary>
    HybridDictionary _show = new HybridDictionary(true);
    HybridDictionary _hide = new HybridDictionary(true);

    /// <summary>
    /// フィルターの初期化を行います。
    /// </summary>
    public TraceFilter()
    {
        BaseTraceListener = new TextWriterTraceListener(Console.Out);
    }

    /// <summary>
    /// トレースフィルター
    /// </summary>
    /// <param name="option">
    /// オプションを示す表現。
    /// TEST          : カテゴリーが TEST のカテゴリーのみ表示
    /// -TEST         : カテゴリーが TEST のカテゴリーを表示しない
    /// *             : すべてを表示
    /// -*            : すべて表示しない
    /// -TEST,*       : TEST 以外のすべてを表示
    /// </param>
    public void ParseOptions(string option)
    {
        // Items apply left to right, a later item overriding an earlier one for the same name;
        // "-*" empties _show but leaves _hide, and "*" does not clear _hide, so a hidden category
        // stays hidden.
        foreach (string op in option.Split(','))
        {
            string op2 = op.Trim();
            if (op2.Length == 0)
                continue;
            if (op2[0] == '-') {
                op2 = op2.Substring(1);
                if (op2 == "*") {
                    fShowAll = false;
                    _show.Clear();
                } else {
                    _show.Remove(op2);
                    _hide[op2] = op2;
                }
            } else {
                if (op2[0] == '+')
                    op2 = op2.Substring(1);
                if (op2 == "*") {
                    fShowAll = true;
                } else {
                    _show[op2] = op2;
                    _hide.Remove(op2);
                }
            }
        }
    }

    /// <summary>
    /// メッセージを出力します(フィルタリングしない)。
    /// </summary>
    /// <param name="message">メッセージ。</param>
    public override void Write(string message)
    {
		this.BaseTraceListener.Write(message);
    }

    /// <summary>
    /// 行付きメッセージを出力します(フィルタリングしない)。
    /// </summary>
    /// <param name="message">メッセージ。</param>
    public override void WriteLine(string message)
    {
		this.BaseTraceListener.WriteLine(message);
    }

    /// <summary>
    /// Hiding beats showing: with "-TEST,*", TEST is in _hide and returns false while every other
    /// category passes through fShowAll. A null category always passes, and a category in neither
    /// set is dropped unless "*" was given.
    /// </summary>
    private bool _IsCategoryOk(string category)
    {
        bool f = false;
        if (category == null) {
            f = true;
        } else if (_hide.Contains(category)) {
            f = false;
        } else if (fShowAll || _show.Contains(category)) {
            f = true;
        }
        return f;
    }

    private bool IsCategoryOk(string category)
    {
        return this._IsCategoryOk(category);
    }

    /// <summary>
    /// カテゴリー付きのメッセージを出力します。
    /// </summary>
    /// <param name="message">メッセージ。</param>
    public override void Write(string message, string category)
    {
		if (!this.IsCategoryOk(category)) {
			return;
        }
        this.BaseTraceListener.Write(message, category);
    }

    /// <summary>
    /// カテゴリー付きメッセージを行付きで出力します。
    /// </summary>
    /// <param name="message">メッセージ。</param>
    /// <param name="category">
    /// カテゴリー
    /// </param>
    public override void WriteLine(string message, string category)
    {
		if (!this.IsCategoryOk(category)) {
			return;
        }
        this.BaseTraceListener.WriteLine(message, category);
    }
}
}
