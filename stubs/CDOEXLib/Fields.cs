// Stands in for the Fields of an Exchange CDO message or body part (CDOEXLib): mail headers under
// "urn:schemas:mailheader:<name>" as their raw (still RFC 2047 encoded) values, and
// "urn:schemas:httpmail:importance" as 0 (low), 1 (normal) or 2 (high).
namespace CDOEXLib
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using MimeKit;

	internal class HeaderFields : ADODB.Fields
	{
		private const string MailHeader = "urn:schemas:mailheader:";
		private const string Importance = "urn:schemas:httpmail:importance";

		private Func<HeaderList> headers;
		private Func<HeaderList> fallback;
		/// <summary>
		/// Changes wait here until Update is called on this same object, and Message.Fields builds
		/// a new HeaderFields on every read, so a value set through one read of Fields and followed
		/// by Update on another read is lost; in CDO the message keeps one Fields collection, so
		/// that pattern commits the change.
		/// </summary>
		private Hashtable pending = new Hashtable(StringComparer.OrdinalIgnoreCase);

		/// <summary>Headers are looked up in headers(), then in fallback() (the message's body
		/// part holds its Content-* headers); changes go to headers() on Update.</summary>
		internal HeaderFields(Func<HeaderList> headers, Func<HeaderList> fallback)
		{
			this.headers = headers;
			this.fallback = fallback;
		}

		public override ADODB.Field this[object index]
		{
			get
			{
				string name = index as string;
				if (name == null || !(name.StartsWith(MailHeader, StringComparison.OrdinalIgnoreCase)
					|| string.Compare(name, Importance, true) == 0))
					return base[index];
				return new HeaderField(this, name);
			}
		}

		public override void Update()
		{
			foreach (DictionaryEntry de in pending)
			{
				string name = (string)de.Key;
				string value = de.Value == null ? null : Unfold(de.Value.ToString());
				if (string.Compare(name, Importance, true) == 0)
				{
					name = "Importance";
					if (value != null)
						value = value == "0" ? "low" : value == "2" ? "high" : "normal";
				}
				else
					name = name.Substring(MailHeader.Length);

				HeaderList list = headers();
				if (value == null)
					list.RemoveAll(name);
				else
					list[name] = value;
			}
			pending.Clear();
		}

		internal object Get(string name)
		{
			if (pending.ContainsKey(name))
				return pending[name];
			if (string.Compare(name, Importance, true) == 0)
				return GetImportance();
			return GetRaw(name.Substring(MailHeader.Length));
		}

		internal void Set(string name, object value)
		{
			pending[name] = value;
		}

		private string GetRaw(string name)
		{
			foreach (Func<HeaderList> source in new Func<HeaderList>[] { headers, fallback })
			{
				HeaderList list = source == null ? null : source();
				if (list == null)
					continue;
				int i = list.IndexOf(name);
				if (i >= 0)
					return Unfold(Encoding.UTF8.GetString(list[i].RawValue)).Trim();
			}
			return null;
		}

		private object GetImportance()
		{
			string v = GetRaw("Importance");
			if (v != null)
			{
				v = v.ToLower();
				return v == "low" ? 0 : v == "high" ? 2 : 1;
			}
			v = GetRaw("X-Priority");
			if (v != null && v.Length > 0 && char.IsDigit(v[0]))
				return v[0] < '3' ? 2 : v[0] == '3' ? 1 : 0;
			v = GetRaw("Priority");
			if (v != null)
			{
				v = v.ToLower();
				return v == "urgent" ? 2 : v == "non-urgent" ? 0 : 1;
			}
			return null;
		}

		private static string Unfold(string value)
		{
			return Regex.Replace(value, @"\r?\n", string.Empty);
		}
	}

	internal class HeaderField : ADODB.Field
	{
		private HeaderFields owner;
		private string name;

		internal HeaderField(HeaderFields owner, string name)
		{
			this.owner = owner;
			this.name = name;
		}

		public override object Value
		{
			get { return owner.Get(name); }
			set { owner.Set(name, value); }
		}
	}
}
