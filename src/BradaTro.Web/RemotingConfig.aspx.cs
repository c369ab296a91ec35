/*
 * Administrator page that shows and edits the host and port of the remoting client in
 * remoting.config in the application root. On first load it reads the first client url attribute
 * into the text boxes. The test button only opens a TCP connection to the entered address, while
 * the save button rewrites host and port in every client url and wellknown url in the file. All
 * file access runs while impersonating the requesting Windows user, and after a successful save
 * the page redirects to the url query value when it is an http address.
 */
using System;
using System.Net;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;

namespace BradaTro.Web
{
	public class RemotingConfig : System.Web.UI.Page
	{
		private const string _cat = "WebLoader";
		protected System.Web.UI.WebControls.TextBox txtHost;
		protected System.Web.UI.WebControls.Button butTest;
		protected System.Web.UI.WebControls.Button butSave;		
		protected System.Web.UI.WebControls.TextBox txtPort;		
		protected System.Web.UI.WebControls.Label txtError;
		protected System.Web.UI.WebControls.Label txtSuccess;


		private string config = "remoting.config";
		

		/// <summary>
		/// Returns false when the file cannot be read, has no client url attribute, or its url
		/// cannot be parsed; Page_Load then leaves the text boxes as they are.
		/// </summary>
		private bool ParseRemotingUrl(string configFile, out string host, out int port)
		{
			host = "";
			port = 0;
			try
			{
				WindowsImpersonationContext ic = null;
				try
				{
					ic = ((WindowsIdentity)this.User.Identity).Impersonate();

					XmlDocument xd = new XmlDocument();
					// With no resolver, external DTDs and entities referenced by the file are not
					// fetched.
					xd.XmlResolver = null;
					xd.Load(configFile);
					
					// This reads client/@url, while RemotingTest reads client/wellknown/@url;
					// saving rewrites both so they stay in step.
					XmlNodeList nodePath = xd.SelectNodes("//client/@url");

					if (nodePath.Count==0)					
						return false;											

					string connectionUrl = nodePath[0].Value;
					UriBuilder ub = new UriBuilder(connectionUrl);
					host = ub.Host;
					port = ub.Port;
				}
				finally
				{
					ic.Undo();
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		private bool SaveRemotingUrl(string configFile, string host, int port)
		{						
			try
			{
				WindowsImpersonationContext ic = null;
				try
				{
					ic = ((WindowsIdentity)this.User.Identity).Impersonate();

					XmlDocument xd = new XmlDocument();
					xd.XmlResolver = null;
					xd.Load(configFile);
					XmlNodeList nodePath = xd.SelectNodes("//client/wellknown/@url");

					foreach (XmlNode node in nodePath)
					{
						string connectionUrl = node.Value;
						UriBuilder ub = new UriBuilder(connectionUrl);					
						ub.Host = host;
						ub.Port = port;
						// ToString rebuilds the whole url, so scheme and path are kept and only
						// host and port change.
						node.Value = ub.ToString();
					}

					nodePath = xd.SelectNodes("//client/@url");

					foreach (XmlNode node in nodePath)
					{
						string connectionUrl = node.Value;
						UriBuilder ub = new UriBuilder(connectionUrl);					
						ub.Host = host;
						ub.Port = port;
						node.Value = ub.ToString();
					}

					xd.Save(configFile);
				}
				finally
				{
					ic.Undo();
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}			
		}

		/// <summary>
		/// Success only means that something accepted a TCP connection on that host and port; the
		/// connection is closed at once.
		/// </summary>
		private bool VerifyConnection(string host, int port)
		{
			TcpClient tc = null;
			
			try
			{
				tc = new TcpClient(host, port);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (tc!=null)
					tc.Close();
			}
		}

	
		private void Page_Load(object sender, System.EventArgs e)
		{
			WindowsPrincipal wp = this.User as WindowsPrincipal;
			// Users without a WindowsPrincipal and non-administrators get 401 and a message, and
			// Response.End stops the page here.
			if (wp == null || !wp.IsInRole(WindowsBuiltInRole.Administrator))
			{
				Response.StatusCode = (int)HttpStatusCode.Unauthorized;
				Response.Clear();
				Response.Write("Only Administrator can configure remoting");
				Response.End();
			}


			if (!this.Page.IsPostBack)
			{
				string host;
				int port;
				string configFile = Path.Combine(Request.PhysicalApplicationPath, config);
				if (ParseRemotingUrl(configFile, out host, out port))
				{
					txtHost.Text = host;
					txtPort.Text = port.ToString();
				}
			}
		}		

		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.butTest.Click += new System.EventHandler(this.butTest_Click);
			this.butSave.Click += new System.EventHandler(this.butSave_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void butTest_Click(object sender, System.EventArgs e)
		{			
			string host = txtHost.Text;
			// Int32.Parse throws on a blank or non-numeric port, and nothing here catches it.
			int port = Int32.Parse(txtPort.Text);

			if (!VerifyConnection(host, port))
			{
				txtError.Visible = true;
			}
			else
			{
				txtSuccess.Visible = true;
			};
		}

		private void butSave_Click(object sender, System.EventArgs e)
		{			
			string host = txtHost.Text;
			int port = Int32.Parse(txtPort.Text);
			string configFile = Path.Combine(Request.PhysicalApplicationPath, config);

			if (!SaveRemotingUrl(configFile, host, port))
			{
				txtError.Visible = true;
			}
			else
			{
				txtSuccess.Visible = true;


				//if url present - redirect back
				if (Request["url"]!=null)
				{
					UriBuilder ub = new UriBuilder(Request["url"]);
					// Only an http url is followed; any other scheme leaves the user on this page
					// with the success label shown.
					if (ub.Scheme == "http")
						Response.Redirect(Request["url"]);
				}
			};
		}
	}
}
