/*
 * Maps search clause types to user controls. The constructor deserializes SearchControls.xml into
 * an array of SearchControlDetails, each naming a control path and the clause types it handles.
 * The file is read from the SettingsDir app setting, or from the application base directory when
 * that setting is unset. LoadControl picks the first entry that lists the requested type, loads
 * that control into the given page and initializes it with the type, returning null on any miss or
 * failure.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Web.UI;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;

#endregion

namespace BradaTro.Web.Code
{
	public class SearchControlDetails
	{
		#region Properties

		public string ControlPath
		{
			get { return controlPath; }
			set { controlPath = value; }
		}

		/// <summary>
		/// Each array element is written and read as a Type element inside the SupportedTypes
		/// element.
		/// </summary>
		[ XmlArrayItem( ElementName = "Type" ) ]
		public string[] SupportedTypes
		{
			get { return supportedTypes; }
			set { supportedTypes = value; }
		}

		#endregion Properties

		#region Data members

		private string controlPath;
		private string[] supportedTypes;

		#endregion Data members
	}

	/// <summary>
	/// The root element name and namespace must match those in the settings file, or
	/// deserialization fails.
	/// </summary>
	[ XmlRoot( "SearchControlsSettings", Namespace = "http://www.landetro.com/bradatro", IsNullable = false ) ]
	public class SearchControls
	{
		#region Properties

		public SearchControlDetails[] Controls
		{
			get { return controls; }
			set { controls = value; }
		}

		#endregion Properties

		#region Data members

		private SearchControlDetails[] controls;

		#endregion Data memebers
	}

	public class ControlsHelper
	{
		#region Settings constants

		private const string settingsFile = "SearchControls.xml";

		#endregion Settings constants

		#region Logging constants

		private const string _cat = "ControlsHelper";

		#endregion Logging constants

		#region Data members

		private SearchControlDetails[] controls;

		#endregion Data members

		#region Constructors

		public ControlsHelper()
		{
			// load the settings file
			string baseDir = ConfigurationSettings.AppSettings[ "SettingsDir" ];
			if( baseDir == null )
			{
				baseDir = AppDomain.CurrentDomain.BaseDirectory;
			}

			string fileName = Path.Combine( baseDir, settingsFile );
			Trace.WriteLine( "Loading search controls from: " + fileName, _cat );

			// Errors from opening or parsing the file are not caught, so a missing or malformed
			// file makes the constructor throw.
			SearchControls controlsContainer = Load( fileName );

			this.controls = controlsContainer.Controls;

			Trace.WriteLine( "Loading ok. Controls: " + controls.Length, _cat );
		}

		#endregion Constructors

		#region Public methods

		public ISearchControl LoadControl( string clauseType, Page page )
		{
			Trace.WriteLine( "Loading control of type: " + clauseType, _cat );

			ISearchControl control = null;
			try
			{
				// find a control for this type
				SearchControlDetails controlDetails = null;
				// Entries are scanned in file order, and the first whose SupportedTypes contains
				// the type wins. Matching uses string equality, so the case must agree.
				foreach( SearchControlDetails controlDetail in controls )
				{
					bool found = false;
					foreach( string type in controlDetail.SupportedTypes )
					{
						if( type == clauseType )
						{
							found = true;
							break;
						}
					}

					if( found )
					{
						controlDetails = controlDetail;
						break;
					}
				}

				if( controlDetails == null )
				{
					Trace.WriteLine( "Warning: Control not found", _cat );
					return null;
				}

				Trace.WriteLine( "Control located: " + controlDetails.ControlPath + ", Loading", _cat );

				// load the control
				control = page.LoadControl( controlDetails.ControlPath ) as ISearchControl;
				// The as cast turns a control of the wrong type into null rather than an
				// exception.
				if( control == null )
				{
					Trace.WriteLine( "Warning: Control cannot be loaded (wrong type?)", _cat );
					return null;
				}

				// initialize it
				if( !control.Initialize( clauseType ) )
				{
					// When Initialize returns false, the loaded control is discarded and null is
					// returned.
					Trace.WriteLine( "Warning: Control failed to initialize", _cat );
					return null;
				}

				Trace.WriteLine( "Control loaded: " + control.DisplayName, _cat );
				return control;
			}
			catch( IOException e )
			{
				Trace.WriteLine( "Warning: IO exception: " + e.Message, _cat );
				return null;
			}
			catch( XmlException e )
			{
				Trace.WriteLine( "Warning: xml exception: " + e.Message, _cat );
				return null;
			}
			catch( Exception e )
			{
				// Any exception during lookup, load or initialization is traced and turned into
				// null, so callers only need to test the result.
				Trace.WriteLine( "Warning: generic exception: " + e.Message, _cat );
				return null;
			}
		}

		#endregion Public methods

		#region Private methods

		private static SearchControls Load( string path )
		{
			XmlSerializer ser = new XmlSerializer( typeof ( SearchControls ) );

			FileStream fs = null;
			SearchControls sc = null;
			try
			{
				// FileMode.Open requires the file to exist already.
				fs = new FileStream( path, FileMode.Open, FileAccess.Read );
				sc = ( SearchControls ) ser.Deserialize( fs );
			}
			finally
			{
				if( fs != null )
				{
					// The stream is closed in the finally block, so the file handle is released
					// even when deserialization throws.
					fs.Close();
				}
			}

			return sc;
		}

		private static void Save( string path, SearchControls sc )
		{
			XmlSerializer ser = new XmlSerializer( typeof ( SearchControls ) );
			TextWriter writer = null;

			try
			{
				writer = new StreamWriter( path );
				ser.Serialize( writer, sc );
			}
			finally
			{
				if( writer != null )
				{
					writer.Close();
				}
			}
		}

		#endregion Private methods
	}
}
