/*
 * Reads and writes key=value settings in an INI text file, using the current Section (default
 * "Settings") for every call. Reads go through ReadValue, which scans the file line by line and
 * returns the first matching key inside any header matching the section. Section and key matching
 * ignores case, and a missing file, section or key gives the caller's default. Each write rewrites
 * the whole file, replacing the key in place or adding it to the section.
 */
using System; 
using System.Collections; 
using System.Security; 
using System.IO; 
using System.Text; 

namespace IXROREL.Svc
{ 
	class IniFile 
	{
		private Hashtable settings = new Hashtable(); 
		private string iniFileName; 
		private string currentSection = "Settings"; 

		// Managed forms of the kernel32 profile calls, which Mono lacks: sections and keys match
		// without regard to case, a missing file or key gives the default.
		private static bool WritePrivateProfileString(string section, 
			string key, 
			string val, 
			string filename) 
		{
			ArrayList lines = new ArrayList();
			if (File.Exists(filename))
				lines.AddRange(File.ReadAllLines(filename));
			// at is the insertion index, still -1 while the section has not been found; each
			// non-blank line in the section moves it past that line.
			int at = -1;
			for (int i = 0; i < lines.Count; i++)
			{
				string line = ((string)lines[i]).Trim();
				if (line.StartsWith("["))
				{
					// A header after the target section ends the search, so a new key goes after
					// the section's last non-blank line. For example, with "[A]", "x=1", "", "[B]"
					// and key y, at reaches 2 and y=… lands before the blank line.
					if (at >= 0)
						break;
					if (string.Compare(line.Trim('[', ']', ' '), section, true) == 0)
						at = i + 1;
				}
				else if (at >= 0 && IsKey(line, key))
				{
					// The old line is removed and the new one is inserted at the same index, so
					// the key keeps its position.
					lines.RemoveAt(i);
					at = i;
					break;
				}
				else if (at >= 0 && line.Length > 0)
					at = i + 1;
			}
			// If there is no matching section, including when the file is absent, a header is
			// appended and the key follows it at the end.
			if (at < 0)
			{
				lines.Add("[" + section + "]");
				at = lines.Count;
			}
			lines.Insert(at, key + "=" + val);
			File.WriteAllLines(filename, (string[])lines.ToArray(typeof(string)));
			return true;
		}

		private static Int32 GetPrivateProfileInt(string section, 
			string key, 
			int dflt, 
			string filename) 
		{
			int val;
			// A value that is missing or is not a valid integer falls back to dflt.
			return int.TryParse(ReadValue(section, key, filename), out val) ? val : dflt;
		}

		private static int GetPrivateProfileString(string section, 
			string key, 
			string dflt, 
			StringBuilder buf, 
			int nBufLen, 
			string filename) 
		{
			string val = ReadValue(section, key, filename);
			if (val == null)
				val = dflt;
			// This keeps at most nBufLen - 1 characters. With the 256 passed by GetStrVal, longer
			// values are cut to 255.
			if (val.Length > nBufLen - 1)
				val = val.Substring(0, nBufLen - 1);
			buf.Length = 0;
			buf.Append(val);
			return val.Length;
		}

		private static string ReadValue(string section, string key, string filename)
		{
			if (!File.Exists(filename))
				return null;
			bool inSection = false;
			foreach (string raw in File.ReadAllLines(filename))
			{
				string line = raw.Trim();
				if (line.StartsWith("["))
					inSection = string.Compare(line.Trim('[', ']', ' '), section, true) == 0;
				else if (inSection && IsKey(line, key))
					return line.Substring(line.IndexOf('=') + 1).Trim();
			}
			return null;
		}

		private static bool IsKey(string line, string key)
		{
			int eq = line.IndexOf('=');
			// eq > 0 means a line beginning with '=' never matches any key.
			return eq > 0 && string.Compare(line.Substring(0, eq).Trim(), key, true) == 0;
		}

		public string Section 
		{
			get { return currentSection; }
			set { currentSection = value; }
		} 

		public IniFile(string fn) 
		{ 
			iniFileName = fn;
		} 

		public int GetIntVal(string key, int dflt) 
		{ 
			// get value as int 
			return GetPrivateProfileInt(currentSection, key, dflt, iniFileName); 
		} 

		public string GetStrVal(string key, string dflt) 
		{ 		
			StringBuilder sb = new StringBuilder(256); 
			GetPrivateProfileString(currentSection, 
				key, 
				dflt, 
				sb, 
				sb.Capacity, 
				iniFileName); 

			return sb.ToString(); 
		} 

		public void SetVal(string key, string val) 
		{ 
			WritePrivateProfileString(currentSection, 
				key, 
				val, 
				iniFileName); 
		} 

		public void SetVal(string key, int val) 
		{ 
			WritePrivateProfileString(currentSection, 
				key, 
				val.ToString(), 
				iniFileName); 
		} 
	} 

}
