/*
 * Lets the user pick an Access database file from a server-side tree of the local drives, as one
 * step of the database wizard hosted by an IDbHostPage. The host calls InitPage once, then
 * DisplayPage whenever the step is shown. Drives and directories get a placeholder child so they
 * can be expanded, and each expand fills one level from disk. Clicking a file copies its path into
 * the text box. PersistData writes that path into the host's Access archive and browse settings,
 * which ValidatePage then checks.
 */
namespace BradaTro.Web.Configuration.Databases
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using LANDETRO.WebComponents.aspnetTREE;
	using System.IO;
	using BradaTro.Dal;
	using TreeNode = LANDETRO.WebComponents.aspnetTREE.TreeNode;

	/// <summary>
	///		Summary description for AccessBrowse.
	/// </summary>
	public class AccessBrowse : System.Web.UI.UserControl, IDbWizardPage
	{
		protected System.Web.UI.WebControls.Label txtHeading;
		protected LANDETRO.WebComponents.aspnetTREE.TreeView tvFiles;
		protected System.Web.UI.WebControls.Label txtFile;
		protected System.Web.UI.WebControls.TextBox txtFileName;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		/// <summary>
		/// Set by InitPage, and every Config read and PersistData go through it, so InitPage must
		/// run before DisplayPage, ValidatePage or PersistData.
		/// </summary>
		private IDbHostPage hostPage;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
		}

		#region Web Form Designer generated code

		protected override void OnInit(EventArgs e)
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
			this.tvFiles.SelectedNodeChanged += new System.EventHandler(this.tvFiles_SelectedNodeChanged);
			this.tvFiles.TreeNodeExpanded += new System.EventHandler(this.tvFiles_TreeNodeExpanded);
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		public void InitPage(IDbHostPage host)
		{
			this.hostPage = host;
		}

		public void DisplayPage()
		{
			// The flag lives in view state, so the root and drive nodes are added only on the
			// first display; later requests rely on the tree restoring itself. Any exception is
			// swallowed and leaves the flag unset.
			if(ViewState["treeloaded"] == null)
			{
				try
				{
					string sThisMachine = StringsProvider1.GetString(tvFiles,"LocalMachine");
					// The root node gets an empty key, which the expand and select handlers use to
					// skip it.
					TreeNode tnRoot = tvFiles.AddNode(sThisMachine+" ("+System.Environment.MachineName+")","",false,"computer.gif");
					string[] arrRoot = Directory.GetLogicalDrives();
					foreach (string s in arrRoot)
					{
						PopulateDriveTree(tnRoot,s);
					}
					tnRoot.Expand();
					ViewState["treeloaded"] = "true";
				}
				catch
				{
				}
			}
			this.DataBind();	
		}

		public bool ValidatePage()
		{
			// Reads the path already persisted into the host's archive settings, not the text box.
			// It passes when the path is non-empty and its parent directory exists; the file
			// itself need not exist. Length is tested first, so an empty path fails before the
			// directory check.
			return (Config.File.Length>0)&&(System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(Config.File)));
		}

		public void PersistData()
		{
			AccessConfiguration dal = Config;
			// Config returns a freshly parsed copy, so the edited path only counts once it is
			// written back; archive and browse both receive the same file.
			dal.File = txtFileName.Text;
			hostPage.AccessConfigArchive = dal;
			hostPage.AccessConfigBrowse = dal;
		}

		protected AccessConfiguration Config
		{
			get
			{
				return (hostPage.AccessConfigArchive);
			}
		}

		//Populate this drive directory structure
		private void PopulateDriveTree(TreeNode tnParent,string strRoot)
		{
			string sDriveStr = StringsProvider1.GetString(tvFiles,"Drive");
			TreeNode n = tnParent.AddNode(sDriveStr+" "+strRoot,strRoot,false,"drive.gif");
			// The dummy child with key "." gives the drive an expander; expanding the node clears
			// it and adds the real entries.
			n.AddNode(".",".");
		}

		//Populate one level of directory subtree
		private void BuildBranch(TreeNode tnParent,string strDir)
		{
			try
			{
				// Lists files and directories one level deep; an unreadable directory throws, the
				// exception is swallowed, and the node is left with no children.
				string[] arrDirs = Directory.GetFileSystemEntries(strDir);
				FileInfo fiDir;
				TreeNode tnChild;

				//Populate children of the given node
				foreach(string strDirName in arrDirs)
				{
					fiDir = new FileInfo(strDirName);
				
					//If this is a sub-directory, add a node with the directory info
					//and an expander +
					if((fiDir.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
					{
						tnChild = tnParent.AddNode(fiDir.Name,fiDir.FullName);
						tnChild.AddNode(".",".");
					}
					//If it is a file, just add a node and a file icon
					else
					{
						tnParent.AddNode(fiDir.Name,fiDir.FullName,false,"file.gif");
					}
				}
			}
			catch
			{
			}
		}

		private void tvFiles_TreeNodeExpanded(object sender, System.EventArgs e)
		{
			TreeViewNodeClickEventArgs ee = (TreeViewNodeClickEventArgs)e;
			// Skips the root, whose key is empty; for any other node the placeholder or earlier
			// children are removed and one level is rebuilt from disk on every expand.
			if(ee.Node.Key!="")
			{
				ee.Node.Controls.Clear();
				BuildBranch(ee.Node,ee.Node.Key);
			}
			// The startup script scrolls the browser to the anchor named by the node's UniqueID so
			// the clicked node stays in view; both handlers use the same script key, so only one
			// such script is registered per request.
			string script = @"
			<SCRIPT language=""javascript"">
			window.navigate('#" + ee.Node.UniqueID+@"');
			</SCRIPT>";
			this.Page.RegisterStartupScript("treenavigate",script);			
		}

		private void tvFiles_SelectedNodeChanged(object sender, System.EventArgs e)
		{
			TreeViewNodeClickEventArgs ee = (TreeViewNodeClickEventArgs)e;
			if(ee.Node.Key!="")
			{
				FileInfo fiDir = new FileInfo(ee.Node.Key);
				// Directories are ignored, so only a file path ever lands in the text box.
				if((fiDir.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
				{
					txtFileName.Text = ee.Node.Key;
				}
			}
			string script = @"
			<SCRIPT language=""javascript"">
			window.navigate('#" + ee.Node.UniqueID+@"');
			</SCRIPT>";
			this.Page.RegisterStartupScript("treenavigate",script);			
		}
	}
}
