using System;
using System.Xml.Serialization;

namespace BradaTro.DS
{
	/// <summary>
	/// XML form of the mailbox location read by the builder; the root name and namespace must match
	/// the config string or deserialization fails.
	/// </summary>
	[Serializable]
	[XmlRootAttribute("ExOleDbLocation",Namespace="http://www.landetro.com/bradatro", IsNullable=false)]
	public class ExOleDbLocation
	{
		private string mailbox;

		public ExOleDbLocation()
		{
		}

		public string Mailbox
		{
			get
			{
				return mailbox;
			}
			set
			{
				mailbox = value;
			}
		}

		#region Serialization/Deserialization
		/// <summary>
		/// Load an XML document into the object's fields and sub-objects
		/// </summary>
		public static ExOleDbLocation LoadXml( string xml )
		{
			// make a note that this could throw an exception but 
			//   we will propogate it up to where this function was called.
			XmlSerializer ser = new XmlSerializer(typeof(BradaTro.DS.ExOleDbLocation));
			System.IO.StringReader reader = null;

			try
			{
				reader = new System.IO.StringReader( xml );
				return (ExOleDbLocation)ser.Deserialize( reader );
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
		public static string SaveXml( ExOleDbLocation obj )
		{
			XmlSerializer ser = new XmlSerializer(typeof(BradaTro.DS.ExOleDbLocation));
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
