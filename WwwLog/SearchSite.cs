using System;
using System.Text;
using System.Web;
using System.Xml;

namespace WwwLog
{
	/// <summary>
	/// A search engine of the &lt;search&gt; configuration: &lt;site name="..." engine="..." keyword="q" [encoding="..."]&gt;
	/// </summary>
	public class SearchSite
	{
		public readonly string Name;
		public readonly string EngineName;
		public string UserAgent;

		/// <summary>
		/// The query parameter that holds the words searched for.
		/// </summary>
		public readonly string KeywordParameter;
		/// <summary>
		/// UTF-8 unless the encoding attribute names another. An unknown name makes
		/// Encoding.GetEncoding throw.
		/// </summary>
		public readonly Encoding Encoding = Encoding.UTF8;

		public SearchSite(XmlNode siteNode)
		{
			Name = GetAttribute(siteNode, "name");
			EngineName = GetAttribute(siteNode, "engine");
			KeywordParameter = GetAttribute(siteNode, "keyword");
			string encoding = GetAttribute(siteNode, "encoding");
			if (encoding != null) {
				Encoding = Encoding.GetEncoding(encoding);
			}
		}

		private static string GetAttribute(XmlNode node, string name)
		{
			XmlAttribute attr = node.Attributes[name];
			return attr != null ? attr.Value : null;
		}

		/// <summary>
		/// The words searched for in a search-result URL, split on white space (U+3000 included).
		/// </summary>
		public string[] GetKeywords(Uri uri)
		{
			// the query as written: Uri.Query may have unescaped the bytes of another encoding than UTF-8
			string query = uri.OriginalString.Split('#')[0];
			int i = query.IndexOf('?');
			// The query is decoded with the site's encoding. No '?', or no keyword parameter,
			// gives no words.
			string words = i < 0 ? null : HttpUtility.ParseQueryString(query.Substring(i + 1), Encoding)[KeywordParameter];
			if (words == null) {
				return KeywordAnalyzer.Empty;
			}
			// null separators: every Char.IsWhiteSpace character
			return words.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
