using System; 
using System.Collections; 
using System.Security; 
using System.Runtime.InteropServices; 
using System.Text; 

namespace IXROREL.Svc
{ 
	class IniFile 
	{
		private Hashtable settings = new Hashtable(); 
		private string iniFileName; 
		private string currentSection = "Settings"; 

		[DllImport("Kernel32.dll")] 
		private static extern bool WritePrivateProfileString(string section, 
			string key, 
			string val, 
			string filename); 

		[DllImport("Kernel32.dll")] 
		private static extern Int32 GetPrivateProfileInt(string section, 
			string key, 
			int dflt, 
			string filename); 

		[DllImport("Kernel32.dll")] 
		private static extern int GetPrivateProfileString(string section, 
			string key, 
			string dflt, 
			StringBuilder buf, 
			int nBufLen, 
			string filename); 

		public string Section 
		{
			get { return currentSection; }
			set { currentSection = value; }
		} 

		public IniFile(string fn) 
		{ 
			iniFileName = fn;
		} 

		/// <summary>
		/// Returns dflt when the key or section is missing in the file.
		/// </summary>
		public int GetIntVal(string key, int dflt) 
		{ 
			// get value as int 
			return GetPrivateProfileInt(currentSection, key, dflt, iniFileName); 
		} 

		public string GetStrVal(string key, string dflt) 
		{ 		
			// Values longer than 255 characters come back cut short, since the buffer keeps room
			// for the terminating null.
			StringBuilder sb = new StringBuilder(256); 
			GetPrivateProfileString(currentSection, 
				key, 
				dflt, 
				sb, 
				sb.Capacity, 
				iniFileName); 

			// A missing key returns dflt, so GFIRegistry gets an empty key path for an absent
			// usekey.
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
