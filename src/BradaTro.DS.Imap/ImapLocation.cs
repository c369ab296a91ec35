using System;
using System.Xml.Serialization;

namespace BradaTro.DS
{
	/// <summary>
	/// Imap source location
	/// </summary>
	[XmlRoot("ImapLocation", Namespace="http://www.landetro.com/bradatro", IsNullable=false)]
	[Serializable]
	public class ImapLocation
	{
		/// <summary>
		/// Server, User, Password, Mailbox and Port are copied unchanged onto the IMAP component by
		/// both the provider and the test.
		/// </summary>
		private string server;
		private string user;
		private string password;
		/// <summary>
		/// Wrapped in double quotes before selection, so a name containing spaces is sent as one
		/// quoted string.
		/// </summary>
		private string mailbox;
		private int port;
		/// <summary>
		/// True selects automatic SSL on connect; false connects with no SSL at all.
		/// </summary>
		private bool useSSL;


		/// <summary>
		/// Default c_tor used for serialization
		/// </summary>
		public ImapLocation()
		{
		}


		/// <summary>
		/// get/set the server name
		/// </summary>
		public string Server
		{
			get { return server; }
			set { server = value; }
		}


		/// <summary>
		/// get/set the user's login name
		/// </summary>
		public string User
		{
			get { return user; }
			set { user = value; }
		}


		/// <summary>
		/// get/set the user's login password
		/// </summary>
		public string Password
		{
			get { return password; }
			set { password = value; }
		}


		/// <summary>
		/// gte/set the mailbox name
		/// </summary>
		public string Mailbox
		{
			get { return mailbox; }
			set { mailbox = value; }
		}


		/// <summary>
		/// get/set the port used to connect to server
		/// </summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}


		/// <summary>
		/// get/set whether to use SSL when talking to the server
		/// </summary>
		public bool UseSSL
		{
			get { return useSSL; }
			set { useSSL = value; }
		}

		#region Serialization/Deserialization
		/// <summary>
		/// Load an XML document into the object's fields and sub-objects
		/// </summary>
		public static ImapLocation LoadXml( string xml )
		{
			// make a note that this could throw an exception but 
			//   we will propogate it up to where this function was called.
			XmlSerializer ser = new XmlSerializer(typeof(BradaTro.DS.ImapLocation));
			System.IO.StringReader reader = null;

			try
			{
				reader = new System.IO.StringReader( xml );
				return (ImapLocation)ser.Deserialize( reader );
			}
			finally
			{
				if ( reader != null )
					reader.Close();
			}
		}


		/// <summary>
		/// Serialize a data object to an XML string.
		/// </summary>
		public static string SaveXml( ImapLocation obj )
		{
			XmlSerializer ser = new XmlSerializer(typeof(BradaTro.DS.ImapLocation));
			System.IO.StringWriter writer = null;

			try
			{
				// make a note that this could throw an exception but 
				//   we will propogate it up to where this function was called.
				writer = new System.IO.StringWriter();
				ser.Serialize( writer, obj );
				return writer.ToString();
			}
			finally
			{
				if ( writer != null )
					writer.Close();
			}
		}

		#endregion
	}
}
