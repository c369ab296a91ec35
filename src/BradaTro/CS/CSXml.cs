/*
 * Gives the settings classes a per-type cache of XmlSerializer instances for loading and saving
 * strings, and converts an XmlElement to its markup and back so elements can travel as text.
 */
namespace BradaTro.CS
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;

	/// <summary>
	/// XML helpers shared by the settings classes.
	/// </summary>
	internal class CSXml
	{
		/// <summary>
		/// Maps each Type to its XmlSerializer; every read and write happens under a lock on the
		/// table itself.
		/// </summary>
		private static Hashtable serializers = new Hashtable();

		internal static XmlSerializer Serializer(Type type)
		{
			lock (serializers)
			{
				XmlSerializer serializer = (XmlSerializer)serializers[type];
				if (serializer == null)
				{
					serializer = new XmlSerializer(type);
					serializers[type] = serializer;
				}
				return serializer;
			}
		}

		internal static object Load(Type type, string xml)
		{
			return Serializer(type).Deserialize(new StringReader(xml));
		}

		internal static string Save(object value)
		{
			StringWriter writer = new StringWriter();
			// Uses the runtime type, so a derived object such as PoolDatabase is written by its
			// own serializer.
			Serializer(value.GetType()).Serialize(writer, value);
			return writer.ToString();
		}

		// XmlElement does not binary-serialize (remoting), so the classes carry it as text.
		internal static string ToText(XmlElement element)
		{
			return element == null ? null : element.OuterXml;
		}

		internal static XmlElement ToElement(string xml)
		{
			if (xml == null)
				return null;
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}
	}
}
