namespace BradaTro.Utilities
{
	using System.Text;

	public class Unicode
	{
		/// <summary>
		/// Drops the characters XML 1.0 does not allow (control characters other than tab, CR
		/// and LF, unpaired surrogates, U+FFFE and U+FFFF), so the text can be saved and loaded.
		/// </summary>
		public static string SanitizeString(string s)
		{
			if (s == null)
				return s;
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
				{
					sb.Append(c).Append(s[++i]);
					continue;
				}
				if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c < 0xD800) || (c >= 0xE000 && c < 0xFFFE))
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
