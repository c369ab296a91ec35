using System;
using System.IO;
using System.Xml.Serialization;

namespace BradaTro.Dal
{
	/// <summary>
	/// MS SQL Server DB configuration POCO
	/// </summary>
	[XmlRoot("SqlDatabase", Namespace="http://www.landetro.com/bradatro", IsNullable=false), Serializable]
	public class MSSqlConfiguration
	{
		string server;

		string database;

		string login;

		string password;

		MSSqlAuthentication authentication;

		/// <summary>
		/// Needed by XML serializer
		/// </summary>
		public MSSqlConfiguration()
		{
		}

		/// <summary>
		/// The database server (optionally on a given port, e.g. "Server1,1433")
		/// </summary>
		public string Server
		{
			// May carry a port after a comma, as in "Server1,1433"; it is passed through
			// unchanged.
			get{return(server);}
			set{server = value;}
		}

		/// <summary>
		/// The database name to connect to
		/// </summary>
		[XmlElement("DB")]
		public string Database
		{
			get{return(database);}
			set{database = value;}
		}

		/// <summary>
		/// If authentication is set to 'SqlServer' provide the login name
		/// </summary>
		public string Login
		{
			// Read only for SqlServer sign-in, and a null value then throws on the quote check,
			// not in this class.
			get{return(login);}
			set{login = value;}
		}

		/// <summary>
		/// If authentication is set to 'SqlServer' provide the login password
		/// </summary>
		public string Password
		{
			// Written into the connection string as is, so it must not contain both quote kinds.
			get{return(password);}
			set{password = value;}
		}

		/// <summary>
		/// Indicates if Windows authentication or SqlServer authentication is used
		/// </summary>
		public MSSqlAuthentication AuthenticationType
		{
			// Used only when the enum value equals SqlServer; any other value selects Integrated
			// Security.
			get{return(authentication);}
			set{authentication = value;}
		}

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
