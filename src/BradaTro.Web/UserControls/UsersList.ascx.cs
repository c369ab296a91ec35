/*
 * A user picker built on a RadComboBox that loads its items on demand. PopulateIdentities builds a
 * sorted identity list from AdaHelper. Full-access users get every account plus an all-users entry
 * with Guid "*". Others get themselves, their subordinates and an all-subordinates entry with Guid
 * "%". The chosen Guid is kept in view state and SelectedUser maps it back to an identity.
 * GetSelectedTokens and GetAllTokens turn the choice into AdaToken arrays, setting isFAToken when
 * a single full-access token covers everyone. Data binding selects the signed-in user, and picking
 * an item raises UserChanged.
 */
using System;
using System.Security;
using System.ComponentModel;
using System.Collections;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Data;
using BradaTro.Ada.Security;
using LANDETRO.Common.Web.Localization;
using BradaTro.Web.Code;
using Telerik.WebControls;

namespace BradaTro.Web.UserControls
{
	/// <summary>
	///		Summary description for userslist.
	/// </summary>
	public class UsersList : System.Web.UI.UserControl
	{
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected Telerik.WebControls.RadComboBox comboUsers;
		protected BradaTro.Ada.Security.AdaIdentity[] userIdentities;
		public event EventHandler UserChanged;
		public int Width
		{
			get
			{
				if(this.ViewState["Width"]==null) 
				{
					return 100;
				}
				return int.Parse(this.ViewState["Width"].ToString());
			}
			set
			{
				this.ViewState["Width"] = value;		
			}
		}
		/// <summary>
		/// Affects full-access users only: PopulateIdentities then lists just the current user.
		/// </summary>
		public bool ReducedVersion
		{
			get 
			{
				if(this.ViewState["reduced"]==null) 
				{
					return false;
				}
				return bool.Parse(this.ViewState["reduced"].ToString());
			}
			set
			{
				this.ViewState["reduced"]= value;
			}
		}
		public AdaIdentity SelectedUser
		{
			set
			{
				if(userIdentities==null) 
				{
					PopulateIdentities();
				}
				// If no identity has the given Guid, pos stays 0 and the first identity in sorted
				// order is selected instead.
				int pos=0;
				for(int i=0;i<userIdentities.Length;i++)
				{
					if(userIdentities[i].Guid ==value.Guid)
					{
						pos = i;
						break;
					}
				}
				ViewState["SelectedUser"] = userIdentities[pos].Guid;
				// The "*" and "%" entries show their name alone, and real users show "DisplayName
				// (Name)".
				if(userIdentities[pos].Guid!="*" && userIdentities[pos].Guid!="%")
				{
					// Apostrophes become &rsquo; so the text does not break the combo's
					// client-side markup.
					comboUsers.Text = string.Format("{0} ({1})",userIdentities[pos].DisplayName,userIdentities[pos].Name).Replace("'","&rsquo;");										
				}
				else 
				{
					comboUsers.Text = userIdentities[pos].Name;
				}
				comboUsers.Value = userIdentities[pos].Guid;
			}
			get
			{
				// With nothing stored, the first identity in sorted order is returned.
				if(this.ViewState["SelectedUser"]==null)
				{					
					if(userIdentities==null) 
					{
						PopulateIdentities();
					}
					return userIdentities[0];
				}
				else
				{
					string uid = ViewState["SelectedUser"].ToString();
					if(userIdentities==null) 
					{
						PopulateIdentities();
					}
					foreach(AdaIdentity id in userIdentities)
					{
						if(id.Guid == uid)
						{
							return id;
						}
					}
					// A stored Guid that is no longer in the list yields null.
					return null;
				}
			}
		}

		public AdaToken[] GetSelectedTokens(out bool isFAToken)
		{
			isFAToken=false;
			AdaToken[] tokens=null;

			// "*" gives one full-access token with isFAToken true. "%" gives the token of every
			// listed identity except the "%" entry, so the current user and all subordinates. Any
			// other Guid gives one user's token.
			switch(SelectedUser.Guid)
			{
				case "*":
					{
						isFAToken = true;
						tokens = new AdaToken[]{GetFAToken()};
						break;
					}
				case "%":
					{
						ArrayList res = new ArrayList();;
						// userIdentities is already filled here, because evaluating SelectedUser
						// for the switch populates it.
						foreach(AdaIdentity i in this.userIdentities)
						{
							if(i.Guid!="%")
							{
								res.Add(i.Token);
							}
						}
						tokens = (AdaToken[])res.ToArray(typeof(AdaToken));
						break;
					}
				default:
					{
						// A full-access viewer takes the token from a principal built for the
						// selected identity, not from the identity's own Token.
						if(AdaHelper.IsFullAccess)
						{
							AdaHelper helper = new AdaHelper(Context);
							AdaPrincipal principal = helper.GetCustomPrincipal(SelectedUser);
							tokens = new AdaToken[]{(principal.Identity as AdaIdentity).Token};
						}
						else
						{							
							tokens = new AdaToken[]{SelectedUser.Token};	
						}
						
						break;
					}
			}
			
			return tokens;
		}

		public AdaToken GetFAToken()
		{			
			
			if(AdaHelper.IsFullAccess)
			{
				AdaHelper helper = new AdaHelper(Context);
				return helper.FullAccessToken;
			}
			else
			{
				// Without full access the result is the token made from -1L.
				return (AdaToken)(-1L);
			}
		}

		public AdaToken[] GetAllTokens(out bool isFAToken)
		{
			isFAToken = false;
			AdaToken[] tokens = null; 			
			// Full access returns only the full-access token. Otherwise every listed token is
			// returned except that of the "%" entry.
			if(AdaHelper.IsFullAccess)
			{
				isFAToken = true;
				tokens = new AdaToken[]{GetFAToken()};								
			}
			else
			{				
				if(userIdentities==null) 
				{
					PopulateIdentities();
				}
				ArrayList res = new ArrayList();
				foreach(AdaIdentity i in userIdentities)
				{
					if(i.Guid!="%")
					{
						res.Add(i.Token);
					}
				}
				tokens = (AdaToken[])res.ToArray(typeof(AdaToken));
			}

			return tokens;
		}

		public AdaIdentity GetUserByToken(AdaToken token)
		{
			AdaIdentity userId=null;
			if(userIdentities==null) 
			{
				PopulateIdentities();
			}
			foreach(AdaIdentity u in userIdentities)
			{
				// Returns the first identity with an equal token, or null if none matches.
				if(u.Token==token)
				{
					userId = u;
					break;
				}
			}
			return userId;
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		protected override  void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{    
			this.comboUsers.ItemsRequested += new Telerik.WebControls.RadComboBoxItemsRequestedEventHandler(this.comboUsers_ItemsRequested);
			this.comboUsers.SelectedIndexChanged += new Telerik.WebControls.RadComboBoxSelectedIndexChangedEventHandler(this.comboUsers_SelectedIndexChanged);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);
			this.DataBinding += new System.EventHandler(this.UsersList_DataBinding);

		}	
		
		/// <summary>
		/// Rebuilt on every call. Example: a user with three subordinates gets five entries before
		/// sorting: "%", the user and the three subordinates.
		/// </summary>
		private void PopulateIdentities()
		{
			if(AdaHelper.IsFullAccess)
			{
				if(this.ReducedVersion)
				{
					this.userIdentities = new AdaIdentity[]{AdaHelper.CurrentUser.Identity as AdaIdentity};
				}
				else
				{
					AdaHelper helper = new AdaHelper(Context);
					AdaIdentity[] identities = helper.GetAccounts();
					
					string all = StringsProvider1.GetString(comboUsers,"AllUsers");

					// One extra slot for the "*" entry, named with the localized AllUsers text.
					userIdentities = new AdaIdentity[identities.Length+1];
					userIdentities[0] = new AdaIdentity(all,"","*","");
					identities.CopyTo(userIdentities,1);
				}
			}
			else
			{
				AdaIdentity[] identities = AdaHelper.CurrentUser.GetSubordinates();
				// With no subordinates the list is just the current user, with no "%" entry.
				if(identities==null || identities.Length==0) 
				{
					this.userIdentities = new AdaIdentity[]{AdaHelper.CurrentUser.Identity as AdaIdentity};
				}
				else
				{
					string all = StringsProvider1.GetString(comboUsers,"AllSubordinates");
				
					userIdentities = new AdaIdentity[identities.Length+2];					
					userIdentities[0] = new AdaIdentity(all,"","%","");
					userIdentities[1]=AdaHelper.CurrentUser.Identity as AdaIdentity;	
					identities.CopyTo(userIdentities,2);								
				}
				
			}
			// After sorting, index 0 is whatever UsersComparer puts first; the fallbacks in
			// SelectedUser rely on that index.
			Array.Sort(userIdentities,new UsersComparer());
		}

		private void UsersList_DataBinding(object sender, System.EventArgs e)
		{		
			// Each data binding resets the selection to the signed-in user.
			SelectedUser = AdaHelper.CurrentUser.Identity as AdaIdentity;	
			comboUsers.LoadingMessage = StringsProvider1.GetString(comboUsers,"Loading");
		}

		private void OnUserChanged()
		{
			if(UserChanged!=null)
			{
				UserChanged(this,new EventArgs());
			}
		}

		private void comboUsers_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
		{	
			comboUsers.Items.Clear();
			try
			{
				string all = StringsProvider1.GetString(comboUsers,"AllUsers");			
				string allSub = StringsProvider1.GetString(comboUsers,"AllSubordinates");			

				// Filtering applies only to typed text. Empty text, text containing "(" (as in a
				// picked "DisplayName (Name)"), and the two all-entry names list everything.
				bool performTextQuery = (e.Text.Length>0 && e.Text.IndexOf('(')<0 && e.Text!=all && e.Text!=allSub);
				PopulateIdentities();
				ArrayList comboItems = new ArrayList();
	
				foreach(AdaIdentity id in userIdentities)
				{
					string s = "";
					RadComboBoxItem rid = new RadComboBoxItem();
					if(id.Guid!="*" && id.Guid!="%")
					{
						s = string.Format("{0} ({1})",id.DisplayName,id.Name);												
					}
					else
					{
						s = id.Name;	
					}
					// The shown text and the "ft" attribute get different escaping. The attribute
					// doubles backslashes and turns apostrophes into &rsquo;.
					rid.Text = s.Replace("\\","\\ ").Replace("\\","\\ ");
					rid.CustomAttributes["ft"] = s.Replace("\\","\\\\").Replace("'","&rsquo;");
					rid.Value = id.Guid;

					// Matching is a case-insensitive prefix test on the shown text.
					if(!performTextQuery || rid.Text.ToLower().IndexOf(e.Text.ToLower()) == 0)
					{
						comboItems.Add(rid);
					}
				
				}

				// Items are sent in batches of 50 starting at e.NumberOfItems. For example, with
				// 120 matches and a start of 100, items 100 to 119 are added and endIndex becomes
				// 120.
				int numberOfItems = 50;
				int startIndex = e.NumberOfItems;
				int endIndex = startIndex + numberOfItems;
				if (endIndex > comboItems.Count)
					endIndex = comboItems.Count;

				for (int i = startIndex; i < (endIndex); i++)
				{
					RadComboBoxItem item = comboItems[i] as RadComboBoxItem;
					comboUsers.Items.Add(item);
				}
				if(comboItems.Count >0)
				{
					// FORMAT gets the index reached so far and the total number of matches.
					e.Message = string.Format(StringsProvider1.GetString(comboUsers,"FORMAT"), endIndex, comboItems.Count);
				}
				else
				{
					e.Message = StringsProvider1.GetString(comboUsers,"NoMatch");
					
				}
			}
			catch
			{
				e.Message = StringsProvider1.GetString(comboUsers,"NoMatch");
			}
		}

		private void comboUsers_SelectedIndexChanged(object o, 
			RadComboBoxSelectedIndexChangedEventArgs e)
		{
			// The combo's value is the identity Guid, stored so SelectedUser can resolve it on
			// later requests.
			ViewState["SelectedUser"] = comboUsers.Value;
			OnUserChanged();
		}
	}
}
