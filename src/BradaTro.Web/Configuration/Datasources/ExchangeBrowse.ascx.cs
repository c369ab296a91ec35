/*
 * Shows the Exchange locations returned by AdaHelper as a wizard step, with one radio button per
 * grid row, and writes the chosen one into the host page's shared configuration. InitPage must run
 * first, because it stores the host and creates the AdaHelper that BuildLocationsList needs.
 * BuildLocationsList fetches the locations once per control instance and caches both the raw array
 * and a list with repeated ADSPath values removed. The protected helpers index into that list by
 * grid row. PersistData maps the checked row back to a location and fills SourceConfig,
 * ExOleDbConfig, IsExchangeTypeLocal and ExtraInfo for later steps such as DSConfig.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using BradaTro.Web.Code;
using BradaTro.Ada;
using LANDETRO.Common.Web.Localization;
using BradaTro.Ada.Services;
using BradaTro.Ada.Elements;


namespace BradaTro.Web.Configuration.Datasources
{
	/// <summary>
	/// Summary description for ExchangeBrowse.
	/// </summary>
	public class ExchangeBrowse : System.Web.UI.UserControl, IDSWizardPage
	{
		private const string _cat = "WebConfiguration";

		protected System.Web.UI.WebControls.Label txtHeading;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;

		IDSHostPage hostPage;

		private AdaHelper				ada;
		/// <summary>
		/// Holds one entry per distinct ADSPath, built from storesList. Grid row indexes and the id
		/// arguments of the helpers are positions in this list, so it must keep the order used to
		/// bind lstSources.
		/// </summary>
		private ArrayList				locationsList;
		internal class InternalLocation
		{
			public string				ADSPath;
			public string				Name;
			public ExLocationType		Type;
			public bool					IsLocal;
			public string				Server;

			/// <summary>
			/// Two locations are equal when their ADSPath values match under a case-sensitive
			/// comparison. ArrayList.Contains relies on this to drop duplicates in
			/// BuildLocationsList.
			/// </summary>
			public override bool Equals(object obj)
			{
				InternalLocation loc = obj as InternalLocation;
				return ( String.Compare( ADSPath, loc.ADSPath, false ) == 0 );
			}

			public override int GetHashCode()
			{
				return base.GetHashCode ();
			}
		}

		/// <summary>
		/// Raw result of GetExchangeLocations, kept because several entries can share one ADSPath.
		/// GetStores scans it to collect every store name of a location.
		/// </summary>
		BradaTro.Ada.Services.AdaExchangeLocation[]	storesList;

		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.DataGrid lstSources;
		protected System.Web.UI.WebControls.DataList dlStores;
		protected System.Web.UI.WebControls.Label	txtNotes;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region IDSWizardPage Members

		/// <summary>
		/// Called to provide necessary host data
		/// </summary>
		public void InitPage( IDSHostPage host )
		{
			hostPage = host;
			// Takes the request Context, so it is created here. BuildLocationsList depends on it,
			// which means InitPage has to run before DisplayPage or PersistData.
			ada = new AdaHelper( Context );
		}

		/// <summary>
		/// Called to allow page to display itself
		/// </summary>
		public void DisplayPage()
		{
			BuildLocationsList();
			lstSources.DataSource = locationsList;
			DataBind();
		}

		/// <summary>
		/// Validate the page
		/// </summary>
		public bool ValidatePage()
		{
			// Passes only after PersistData has put a non-empty ADSPath into DatasourceName. When
			// no row was checked, PersistData empties the name, so this returns false and the user
			// stays on this step.
			return 	(
						( hostPage.SourceConfig.DatasourceName != null ) &&
						( hostPage.SourceConfig.DatasourceName.Length > 0 )
					);
		}

		/// <summary>
		/// Ask to save data
		/// </summary>
		public void PersistData()
		{
			// Fills the cache again if this instance has not built it yet, so that the checked
			// grid row can be mapped back to a location.
			BuildLocationsList();

			// find the selected source
			InternalLocation newLocation = null;
			foreach ( DataGridItem item in lstSources.Items )
			{
				RadioButton rb = item.FindControl( "rbSelect" ) as RadioButton;
				// Hidden radio buttons are ignored. The ItemIndex check keeps a grid row from
				// indexing past the end of the list.
				if ( rb != null && rb.Checked && rb.Visible )
				{
					if ( item.ItemIndex < locationsList.Count )
					{
						newLocation = (InternalLocation) locationsList[item.ItemIndex];
						break;
					}
				}
			}

			if ( newLocation != null )
			{
				BradaTro.CS.Location cLoc = new BradaTro.CS.Location();
				cLoc.DatasourceName = newLocation.ADSPath;
				// Local locations are stored as File and remote ones as Imap. DSConfig reads
				// IsExchangeTypeLocal to enable its direct option, and reads ExtraInfo Server to
				// prefill the IMAP server.
				cLoc.Type = newLocation.IsLocal ? BradaTro.CS.LocationType.File : BradaTro.CS.LocationType.Imap;
				cLoc.SourceType = newLocation.Type == ExLocationType.PUBLIC_FOLDER ? BradaTro.CS.LocationSourceType.PublicFolder : BradaTro.CS.LocationSourceType.Mailbox;
				hostPage.SourceConfig = cLoc;

				BradaTro.DS.ExOleDbLocation cExLoc = new BradaTro.DS.ExOleDbLocation();
				cExLoc.Mailbox = newLocation.Name;
				hostPage.ExOleDbConfig = cExLoc;

				hostPage.IsExchangeTypeLocal = newLocation.IsLocal;

				hostPage.ExtraInfo["Mailbox"] = newLocation.Name;
				hostPage.ExtraInfo["Server"] = newLocation.Server;
			}
			else
			{
				hostPage.SourceConfig.DatasourceName = String.Empty;
			}
		}

		#endregion

		private void BuildLocationsList()
		{
			// Both fields are checked, so the cache is filled again if either one is missing.
			if ( locationsList == null || storesList == null )
			{
				// Gather the MEs
				storesList = ada.GetExchangeLocations();

				locationsList = new ArrayList();

				foreach ( BradaTro.Ada.Services.AdaExchangeLocation me in storesList )
				{
					InternalLocation loc = new InternalLocation();
					loc.ADSPath = me.ADSPath;
					loc.Name = me.Email;
					loc.Type = me.Type;
					loc.IsLocal = me.IsLocal;
					loc.Server = me.Server;

					if ( !locationsList.Contains( loc ) )
					{
						locationsList.Add( loc );
					}
				}
			}
		}


		protected int SelectedSource
		{
			get
			{
				// Gather the MEs
				BuildLocationsList();

				// Returns the row whose ADSPath equals the saved DatasourceName under a
				// case-sensitive comparison. Returns -1 when nothing matches, such as when no
				// source has been saved yet.
				for ( int i = 0; i < locationsList.Count; i++ )
				{
					if ( String.Compare( ((InternalLocation)locationsList[i]).ADSPath, 
											hostPage.SourceConfig.DatasourceName, false ) == 0 )
						return i;
				}

				return -1;
			}
		}

		/// <summary>
		/// Get the name of the given location
		/// </summary>
		protected string ResolveLocationName( int id )
		{
			// Gather the MEs
			BuildLocationsList();

			if ( id < locationsList.Count )
			{
				return ((InternalLocation)locationsList[id]).Name ;
			}

			return "";
		}

		/// <summary>
		/// Get the icon type of the given location
		/// </summary>
		protected string ResolveTypeIcon( int id )
		{
			// Gather the sources
			BuildLocationsList();

			if ( id <locationsList.Count )
			{
				InternalLocation loc = locationsList[id] as InternalLocation;
				// Entries with no email name or no ADSPath get "na", and unsupported types get
				// "ns". Otherwise the result is the enum name of the type, for example MAILBOX.
				if ( loc.Name == null || loc.Name.Length == 0 ||
					loc.ADSPath == null || loc.ADSPath.Length == 0 )
					return "na";

				if ( !IsSupported( id ) )
					return "ns";

				return loc.Type.ToString();
			}

			return "na";
		}

		/// <summary>
		/// Get the server description of the given location
		/// </summary>
		protected string ResolveServer( int id )
		{
			// Gather the sources
			BuildLocationsList();

			if ( id <locationsList.Count )
			{
				InternalLocation loc = locationsList[id] as InternalLocation;
				if ( loc.Name == null || loc.Name.Length == 0 ||
					loc.ADSPath == null || loc.ADSPath.Length == 0 )
				{
					return StringsProvider1.GetString( lstSources, "Server.NA" );
				}

				// Local mailboxes, remote mailboxes and public folders each get their own
				// localized label, looked up under lstSources. Any other type is labelled as not
				// supported.
				switch ( loc.Type )
				{
					case ExLocationType.MAILBOX:
						if ( loc.IsLocal )
							return StringsProvider1.GetString( lstSources, "Server.Local" );

						return StringsProvider1.GetString( lstSources, "Server.Remote" );

					case ExLocationType.PUBLIC_FOLDER:
						return StringsProvider1.GetString( lstSources, "Server.PF" );

					default:
						return StringsProvider1.GetString( lstSources, "Server.NotSupported" );

				}
			}

			return "";
		}

		/// <summary>
		/// Whether the given location is supported
		/// </summary>
		protected bool IsSupported( int id )
		{
			// Gather the sources
			BuildLocationsList();

			if ( id <locationsList.Count )
			{
				InternalLocation loc = locationsList[id] as InternalLocation;
				if ( loc.Name == null || loc.Name.Length == 0 ||
					loc.ADSPath == null || loc.ADSPath.Length == 0 )
					return false;

				if ( loc.ADSPath == null || loc.ADSPath.Length == 0 )
				{
					return false;
				}

				// Only mailboxes and public folders can be selected.
				switch ( loc.Type )
				{
					case ExLocationType.MAILBOX:
						return true;

					case ExLocationType.PUBLIC_FOLDER:
						return true;

					default:
						return false;
				}
			}

			return false;
		}

		protected StringCollection GetStores( int id )
		{
			// Gather the sources
			BuildLocationsList();

			StringCollection list = new StringCollection();

			if ( id < locationsList.Count )
			{
				string strADSPath = ((InternalLocation)locationsList[id]).ADSPath;

				// Collects StoreName from every raw entry with the same ADSPath. A location merged
				// from three entries therefore yields three names, and an out-of-range id yields
				// an empty collection.
				for ( int i = 0; i < storesList.Length; i++ )
				{
					if ( String.Compare( storesList[i].ADSPath, strADSPath, false ) == 0 )
					{
						list.Add( storesList[i].StoreName );
					}
				}
			}

			return list;

		}

	}
}
