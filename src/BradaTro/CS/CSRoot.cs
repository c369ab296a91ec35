/*
 * Bundles one instance of every settings section, each created with its defaults, and converts the
 * whole bundle to and from XML through CSXml's cached serializers.
 */
namespace BradaTro.CS
{
	using System;

	/// <summary>
	/// All seven sections at once (the web admin keeps it in view state as XML).
	/// </summary>
	[Serializable()]
	public class CSRoot
	{
		private CSArchiving archiving = new CSArchiving();
		private CSSecurity security = new CSSecurity();
		private CSDataSources dataSources = new CSDataSources();
		private CSDatabases dalConnections = new CSDatabases();
		private CSDbPool poolConnections = new CSDbPool();
		private CSLicensing licensing = new CSLicensing();
		private CSOther other = new CSOther();

		public CSArchiving Archiving
		{
			set{ archiving = value; }
			get{ return archiving; }
		}

		public CSSecurity Security
		{
			set{ security = value; }
			get{ return security; }
		}

		public CSDataSources DataSources
		{
			set{ dataSources = value; }
			get{ return dataSources; }
		}

		public CSDatabases DalConnections
		{
			set{ dalConnections = value; }
			get{ return dalConnections; }
		}

		public CSDbPool PoolConnections
		{
			set{ poolConnections = value; }
			get{ return poolConnections; }
		}

		public CSLicensing Licensing
		{
			set{ licensing = value; }
			get{ return licensing; }
		}

		public CSOther Other
		{
			set{ other = value; }
			get{ return other; }
		}

		/// <summary>
		/// XmlSerializer constructs the root first, so any section missing from the XML keeps the
		/// default instance from its field initializer.
		/// </summary>
		public static CSRoot LoadXml(string xml)
		{
			return (CSRoot)CSXml.Load(typeof(CSRoot), xml);
		}

		/// <summary>
		/// root must not be null, because CSXml.Save calls GetType on it to choose the serializer.
		/// </summary>
		public static string SaveXml(CSRoot root)
		{
			return CSXml.Save(root);
		}
	}
}
