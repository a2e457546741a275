/*
 * Builds a case-insensitive table that maps site names, engine names and host names to SearchSite
 * objects read from the <search> element of a configuration XML document. Each site element
 * becomes one SearchSite, and the request user agent is read once and given to every site. The
 * indexer looks a name up directly, then retries with a repaired host name.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using Microsoft.Win32;

namespace WwwLog
{
	public class SearchSites
	{
		/// <summary>
		/// Keys compare case-insensitively, so "Example.com" and "example.com" find the same site.
		/// </summary>
		Hashtable _hosts = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);

		public SearchSites()
		{
		}

		public SearchSites(XmlDocument configDocument)
		{
			Load(configDocument);
		}

		void Load(XmlDocument configDocument)
		{
			XmlNode searchNode = configDocument.DocumentElement.SelectSingleNode("search");
			if (searchNode == null) {
				throw new InvalidOperationException("No <search> node in the XML document");
			}
			Load(searchNode);
		}

		void Load(XmlNode searchNode)
		{
			string useragent = GetUserAgentSetting(searchNode);
			foreach (XmlNode siteNode in searchNode.SelectNodes("site")) {
				SearchSite site = new SearchSite(siteNode);
				site.UserAgent = useragent;
				if (site.Name != null) {
					// A later site with the same name replaces an earlier one.
					_hosts[site.Name] = site;
				}
				// Unlike names and hosts, an engine name keeps the first site that claimed it.
				if (site.EngineName != null && _hosts[site.EngineName] == null) {
					_hosts[site.EngineName] = site;
				}
				foreach (XmlNode hostNode in siteNode.SelectNodes("host")) {
					string host = hostNode.InnerText;
					_hosts[host] = site;
				}
			}
		}

		private string GetUserAgentSetting(XmlNode searchNode)
		{
			XmlNode node = searchNode.SelectSingleNode("request/@userAgent");
			if (node == null) {
				return null;
			}
			string useragent = node.InnerText;
			// "*" asks for the browser user agent stored in the current user's Internet Settings
			// registry key.
			if (useragent == "*") {
				try {
					using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings")) {
						if (key != null) {
							useragent = (string)key.GetValue("User Agent");
						}
					}
				}
				catch {
				}
				// If the key or value is missing, the result stays "*" (length 1) or null, so the
				// built-in default is used.
				if (useragent == null || useragent.Length <= 1) {
					useragent = "Mozilla/4.0 (compatible; MSIE 6.0; Win32)";
				}
			}
			return useragent;
		}

		public static string CorrectHostName(string name)
		{
			name = name.Trim(new char[] { '.' });
			name = name.Replace("..", ".");
			if (name.StartsWith("ww.")) {
				name = "w" + name;
			}
			return name;
		}
		
		public SearchSite this[string name]
		{
			get {
				SearchSite site = (SearchSite)_hosts[name];
				if (site == null) {
					string corrected = CorrectHostName(name);

					// The second lookup runs only when the correction changed the name.
					if (name != corrected) {
						site = (SearchSite)_hosts[corrected];
					}
				}
				return site;
			}
		}
	}
}
