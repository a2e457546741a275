/*
 * Reads the provider's literal list, keyed by Literal with LiteralValue as the value, and exposes
 * the identifier quote characters and name separators from it. Quotes the provider does not list
 * come back as null, while missing separators default to ".".
 */
using System.Data.OleDb;

namespace Solveto.Data.DbInfo
{
	public class OleDbDbInfoLiterals : OleDbSchemaTable
	{
		public OleDbDbInfoLiterals(ConnectionInfo cninfo) :
			base(cninfo, OleDbSchemaGuid.DbInfoLiterals, "Literal", "LiteralValue", null)
		{
		}

		protected string this[OleDbLiteral key]
		{
			get
			{
				return GetString(key, null);
			}
		}

		public string QuotePrefix { get { return this[OleDbLiteral.Quote_Prefix];}}
		public string QuoteSuffix { get { return this[OleDbLiteral.Quote_Suffix];}}
		public string CatalogSeparator { get { return GetString(OleDbLiteral.Catalog_Separator, ".");}}
		public string SchemaSeparator { get { return GetString(OleDbLiteral.Schema_Separator, ".");}}
	}
}
