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
	}
}
