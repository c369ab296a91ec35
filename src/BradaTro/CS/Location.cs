/*
 * Holds one data source entry: its type, source kind, name, active flag and configuration element.
 * Like Database, it carries the XmlElement as text across binary serialization through its
 * OnSerializing and OnDeserialized hooks, while XmlSerializer writes the Config property directly.
 */
namespace BradaTro.CS
{
	using System;
	using System.Runtime.Serialization;
	using System.Xml;

	/// <summary>
	/// One data source: its type and the data source configuration (ExOleDbLocation or ImapLocation XML).
	/// </summary>
	[Serializable()]
	public class Location
	{
		private LocationType type;
		private LocationSourceType sourceType;
		private string datasourceName;
		private bool active;
		[NonSerialized()]
		private XmlElement config;
		private string configXml;

		public Location()
		{
		}

		/// <summary>
		/// Copies the configuration by rendering it to markup and parsing it into a new document,
		/// so changes to the copy's element leave the source untouched; a null config stays null.
		/// </summary>
		public Location(Location source)
		{
			type = source.type;
			sourceType = source.sourceType;
			datasourceName = source.datasourceName;
			active = source.active;
			config = CSXml.ToElement(CSXml.ToText(source.config));
		}

		public LocationType Type
		{
			set{ type = value; }
			get{ return type; }
		}

		public LocationSourceType SourceType
		{
			set{ sourceType = value; }
			get{ return sourceType; }
		}

		/// <summary>
		/// The ADS path for an Exchange store.
		/// </summary>
		public string DatasourceName
		{
			set{ datasourceName = value; }
			get{ return datasourceName; }
		}

		public bool Active
		{
			set{ active = value; }
			get{ return active; }
		}

		public XmlElement Config
		{
			set{ config = value; }
			get{ return config; }
		}

		public static Location LoadXml(string xml)
		{
			return (Location)CSXml.Load(typeof(Location), xml);
		}

		public static string SaveXml(Location location)
		{
			return CSXml.Save(location);
		}

		[OnSerializing()]
		private void OnSerializing(StreamingContext context)
		{
			configXml = CSXml.ToText(config);
		}

		[OnDeserialized()]
		private void OnDeserialized(StreamingContext context)
		{
			config = CSXml.ToElement(configXml);
		}
	}
}
