using System;
using System.IO;
using System.Data.OleDb;
using System.Text;
using BradaTro.Exceptions;
using BradaTro.Dal;
using System.Xml.Serialization;
using System.Xml;
using System.Diagnostics;

namespace BradaTro.Dal
{
	/// <summary>
	/// DAL provider for Microsoft SQL Server
	/// </summary>
	public class MSSqlBuilder:IDalBuilder
	{
		private const string _cat = "MSSqlBuilder";

		private string configDir;

		/// <summary>
		/// Instance builder
		/// </summary>
		public MSSqlBuilder()
		{
		}

		/// <summary>
		/// Store the configuration directory 
		/// </summary>
		/// <param name="configDir">Config folder path</param>
		/// <returns>Always true</returns>
		public bool Init(string configDir)
		{
			Trace.WriteLine("Initializing", _cat);
			// Stored only here and never null-checked; Init always returns true.
			this.configDir = configDir;
			return(true);
		}

		/// <summary>
		/// Create a connection element from the XML configuration
		/// </summary>
		/// <param name="configuration">XML configuration</param>
		/// <param name="databaseId">Db identifier</param>
		/// <returns>Connection element</returns>
		public IDalConnection CreateConnection (string configuration, int databaseId)
		{
			// Only the length of the configuration is traced, because the XML can hold the
			// password.
			Trace.WriteLine("Creating connection from: *** ("+configuration.Length+")", _cat);

			MSSqlConfiguration config = ParseConfiguration(configuration);

			//build a connection string
			StringBuilder sb = new StringBuilder();
			// Server and database are always wrapped in double quotes, so a value with a double
			// quote would break the string. No Network Library keyword: Mono's SqlClient refuses it.
			sb.AppendFormat("server=\"{0}\";database=\"{1}\";", config.Server, config.Database);
			if(config.AuthenticationType == MSSqlAuthentication.SqlServer)
			{
				// A login containing a double quote is wrapped in single quotes instead, so the
				// quote does not end the value early; a value with both quote kinds is not
				// handled.
				if(config.Login.IndexOf('"')!=-1)
					sb.AppendFormat("uid='{0}';",config.Login);
				else
					sb.AppendFormat("uid=\"{0}\";",config.Login);
				// Same quoting rule as the login, so a password with a double quote is wrapped in
				// single quotes.
				if(config.Password.IndexOf('"')!=-1)
					sb.AppendFormat("pwd='{0}';",config.Password);
				else
					sb.AppendFormat("pwd=\"{0}\";",config.Password);
			}
			else
				sb.Append("Integrated Security=SSPI;");

			return(new MSSqlConnection(sb.ToString(), databaseId));
		}

		/// <summary>
		/// Create a test element from the XML configuration
		/// </summary>
		/// <param name="configuration">XML configuration</param>
		/// <returns>Test element</returns>
		public IDalTest CreateTest (string configuration)
		{
			Trace.WriteLine("Creating test from: *** ("+configuration.Length+")", _cat);

			MSSqlConfiguration config = ParseConfiguration(configuration);

			//build a connection string
			StringBuilder sb = new StringBuilder();
			// Built the same way as in CreateConnection; a change to one connection string must be
			// made in both places.
			sb.AppendFormat("server=\"{0}\";database=\"{1}\";", config.Server, config.Database);
			if(config.AuthenticationType == MSSqlAuthentication.SqlServer)
			{
				if(config.Login.IndexOf('"')!=-1)
					sb.AppendFormat("uid='{0}';",config.Login);
				else
					sb.AppendFormat("uid=\"{0}\";",config.Login);
				if(config.Password.IndexOf('"')!=-1)
					sb.AppendFormat("pwd='{0}';",config.Password);
				else
					sb.AppendFormat("pwd=\"{0}\";",config.Password);
			}
			else
				sb.Append("Integrated Security=SSPI;");

			return(new MSSqlTest(sb.ToString()));
		}

		/// <summary>
		/// Create an object from the XML configuration string
		/// </summary>
		/// <param name="configuration">XML configuration</param>
		/// <returns>Configuration POCO</returns>
		MSSqlConfiguration ParseConfiguration (string configuration)
		{
			// XmlException and InvalidOperationException are both rethrown as DalException with
			// XmlConfigurationError, so callers see one error type for bad XML; any other
			// exception passes through unchanged.
			try
			{
				XmlSerializer s = new XmlSerializer(typeof(MSSqlConfiguration));
				StringReader sr = new StringReader(configuration);
				MSSqlConfiguration msqlconfig = (MSSqlConfiguration)s.Deserialize(sr);
				return(msqlconfig);
			}
			catch(XmlException xe)
			{
				Trace.WriteLine("Error: Cannot parse config string", _cat);
				throw new DalException(DalError.XmlConfigurationError, xe);
			}
			catch(InvalidOperationException ioe)
			{
				Trace.WriteLine("Error: Cannot parse config string", _cat);
				throw new DalException(DalError.XmlConfigurationError, ioe);
			}
		}
	}
}
