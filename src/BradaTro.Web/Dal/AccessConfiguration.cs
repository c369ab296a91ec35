/*
 * Holds the path of an Access database file and converts it to and from XML with XmlSerializer,
 * using the AccessDatabase root declared on the class. The wizard stores this XML as element nodes
 * inside the database configuration and parses it again on every read.
 */
namespace BradaTro.Dal
{
	using System;
	using System.IO;
	using System.Xml.Serialization;

	/// <summary>
	/// Summary description for AccessConfiguration.
	/// </summary>
	[System.Xml.Serialization.XmlRootAttribute("AccessDatabase", Namespace="http://www.landetro.example/bradatro", IsNullable=false)]
	[Serializable()]
	public class AccessConfiguration
	{
		string fileName;
		public AccessConfiguration()
		{
		}

		public string File
		{
			get
			{
				return fileName;
			}
			set
			{
				fileName = value;
			}
		}


		/// <summary>
		/// Throws when the text is not valid XML for this root, and the wizard callers catch that
		/// and fall back to defaults; the reader is closed either way.
		/// </summary>
		public static AccessConfiguration LoadAccessXml(string xml)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(BradaTro.Dal.AccessConfiguration));
			StringReader reader = null;
			try
			{
				reader = new StringReader(xml);
				AccessConfiguration ac =(AccessConfiguration) serializer.Deserialize(reader);
				return ac;
			}
			finally
			{
				if(reader!=null)
				{
					reader.Close();
				}
			}
		}
	
		/// <summary>
		/// A new serializer is created on each call, and the result is the whole XML document as
		/// one string.
		/// </summary>
		public static string SaveAccessXml(AccessConfiguration dal)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(BradaTro.Dal.AccessConfiguration));
			StringWriter writer = null;
			try
			{
				writer = new StringWriter();
				serializer.Serialize(writer,dal);
				return writer.ToString();
			}
			finally
			{
				if(writer!=null)
				{
					writer.Close();
				}
			}
		}
	
	}
}
