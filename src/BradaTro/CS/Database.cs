/*
 * Holds one archive database entry and keeps its two DAL configuration elements usable under both
 * XML and binary serialization. XmlSerializer writes the XmlElement properties directly, and
 * binary serialization skips the element fields. The OnSerializing hook copies the elements into
 * the string fields just before binary serialization, and OnDeserialized parses the strings back
 * into new elements.
 */
namespace BradaTro.CS
{
	using System;
	using System.Runtime.Serialization;
	using System.Xml;

	/// <summary>
	/// One archive database: its DAL type and the DAL configuration for archiving and browsing.
	/// </summary>
	[Serializable()]
	public class Database
	{
		private DatabaseType type;
		private string databaseName;
		private bool visible;
		/// <summary>
		/// Left out of binary serialization; the string fields below carry the same content.
		/// </summary>
		[NonSerialized()]
		private XmlElement configArchive;
		[NonSerialized()]
		private XmlElement configBrowse;
		/// <summary>
		/// Only refreshed by OnSerializing; the element setters do not update these strings, so
		/// they are stale between serializations.
		/// </summary>
		private string configArchiveXml;
		private string configBrowseXml;

		public Database()
		{
		}

		public Database(DatabaseType type, string name, bool visible, XmlElement configArchive, XmlElement configBrowse)
		{
			this.type = type;
			this.databaseName = name;
			this.visible = visible;
			this.configArchive = configArchive;
			this.configBrowse = configBrowse;
		}

		public DatabaseType Type
		{
			set{ type = value; }
			get{ return type; }
		}

		public string DatabaseName
		{
			set{ databaseName = value; }
			get{ return databaseName; }
		}

		public bool Visible
		{
			set{ visible = value; }
			get{ return visible; }
		}

		public XmlElement ConfigArchive
		{
			set{ configArchive = value; }
			get{ return configArchive; }
		}

		public XmlElement ConfigBrowse
		{
			set{ configBrowse = value; }
			get{ return configBrowse; }
		}

		public static Database LoadXml(string xml)
		{
			return (Database)CSXml.Load(typeof(Database), xml);
		}

		public static string SaveXml(Database database)
		{
			return CSXml.Save(database);
		}

		[OnSerializing()]
		private void OnSerializing(StreamingContext context)
		{
			configArchiveXml = CSXml.ToText(configArchive);
			configBrowseXml = CSXml.ToText(configBrowse);
		}

		[OnDeserialized()]
		private void OnDeserialized(StreamingContext context)
		{
			// A null text gives a null element, so a database saved without a configuration comes
			// back without one.
			configArchive = CSXml.ToElement(configArchiveXml);
			configBrowse = CSXml.ToElement(configBrowseXml);
		}
	}
}
