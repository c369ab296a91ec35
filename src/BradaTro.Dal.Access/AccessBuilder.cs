/*
 * Turns an XML configuration string that names an Access database file into data-layer connection
 * and test objects. CreateConnection and CreateTest both deserialize the string into
 * AccessConfiguration through ParseConfiguration. Each then places the File value, quoted, as the
 * Data Source of an OLE DB connection string. AccessConfiguration also has static helpers that
 * convert itself to and from XML text.
 */
using BradaTro.Exceptions;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ADODB;
namespace BradaTro.Dal
{
	/// <summary>
	/// Summary description for Builder.
	/// </summary>
	public class AccessBuilder: IDalBuilder
	{
		private const string _cat = "AccessBuilder";
		private string configDir; //  @ §CS F2  : Non utilisé. 
		public AccessBuilder()
		{
		}

		#region IDalBuilder Membres

		/// <summary>
		/// Stores the directory and returns true without checking it.
		/// </summary>
		public bool Init(string configDir)
		{
            Trace.WriteLine("Initializing", _cat);
			this.configDir = configDir;
			return true;
		}

		public IDalConnection CreateConnection(string configuration, int databaseId)
		{
			Trace.WriteLine("Creating connection from: " + configuration, _cat);
			// Invalid XML throws DalException here, so no connection is built.
			AccessConfiguration conf=ParseConfiguration(configuration);

			// create connection string			
			StringBuilder connectionString=new StringBuilder();
			// The path is wrapped in double quotes so that spaces or semicolons stay inside one
			// value; for example, a File of C:\data\a.mdb gives Data Source="C:\data\a.mdb". Share
			// Deny None lets other processes open the same file.
			connectionString.AppendFormat("Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=\"{0}\";Mode=Share Deny None;", conf.File);
			IDalConnection connection=new AccessConnection(connectionString.ToString(), databaseId);
			return connection;
		}


		public IDalTest CreateTest(string configuration)
		{
			Trace.WriteLine("Creating test from: " + configuration, _cat);
			AccessConfiguration conf=ParseConfiguration(configuration);

			// create connection string			
			StringBuilder connectionString=new StringBuilder();
			connectionString.AppendFormat("Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=\"{0}\";Mode=Share Deny None;", conf.File);

			// The test gets the raw file path as well as the connection string.
			IDalTest test=new AccessTest(connectionString.ToString(), conf.File);
			return test;
		}
		#endregion

		#region private Members

		/// <summary>
		/// DTDs are prohibited and the resolver is null, so no external entities are loaded.
		/// Malformed XML (XmlException) and serializer failures such as a wrong root element
		/// (InvalidOperationException) both become DalException CONFIGURATION_INVALID, with the
		/// original kept as the inner exception.
		/// </summary>
		private AccessConfiguration ParseConfiguration(string configuration)
		{
			try
			{
				XmlSerializer serializer=new XmlSerializer(typeof(AccessConfiguration));
				StringReader reader=new StringReader(configuration);
				XmlReaderSettings settings=new XmlReaderSettings();
				settings.DtdProcessing=DtdProcessing.Prohibit;
				settings.XmlResolver=null;
				XmlReader xmlReader=XmlReader.Create(reader, settings);
				return (AccessConfiguration)serializer.Deserialize(xmlReader);
			}
			catch(XmlException e)
			{
				Trace.WriteLine("Error: Cannot parse config string", _cat);
				throw new DalException(DalError.CONFIGURATION_INVALID, e);
			}
			catch(InvalidOperationException e)
			{
				Trace.WriteLine("Error: Cannot parse config string", _cat);
				throw new DalException(DalError.CONFIGURATION_INVALID, e);
			}
		}
		#endregion
	}

	/// used for XML serialization of the access database configuration
	[Serializable]
	[XmlRootAttribute("AccessDatabase", Namespace="http://www.landetro.com/bradatro",
		 IsNullable = false)]
	public class AccessConfiguration
	{
		public AccessConfiguration()
		{
		}
        /// <summary>Attribut <c>File</c> : .. </summary>
        /// <remarks> <para>Access GET/SET.</para>
        /// <para>Tag de sérialisation XML : - </para>
        /// <para>Namespace XML : -</para>
        /// <para>Nullable XML : -</para>
        /// </remarks>
        public string File
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName=value;
            }
        }
        private string fileName;

		/// <summary>
		/// Unlike ParseConfiguration, this reads without the restricted reader settings and lets
		/// serializer exceptions pass through unwrapped. The finally block closes the reader on
		/// both success and failure.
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
		/// The output has an AccessDatabase root in the class's namespace, so LoadAccessXml and
		/// ParseConfiguration can read it back.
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
