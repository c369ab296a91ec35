// Stand-in for LANDETRO.Common.Web.Localization.StringsProvider, the vendor's string-table component
// for web pages, which cannot be had here. A server control that renders nothing (pages declare it).
// It reads the site's App_Data/strings.txt, one "key<TAB>text" a line, where key is
// "Class.ControlID.Key", "ControlID.Key" or "Key" (without ".Key" when the key asked for is empty);
// the most specific key present wins.
namespace LANDETRO.Common.Web.Localization
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.IO;
	using System.Text;
	using System.Web;
	using System.Web.UI;

	public class StringsProvider : Control, ISupportInitialize
	{
		private static Hashtable strings;

		public void BeginInit() {}

		public void EndInit() {}

		private static Hashtable Strings
		{
			get
			{
				if (strings == null)
				{
					Hashtable table = new Hashtable();
					string path = Path.Combine(HttpRuntime.AppDomainAppPath, Path.Combine("App_Data", "strings.txt"));
					foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
					{
						int tab = line.IndexOf('\t');
						if (tab > 0 && !line.StartsWith("#"))
						{
							table[line.Substring(0, tab)] = line.Substring(tab + 1);
						}
					}
					strings = table;
				}
				return strings;
			}
		}

		/// <summary>
		/// The text for the key on the control, or the key itself when the table has none.
		/// </summary>
		public string GetString(Control control, string key)
		{
			Control owner = control is TemplateControl ? control : control.TemplateControl;
			Type type = owner == null ? control.GetType() : owner.GetType();
			if (type.Namespace == "ASP")
			{
				type = type.BaseType;
			}
			string suffix = key == null || key.Length == 0 ? "" : "." + key;
			string id = control is TemplateControl ? "" : control.ID + suffix;
			string[] keys = id.Length == 0
				? new string[] { type.Name + suffix, key }
				: new string[] { type.Name + "." + id, id, key };
			foreach (string k in keys)
			{
				string text = k == null ? null : (string)Strings[k];
				if (text != null)
				{
					return text;
				}
			}
			return key;
		}
	}
}
