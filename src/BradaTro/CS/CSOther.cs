namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class CSOther
	{
		private string adminEmail = "";
		private string smtpServer = "";
		private int smtpPort = 25;

		/// <summary>
		/// Sender and recipient of every notice.
		/// </summary>
		public string AdminEmail
		{
			set{ adminEmail = value; }
			get{ return adminEmail; }
		}

		public string SmtpServer
		{
			set{ smtpServer = value; }
			get{ return smtpServer; }
		}

		public int SmtpPort
		{
			set{ smtpPort = value; }
			get{ return smtpPort; }
		}

		/// <summary>
		/// Version and build of the installed product (this assembly); not stored.
		/// </summary>
		public string ProductVersion
		{
			get
			{
				Version version = typeof(CSOther).Assembly.GetName().Version;
				return version.Major + "." + version.Minor;
			}
		}

		public string ProductBuild
		{
			get{ return typeof(CSOther).Assembly.GetName().Version.Build.ToString(); }
		}
	}
}
