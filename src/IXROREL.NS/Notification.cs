using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Net.Mail;
using System.Xml;
using System.Xml.Xsl;
using CDOEXLib;
using System.Diagnostics;

namespace IXROREL.NS
{
	internal class Notification
	{
		internal const string scUrlPrefix = "http://templates.landetro.com/mailarchiver/";
		const string _cat = "Notification Services";

		private string m_sTemplatePath;

		private	StringBuilder	m_sSubject;
		private StringBuilder m_sTextBody;
		private	StringBuilder	m_sHtmlBody;
		private NotificationServices m_Host;

		internal CDOEXLib.Message m_Msg = new CDOEXLib.MessageClass();

		internal Notification( string sUrl, NotificationServices host )
		{
			// Only urls under scUrlPrefix are accepted. The remainder names a folder under
			// ProductPath\Templates. For example, prefix + "AVManager.Download.InProgress" maps to
			// Templates\AVManager.Download.InProgress.
			m_Host = host;
			//
			// create a notification object based one the specified url
			// urls must be in the format http://templates.landetro.com/mailarchiver/X
			// where x = package name eg AVManager.Download.InProgress
			if( sUrl.StartsWith( scUrlPrefix ) )
			{
				string sTemplate = sUrl.Substring( scUrlPrefix.Length );
				Trace.WriteLine( string.Format( "Notification: creating notification[{0}]...",sTemplate), _cat );
				sUrl = Path.Combine( m_Host._sProductPath, "Templates" );
				string sTemplatesRoot = sUrl;
				sUrl = Path.Combine( sUrl, sTemplate );
				// IsWithin rejects names such as "..\x" that would resolve outside the Templates
				// folder.
				if( IsWithin( sTemplatesRoot, sUrl ) && Directory.Exists( sUrl ) )
				{
					// create the template path to save time later ;)
					m_sTemplatePath = sUrl;
				}
				else
				{
					Trace.WriteLine( "ERROR: Notification: notification template does not exist", _cat );
					throw( new ApplicationException( string.Format( "Template [{0}] was not found", sUrl ) ) );
				}
			}
			else
			{
				Trace.WriteLine( string.Format( "ERROR: Notification: invalid notification template url[{0}]", sUrl ),_cat );
				throw( new ApplicationException( string.Format( "Invalid template url [{0}]", sUrl ) ) );
			}

			// load subject (if exists)
			string sSubjectPath = m_sTemplatePath + "/subject.txt";
			// Each template file is optional. A missing file leaves its builder null, and the
			// later steps skip it.
			if( File.Exists( sSubjectPath ) )
			{
				m_sSubject = new StringBuilder(2048);
				using( StreamReader sr = new StreamReader( sSubjectPath ))
				{
					m_sSubject.Append( sr.ReadToEnd() );
				}
			}

			// load text and html bodies
			string sTextPath = m_sTemplatePath + "/text.txt";
			if( File.Exists( sTextPath ) )
			{
				m_sTextBody = new StringBuilder( 2048 );
				using( StreamReader sr = new StreamReader( sTextPath ) )
				{
					m_sTextBody.Append( sr.ReadToEnd() );
				}
			}

			string sHtmlPath = m_sTemplatePath + "/html.txt";
			if( File.Exists( sHtmlPath ) )
			{
				m_sHtmlBody = new StringBuilder( 4096 );
				using( StreamReader sr = new StreamReader( sHtmlPath ) )
				{
					m_sHtmlBody.Append( sr.ReadToEnd() );
				}
			}
			
			Trace.WriteLine( "Notication: notification created", _cat );
		}
		
		//
		// replace the specified tag IDs with their respective values
		// IDs must be in the format of ##ID-VALUE##
		// Values are supplied via a StringTable named dicTagValues
		internal void ResolveTemplates( Hashtable dicTagValues )
		{
			foreach( DictionaryEntry de in dicTagValues )
			{
				// Keys are upper-cased before the search, so the placeholders in the template must
				// be upper case. Replacement follows the table order, so a value that contains
				// another key may be replaced again.
				if( m_sSubject!=null ) m_sSubject.Replace( de.Key.ToString().ToUpper(), de.Value.ToString() );
				if( m_sTextBody!=null ) m_sTextBody.Replace( de.Key.ToString().ToUpper(), de.Value.ToString() );
				if( m_sHtmlBody!=null ) m_sHtmlBody.Replace( de.Key.ToString().ToUpper(), de.Value.ToString() );
			}
		}

		//
		// use xslt to resolve templates
		// this time the data is retrieved from the specified XmlDocument
		internal void ResolveTemplates( XmlDocument xmlData )
		{
			XslTransform xslt = new XslTransform();
			if( m_sSubject!=null )
			{
				StringWriter output = new StringWriter();
				StringReader reader = new StringReader( m_sSubject.ToString() );
				XmlTextReader xmlReader = new XmlTextReader( reader );
				// Setting the resolver to null stops the template from loading external documents
				// while the stylesheet is parsed.
				xmlReader.XmlResolver = null;
				// Each part that exists must itself be a complete XSLT stylesheet. Its output
				// replaces the part in place.
				xslt.Load( xmlReader, null, null );
				xslt.Transform( xmlData, null, output, null );
				m_sSubject.Remove( 0, m_sSubject.Length );
				m_sSubject.Append( output.ToString() );
			}
			
			if( m_sTextBody!=null )
			{
				StringWriter output = new StringWriter();
				StringReader reader = new StringReader( m_sTextBody.ToString() );
				XmlTextReader xmlReader = new XmlTextReader( reader );
				xmlReader.XmlResolver = null;
				xslt.Load( xmlReader, null, null );
				xslt.Transform( xmlData, null, output, null );
				m_sTextBody.Remove( 0, m_sTextBody.Length );
				m_sTextBody.Append( output.ToString() );
			}
			if( m_sHtmlBody!=null )
			{
				StringWriter output = new StringWriter();
				StringReader reader = new StringReader( m_sHtmlBody.ToString() );
				XmlTextReader xmlReader = new XmlTextReader( reader );
				xmlReader.XmlResolver = null;
				xslt.Load( xmlReader, null, null );
				xslt.Transform( xmlData, null, output, null );
				m_sHtmlBody.Remove( 0, m_sHtmlBody.Length );
				m_sHtmlBody.Append( output.ToString() );
			}
		}

		internal void Submit( MessageEnvelope envelope )
		{
			Trace.WriteLine( "Notification::Submit: >>", _cat );
			bool bValid = false;

			// update notification with supplied values
			m_Msg.AutoGenerateTextBody = false;
			m_Msg.BodyPart.Charset = "utf-8";
			
			if( m_sSubject!=null )
			{
				m_Msg.Subject =  m_sSubject.ToString();
				Trace.WriteLine( string.Format( "Notification::Submit: subject[{0}]", m_sSubject.ToString() ), _cat );
				bValid = true;
			}

			if( m_sTextBody!=null )
			{
				m_Msg.TextBody =  m_sTextBody.ToString();
				m_Msg.TextBodyPart.Charset = "utf-8";
				bValid = true;
			}

			if( m_sHtmlBody!=null )
			{
				m_Msg.HTMLBody = m_sHtmlBody.ToString();
				m_Msg.HTMLBodyPart.Charset = "utf-8";
				bValid = true;
			}			

			// submit
			// scan the template's img folder for embedded images
			// and append them to the notification
			// all image filenames much match their ID counterpart defined in html.txt
			if( bValid )
			{
				Trace.WriteLine( "Notification::Submit: adding images...", _cat );
				AppendImgs();

				Trace.WriteLine( "Notification::Submit: adding static attachments...", _cat );
				AppendAttachments();

				// sender
				Trace.WriteLine( string.Format( "Notification::Submit: sender[{0}]", envelope.Sender ), _cat );
				m_Msg.From = envelope.Sender;
				
				// recipients
				string sAllRecipients = string.Join(";",envelope.Recipients);
				m_Msg.To = sAllRecipients;

				using( StreamWriter sw = new StreamWriter( m_Host.GetPickupPath() + "/" + NotificationServices._sSkipMe + Guid.NewGuid().ToString() + ".eml" ) )
				{
					// write envelope
					sw.WriteLine( "x-sender:{0}", envelope.Sender );
					foreach( string r in envelope.Recipients )
					{
						Trace.WriteLine( string.Format( "Notification::Submit: recipient[{0}]", r ), _cat );
						sw.WriteLine( "x-receiver:{0}", r );
					}
					sw.WriteLine( "x-smtp-envelope: end" );

					// copy headers from message source without substitution
					ADODB.Stream msgsrc = m_Msg.GetStream();
					msgsrc.Position = 0;
					msgsrc.Type = ADODB.StreamTypeEnum.adTypeText;
					msgsrc.Charset = "us-ascii";

					// The generated source, headers and body, is copied whole after the envelope.
					// sAllRecipients is reused here as the chunk buffer.
					while( (sAllRecipients = msgsrc.ReadText( 51200 )).Length > 0 )
					{
						sw.Write( sAllRecipients );
					}
				}
			}
			else
			{
				Trace.WriteLine( "Notification::Submit: notification template is empty, nothing to send", _cat );
			} // end of if bValid

			Trace.WriteLine( "Notification::Submit: <<", _cat );
		} // end of Submit

		//
		// find embedded images in the message, and append to message
		//
		private void AppendImgs()
		{
			try
			{
				// prepare all img urls
				string sImgUrl = Path.Combine( m_sTemplatePath, "img");
				// verify whether exists or not
				if( !Directory.Exists( sImgUrl ) )
				{
					return;
				}
				// pattern to find src='cid:image-url'
				Regex r = new Regex( "<[^>]*? src=\"(.*?)\"[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled );
				// AppendImgs is only reached when bValid is true. With a subject or text part but
				// no html part, m_sHtmlBody is null, and the outer catch logs that failure.
				Match m = r.Match( m_sHtmlBody.ToString() );
				while( m.Success )
				{
					string sSrc = m.Groups[1].Value;
					// expecting cid:content-id
					if( sSrc.StartsWith( "cid:" ) )
					{
						sSrc = sSrc.Substring(4);
					}

					// build img full url ->
					// prefix: file:// + img folder within notification root + src target
					string sFull = Path.Combine(sImgUrl,sSrc);
					if( IsWithin( sImgUrl, sFull ) && File.Exists( sFull ) )
					{
						try
						{
							m_Msg.AddRelatedBodyPart( 
									"file://" + sFull, 
									sSrc,
									CdoReferenceType.cdoRefTypeLocation,
									string.Empty,
									string.Empty 
								);
						}
						catch( Exception ex )
						{
							Trace.WriteLine( string.Format( "ERROR: AppendImg: failed to add image[{0}], err[{1}]", sFull, ex.Message ), _cat );
						}
					}
					m = m.NextMatch();
				}
			}
			catch( Exception ex )
			{
				Trace.WriteLine( string.Format( "ERROR: AppendImg: failed to enumerate images[{0}]", ex.Message ), _cat );
			}
		}

		//
		// true when sPath resolves to sBase or to a location below it
		//
		private static bool IsWithin( string sBase, string sPath )
		{
			try
			{
				// Trailing separators are trimmed so that "C:\a\" and "C:\a" compare equal. The
				// comparison adds a separator so that "C:\ab" is not taken as being inside "C:\a".
				string sRoot = Path.GetFullPath( sBase ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
				string sFull = Path.GetFullPath( sPath ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
				return( string.Equals( sFull, sRoot, StringComparison.OrdinalIgnoreCase ) ||
					sFull.StartsWith( sRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) );
			}
			catch( Exception )
			{
				// Any path that cannot be resolved counts as outside.
				return( false );
			}
		}

		//
		// append static attachments to the notification
		//
		private void AppendAttachments()
		{
			try
			{
				// prepare all attachment folder
				string sAttPath = Path.Combine( m_sTemplatePath, "Attachments" );
				// verify whether exists or not
				if( !Directory.Exists( sAttPath ) )
				{
					return;
				}
				DirectoryInfo dir = new DirectoryInfo( sAttPath );
				FileInfo[] afi = dir.GetFiles();
				foreach( FileInfo fi in afi )
				{ 
					try
					{
						// Every file in the Attachments folder is added. Each file gets its own
						// try, so one failure does not stop the others.
						m_Msg.AddAttachment( fi.FullName, string.Empty, string.Empty );
					}
					catch( Exception ex )
					{
						Trace.WriteLine( string.Format( "ERROR: AppendAttachments: failed to add attachment[{0}], err[{1}]", fi.FullName, ex.Message ), _cat );
					}
				}
			}
			catch( Exception ex )
			{
				Trace.WriteLine( string.Format( "ERROR: AppendAttachments: failed to enumerate static attachments[{0}]", ex.Message ), _cat );
			}
		}
	}
}
