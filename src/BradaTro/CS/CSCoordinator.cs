namespace BradaTro.CS
{
	using System;
	using System.IO;
	using System.Security;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using BradaTro.Ada.Security;
	using BradaTro.Exceptions;
	using IXROREL.Remoting;

	/// <summary>
	/// The configuration service. The Attendant creates it, calls Init(configDir) and publishes it;
	/// elsewhere CreateInstance gives a proxy (client remoting config) or a local instance over
	/// AppSettings["SettingsDir"]. Each section is one XML file in the settings folder, read on
	/// every get and written on every set, so sections travel by value.
	/// </summary>
	public class CSCoordinator : MarshalByRefObject, IRemotingComponent
	{
		private static CSCoordinator INSTANCE;

		// section classes, indexed by CSType
		private static readonly Type[] sectionTypes = {
			typeof(CSArchiving), typeof(CSSecurity), typeof(CSDataSources), typeof(CSDatabases),
			typeof(CSDbPool), typeof(CSLicensing), typeof(CSOther) };

		private object sync = new object();
		private string settingsDir;
		// sections set since SuspendSave; null when saves are not suspended
		private object[] staged;
		// writes made by this instance, per section (file times alone may not move)
		private long[] saves = new long[sectionTypes.Length];

		public CSCoordinator()
		{
			// The first one built in an AppDomain is the one CreateInstance hands out there.
			if (INSTANCE == null)
			{
				INSTANCE = this;
			}
			settingsDir = System.Configuration.ConfigurationSettings.AppSettings["SettingsDir"];
		}

		public static CSCoordinator CreateInstance()
		{
			if (INSTANCE != null)
				return INSTANCE;
			else
				return new CSCoordinator();
		}

		public static CSNotifications CreateNotifications()
		{
			return new CSNotifications(CreateInstance());
		}

		public override object InitializeLifetimeService()
		{
			// clients hold the proxy for days
			return null;
		}

		#region IRemotingComponent
		public bool Init(string configDir)
		{
			settingsDir = configDir;
			return true;
		}

		public void UnInit()
		{
			// nothing is held open: every call reads or writes the files itself
		}
		#endregion

		#region Sections
		public CSArchiving Archiving
		{
			get{ return (CSArchiving)Read(CSType.Archiving); }
			set{ Write(CSType.Archiving, value); }
		}

		public CSSecurity Security
		{
			get{ DemandSecurityAccess(); return (CSSecurity)Read(CSType.Security); }
			set{ DemandSecurityAccess(); Write(CSType.Security, value); }
		}

		/// <summary>
		/// The Security section holds the key every token is hashed with. A remote caller (the
		/// remoting sinks run its call under the AdaPrincipal that AdaAuthentication gives it) must
		/// be an Administrator or an internal call (System); in-process readers pass.
		/// </summary>
		private static void DemandSecurityAccess()
		{
			AdaPrincipal caller = Thread.CurrentPrincipal as AdaPrincipal;
			if (caller != null && !caller.IsInRole("Administrator") && !caller.IsInRole("System"))
				throw new SecurityException("Only an administrator may use the Security section.");
		}

		public CSDataSources DataSources
		{
			get{ return (CSDataSources)Read(CSType.DataSources); }
			set{ Write(CSType.DataSources, value); }
		}

		public CSDatabases DalConnections
		{
			get{ return (CSDatabases)Read(CSType.DALConnections); }
			set{ Write(CSType.DALConnections, value); }
		}

		public CSDbPool PoolConnections
		{
			get{ return (CSDbPool)Read(CSType.DatabasePool); }
			set{ Write(CSType.DatabasePool, value); }
		}

		public CSLicensing Licensing
		{
			get{ return (CSLicensing)Read(CSType.Licensing); }
			set{ Write(CSType.Licensing, value); }
		}

		public CSOther Other
		{
			get{ return (CSOther)Read(CSType.Other); }
			set{ Write(CSType.Other, value); }
		}

		public CSRoot GetFullCopy()
		{
			lock (sync)
			{
				CSRoot root = new CSRoot();
				root.Archiving = Archiving;
				root.Security = Security;
				root.DataSources = DataSources;
				root.DalConnections = DalConnections;
				root.PoolConnections = PoolConnections;
				root.Licensing = Licensing;
				root.Other = Other;
				return root;
			}
		}
		#endregion

		#region Suspended saves
		/// <summary>
		/// Section sets are held back until CommitSave writes them all, or RollbackSave drops them.
		/// </summary>
		public void SuspendSave()
		{
			lock (sync)
			{
				staged = new object[sectionTypes.Length];
			}
		}

		public void CommitSave()
		{
			lock (sync)
			{
				object[] sections = staged;
				staged = null;
				if (sections != null)
					Save(sections);
			}
		}

		public void RollbackSave()
		{
			lock (sync)
			{
				staged = null;
			}
		}
		#endregion

		#region Change tracking
		/// <summary>
		/// Time of the latest write to any section file.
		/// </summary>
		public DateTime Timestamp
		{
			get
			{
				lock (sync)
				{
					DateTime latest = DateTime.MinValue;
					for (int section = 0; section < sectionTypes.Length; section++)
					{
						string path = SectionPath(section);
						if (File.Exists(path) && File.GetLastWriteTime(path) > latest)
							latest = File.GetLastWriteTime(path);
					}
					return latest;
				}
			}
		}

		/// <summary>
		/// One number per section (indexed by CSType) that changes whenever the section is written;
		/// CSNotifications polls it.
		/// </summary>
		public long[] GetSectionVersions()
		{
			lock (sync)
			{
				long[] versions = new long[sectionTypes.Length];
				for (int section = 0; section < versions.Length; section++)
				{
					string path = SectionPath(section);
					versions[section] = saves[section] + (File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0);
				}
				return versions;
			}
		}
		#endregion

		#region Storage
		private string SectionPath(int section)
		{
			return Path.Combine(settingsDir, "BradaTro.Configuration." + ((CSType)section).ToString() + ".xml");
		}

		private object Read(CSType section)
		{
			lock (sync)
			{
				try
				{
					string path = SectionPath((int)section);
					// a section never saved reads as its defaults
					if (!File.Exists(path))
						return Activator.CreateInstance(sectionTypes[(int)section]);
					using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						return CSXml.Serializer(sectionTypes[(int)section]).Deserialize(stream);
					}
				}
				catch (Exception e)
				{
					throw new ConfigurationException(ConfigurationError.LoadFailed, e);
				}
			}
		}

		private void Write(CSType section, object value)
		{
			lock (sync)
			{
				if (staged != null)
				{
					staged[(int)section] = value;
					return;
				}
				object[] sections = new object[sectionTypes.Length];
				sections[(int)section] = value;
				Save(sections);
			}
		}

		// Writes every non-null section to a new file first, then puts them in place, so a failed
		// write leaves all the stored sections as they were.
		private void Save(object[] sections)
		{
			string[] newFiles = new string[sections.Length];
			try
			{
				for (int section = 0; section < sections.Length; section++)
				{
					if (sections[section] == null)
						continue;
					newFiles[section] = SectionPath(section) + ".new";
					using (XmlTextWriter writer = new XmlTextWriter(newFiles[section], Encoding.UTF8))
					{
						writer.Formatting = Formatting.Indented;
						CSXml.Serializer(sectionTypes[section]).Serialize(writer, sections[section]);
					}
				}
				for (int section = 0; section < sections.Length; section++)
				{
					if (newFiles[section] == null)
						continue;
					string path = SectionPath(section);
					if (File.Exists(path))
						File.Replace(newFiles[section], path, null);
					else
						File.Move(newFiles[section], path);
					newFiles[section] = null;
					saves[section]++;
				}
			}
			catch (Exception e)
			{
				throw new ConfigurationException(ConfigurationError.SaveFailed, e);
			}
			finally
			{
				foreach (string newFile in newFiles)
				{
					if (newFile != null && File.Exists(newFile))
						File.Delete(newFile);
				}
			}
		}
		#endregion
	}
}
