using System.Security;
using Microsoft.Win32;
using System.Data; 

namespace IXROREL.Svc
{
	/// <summary>
	/// Class to get faster registry values, no checking, etc...</summary>
	/// <remark>
	/// Used for performance purpose, this class can only read values from registry,
	/// most of its method dose not do any checking....
	/// </remark>
	public class LANDETRORegistry
	{
		private RegistryKey regKey;
		public LANDETRORegistry(string reginifile)
		{
			IniFile iniReg = new IniFile(reginifile);
			iniReg.Section = "registrykey";
			// A key path that does not exist gives a null regKey, and the later reads then throw.
			regKey = Registry.LocalMachine.OpenSubKey(iniReg.GetStrVal("usekey",""));
		}
		public int GetIntVal(string relPath, string key)
		{
			RegistryKey key1 = null;
			if (relPath!="")
				key1 = regKey.OpenSubKey(relPath);
			else
				key1 = regKey;
			// The cast throws if the value is missing or is not a DWORD.
			return  (int)key1.GetValue(key); 
		}
		public string GetStringVal(string relPath,string key)
		{
			RegistryKey key1 = null;
			if (relPath!="")
				key1 = regKey.OpenSubKey(relPath);
			else
				key1 = regKey;
			return key1.GetValue(key).ToString();
		}
	}
}
