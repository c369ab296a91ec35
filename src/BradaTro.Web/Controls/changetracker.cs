namespace BradaTro.Web.Controls
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Collections; // Needed for ArrayList

	/// <summary>
	/// This custom web control invokes a client side routine that 
	/// chnages the label of controls marked dirty to the 
	/// string text value in label.
	/// </summary>
	[ToolboxData("<{0}:ChangeTracker runat=server></{0}:ChangeTracker>")]
	public class ChangeTracker : System.Web.UI.Control
	{

		/// <summary>
		/// set this to true if you want to show warning
		/// label on register
		/// </summary>
		protected bool dirty;

		/// <summary>
		/// IF false warning label not showen 
		/// </summary>
		protected bool active;
		/// <summary>
		/// The text to show in Warning label
		/// </summary>
		protected string text;
		/// <summary>
		/// The label (assume as array) of HTML labels
		/// used for waring label.
		/// </summary>
		protected string label;
		/// <summary>
		/// The list of controls we are tracking for chage them
		/// </summary>
		protected System.Collections.ArrayList list;


		/// <summary>
		/// default constructor it does nothing but assign Load
		/// event handler.
		/// </summary>
		public ChangeTracker()
		{
			// Fields are filled only in Control_Load, so before Load the getters return the field
			// defaults (isActive false, ControlsList null), not the view state values.
			this.Load += new System.EventHandler(this.Control_Load);
		}

		/// <summary>
		/// Invoked when page is loaded
		/// It will hoock us up to the view state.
		/// </summary>
		/// <param name="sender">The event source</param>
		/// <param name="e">The event arguments</param>
		private void Control_Load(object sender, System.EventArgs e)
		{
			// When nothing is stored yet, dirty defaults to false, active to true and the list to
			// empty, so Render's loop never sees a null list.
			dirty = ViewState["isDirty"] != null ? (bool)ViewState["isDirty"] : false;
			active = ViewState["isActive"] != null ? (bool)ViewState["isActive"] : true;
			label = (string)ViewState["ErrorLabel"];
			text = (string)ViewState["changesText"];
			list = ViewState["controlsList"] != null ? (ArrayList)ViewState["controlsList"] : new ArrayList();
		}

		/// <summary>
		/// Set this member if any coltrol has changed
		/// </summary>
		public bool isDirty
		{
			get
			{
				return dirty;
			}

			set
			{
				ViewState["isDirty"] = value;
				dirty = value;
			}
		}

		/// <summary>
		/// Use this if you do no wish to show warning label with isDirty
		/// </summary>
		public bool isActive
		{
			get
			{
				return active;
			}

			set
			{
				ViewState["isActive"] = value;
				active = value;
			}
		}

		/// <summary>
		/// the text to appear on label if any cotrol changes and
		/// isActive is set to true.
		/// </summary>
		public string ChangesText
		{
			get
			{
				return text;
			}

			set
			{
				ViewState["changesText"] = value;
				text = value;
			}
		}

		/// <summary>
		/// The html label used for warning message
		/// </summary>
		public string ErrorLabel
		{
			get
			{
				return label;
			}

			set
			{
				ViewState["ErrorLabel"] = value;
				label = value;
			}
		}

		/// <summary>
		/// The list of controls you wich to track
		/// </summary>
		public ArrayList ControlsList
		{
			get
			{
				return list;
			}

			// The list is kept in view state by reference. Items must be element name strings,
			// because Render casts each one to string.
			set
			{
				list = value;
				ViewState["controlsList"] = list;
			}
		}

		/// <summary>
		/// Render the control
		/// </summary>
		/// <param name="output">The HTML text stream</param>
		/// <remarks>
		/// If no label was assigned.
		/// Do nothing its up to user to supply label
		/// </remarks>
		protected override void Render(HtmlTextWriter output)
		{
			// Without a label nothing is written, not even the script functions, so no control is
			// tracked.
			if (label == null) return;
			if (text == null) text = "Click [Save changes] to confirm changes";
			string javaProcs =
			@"
			<SCRIPT language=""javascript"">
			function MakeDirty()
			{	
				" + label + ".style.visibility='visible';\r\n\t\t\t\t"
				+ "//" + label + ".innerHTML='" + text + @"';
				return true;
			}
			function OnChangeSetupArray(changesarray)
			{
				for(var cb=0;cb<changesarray.length;cb++)
					changesarray[cb].onchange=MakeDirty;
			}
			</SCRIPT>";
			// The functions are written where the control sits, ahead of the startup scripts that
			// call them.
			output.Write(javaProcs); // define functions
			// Each name takes the first element with that name attribute. An item that is not a
			// string throws InvalidCastException here.
			foreach (string o in list)
			{
				//Add all changes controls to client array
				//Note Javascript object typecan be different as this arry is untyped
				this.Page.RegisterArrayDeclaration("changesarray", "document.getElementsByName('" + o + "')(0)");
			}
			// Change handlers are bound only when something is tracked and the tracker is active.
			// MakeDirty is still defined, so a forced dirty state below works even when inactive.
			if (list.Count > 0 && active) //bind on chanage events
			{
				javaProcs = @"
				<SCRIPT language=""javascript"">
				OnChangeSetupArray(changesarray)
				</SCRIPT>";
				this.Page.RegisterStartupScript("onchangesetup", javaProcs);
			}
			// A dirty state set on the server shows the label on load, whatever isActive says.
			if (isDirty) //force label  dirty
			{
				javaProcs = @"
				<SCRIPT language=""javascript"">
				MakeDirty();
				</SCRIPT>";
				this.Page.RegisterStartupScript("forcechange", javaProcs);
			}
		}

	}
}
