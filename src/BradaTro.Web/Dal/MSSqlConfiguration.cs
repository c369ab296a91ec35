/*
 * Holds SQL Server connection settings (server, database, login, password and authentication kind)
 * and converts them to and from XML with XmlSerializer under the SqlDatabase root. Every public
 * property, Password included, is written to that XML. The wizard keeps the text in view state and
 * in the configuration's element nodes, and parses a fresh object on each read.
 */
namespace BradaTro.Dal
{
	using System;
	using System.IO;
	using System.Xml.Serialization;

	/// <summary>
	/// Summary description for MSSqlConfiguration.
	/// </summary>
	[System.Xml.Serialization.XmlRootAttribute("SqlDatabase", Namespace="http://www.landetro.example/bradatro", IsNullable=false)]
	[Serializable()]
	public class MSSqlConfiguration
	{
		string server;
		string database;
		string login;
		string password;
		MSSqlAuthentication authentication;

		public MSSqlConfiguration()
		{
		}

		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				server = value;
			}
		}

		/// <summary>
		/// Serialized as an element named DB rather than Database, so stored XML uses that name.
		/// </summary>
		[System.Xml.Serialization.XmlElementAttribute("DB")]
		public string Database
		{
			get
			{
				return database;
			}
			set
			{
				this.database = value;
			}
		}

		public string Login
		{
			get
			{
				return login;
			}
			set
			{
				login = value;
			}
		}

		public string Password
		{
			get
			{
				return password;
			}
			set
			{
				password = value;
			}
		}

		/// <summary>
		/// Only this enum decides how the wizard treats login and password; the impersonation copy
		/// blanks both.
		/// </summary>
		public MSSqlAuthentication AuthenticationType
		{
			get
			{
				return authentication;
			}
			set
			{
				authentication = value;
			}
		}

		/// <summary>
		/// Throws on XML that does not match this root; the wizard's getters catch that and return
		/// null instead.
		/// </summary>
		public static MSSqlConfiguration LoadMSSqlXml(string xml)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(BradaTro.Dal.MSSqlConfiguration));
			StringReader reader = null;
			try
			{
				reader = new StringReader(xml);
				MSSqlConfiguration ac =(MSSqlConfiguration) serializer.Deserialize(reader);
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
		public static string SaveMSSqlXml(MSSqlConfiguration dal)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(BradaTro.Dal.MSSqlConfiguration));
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
