// Notification Services (notifications, attachments)
//
using System;
using System.Configuration;
using System.Xml.Xsl;
using System.IO;
using System.Net.Mail;
using System.Diagnostics;
using IXROREL.Remoting;

namespace IXROREL.NS
{
	//
	// Notification services framework
	//
	public class NotificationServices : System.MarshalByRefObject,IRemotingComponent
	{
		/// <summary>
		/// Set by Init. MessageObject uses this instance when it is not null.
		/// </summary>
		internal static NotificationServices _NS;
		protected string _cat = "Notification Services";
		/// <summary>
		/// Prefix put in front of every .eml file name written to the pickup folder.
		/// </summary>
		internal static string _sSkipMe = "skip-b2b5bce4-6a79-4ec2-a38d-130b5abf61cc-";

		protected NotificationSubsystem _Notifications;
		protected MessagingSubsystem _Messaging;

		internal string _sDataPath;
		internal string _sProductPath;

		public NotificationServices(){}

		/// <summary>
		/// A null lease keeps the remoted object alive as long as its app domain.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public NotificationSubsystem GetNotifications()
		{
			return( _Notifications );
		}

		public MessagingSubsystem GetMessaging()
		{
			return( _Messaging );
		}
		
		//
		// IRemotingComponent	
		//		
		public bool Init( string ConfigDir )
		{
			Trace.WriteLine("Notification services initializing...", _cat );
			_sDataPath = ConfigDir;
			
			try
			{
				// ProductPath is the root under which the pickup folder and templates are found.
				_sProductPath = ConfigurationSettings.AppSettings["ProductPath"];

				// init self
				_NS = this;

				// instantiate sub systems
				Trace.WriteLine("Initializing subsystems...", _cat );
				_Messaging = new MessagingSubsystem( this );
				Trace.WriteLine("Messaging subsystem...ok", _cat );
				_Notifications = new NotificationSubsystem( this );
				Trace.WriteLine("Notifications subsystem...ok", _cat );
				Trace.WriteLine("Initializing subsystems...ok", _cat );

				Trace.WriteLine("Notification services initializing...ok", _cat );
				return true;
			}
			catch( Exception ex )
			{
				// Any failure is reported as false instead of being thrown.
				Trace.WriteLine( "Error: Notification services initializing...FAILED [" + ex.Message + "]", _cat);
				return false;
			}
		}

		public void UnInit()
		{
			Trace.WriteLine("Notification services uninitialized", _cat );
		}

		//
		// return the SMTP pickup folder
		//
		internal string GetPickupPath()
		{
			// The setting is read on each call. A relative value such as "Pickup" lands under
			// ProductPath, and an absolute value replaces it.
			return( Path.Combine( _sProductPath, ConfigurationSettings.AppSettings["SMTPPickupFolder"] ) );
		}
	}
}
