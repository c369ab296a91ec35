/*
 * Drives a six-step wizard that upgrades one SQL Server database into another: a welcome page, the
 * server and login, the source database, the target database, a verification and the run itself.
 * The tab strip is hidden, so pages change only through SetTab. SetTab selects the page, sets the
 * buttons, bolds the current step in the left pane through SetPath, and on the last two steps
 * starts VerifyDBUpgrade or MigrateDB on a new thread. Those threads drive a CDBUpgrade object
 * whose progress events come back through Event_DBMessageUpdate, and RunOnFormThread posts that
 * work to the form's thread. When the form starts closing, the Closing handler sets bClosing under
 * m_closingLock so that work posted through RunOnFormThread is dropped, saves the settings, stops
 * a started upgrade and deletes leftover files.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;

using System.Data;
using System.Data.SqlClient;

using System.Windows.Forms;

using BradaTroUpgrade.Classes;
using BradaTroUpgrade.Components;

namespace BradaTroUpgrade.Forms {
    public class FrmMain : System.Windows.Forms.Form {
        /// <summary>
        /// Each value names which of Back and Next end up enabled. SetTab and the button checks
        /// pick one per page, and the verification and migration threads post theirs through
        /// RunOnFormThread.
        /// </summary>
        private enum NavigationButtons { BACK, NEXT, BOTH, NONE, DISABLE };

        private System.Windows.Forms.Panel m_pLeftPane;
        private System.Windows.Forms.Panel m_pBottomPane;
        private System.Windows.Forms.Panel m_pInner;
        private System.Windows.Forms.Button m_btnBack;
        private System.Windows.Forms.Button m_btnNext;
        private System.Windows.Forms.Button m_btnCancel;

        private System.Windows.Forms.TabControl m_tabControl;
        private System.Windows.Forms.FolderBrowserDialog m_FolderBrowseDialog;
        /// <summary>
        /// Holds the delegate registered with the current m_DBUpgrade; VerifyDBUpgrade replaces
        /// both together.
        /// </summary>
        private CDBUpgrade.ProgressEventHandler m_DBProgressEventHandler;
        private System.Windows.Forms.Label m_lMA3Config;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.ComboBox m_cmbMA2DB;
        private System.Windows.Forms.Label m_lMA2DB;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.RichTextBox m_rtbDBVerification;
        private System.Windows.Forms.Label label15;
        /// <summary>
        /// Null until the first verification runs. MigrateDB, the progress handler and the Closing
        /// handler use the object built by the latest verification.
        /// </summary>
        private CDBUpgrade m_DBUpgrade;
        private System.Windows.Forms.Label m_lDownload;
        private System.Windows.Forms.Label m_lUpload;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.ProgressBar m_pbDownload;
        private System.Windows.Forms.ProgressBar m_pbUpload;
        private System.Windows.Forms.Label m_lWait;
        private System.Windows.Forms.Label m_lFailed;
        private System.Windows.Forms.TabPage tabPage7;
        private System.Windows.Forms.TabPage tabPage6;
        private System.Windows.Forms.TabPage tabPage11;
        private System.Windows.Forms.TabPage tabPage5;
        private System.Windows.Forms.TabPage tabPage10;
        private System.Windows.Forms.Label m_label1;
        private System.Windows.Forms.Label m_label2;
        private System.Windows.Forms.Label m_label3;
        private System.Windows.Forms.Label m_label4;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TabPage tabPage9;
        private BradaTroUpgrade.Components.ServerComboBox m_cmbSQLServer;
        private System.Windows.Forms.Label m_lMA2Server;
        private System.Windows.Forms.Label m_lMA2Config;
        private System.Windows.Forms.GroupBox m_gbSQLAuthentication;
        private System.Windows.Forms.TextBox m_tbPassword;
        private System.Windows.Forms.TextBox m_tbUserID;
        private System.Windows.Forms.Label m_lPassword;
        private System.Windows.Forms.Label m_lLoginID;
        private System.Windows.Forms.RadioButton m_rbSQLLogin;
        private System.Windows.Forms.RadioButton m_rbWindowsLogin;
        private System.Windows.Forms.Label m_lMA3DBName;
        private System.Windows.Forms.ComboBox m_cmbMA3DB;
        private System.Windows.Forms.Label m_label5;
        private System.Windows.Forms.Label m_label6;
        private System.Windows.Forms.Label m_lMA3OneDB;
        private System.Windows.Forms.Label m_lFoundEmails;
        private System.ComponentModel.Container components = null;

        private System.Windows.Forms.Label m_lVerifyNextButton;

        /// <summary>
        /// Set by MigrateDB once an upgrade object exists and not cleared again in this form, so
        /// the Closing handler calls Stop after any run that was started.
        /// </summary>
        private bool bUpgrading  = false;
        // Set under m_closingLock once the form starts closing; from then on nothing of the
        // wizard's own threads reaches the controls.
        private bool bClosing    = false;
        /// <summary>
        /// Makes the bClosing check and the BeginInvoke in RunOnFormThread a single step against
        /// the Closing handler setting the flag, so no work is posted after closing has begun.
        /// </summary>
        private object m_closingLock = new object();
        /// <summary>
        /// Loaded in the constructor, copied into the controls by the Load handler and written out
        /// by the Closing handler.
        /// </summary>
        private CConfig m_config = null;

        public FrmMain() {
            InitializeComponent();
            //combo box of local sql servers
            m_cmbSQLServer.Items.Insert(0, "(local)");
            // The inserted entry becomes item 0 and is selected here; the Load handler later
            // overwrites the text with the saved server name.
            m_cmbSQLServer.SelectedIndex  = 0;
            m_cmbSQLServer.Text           = (String)m_cmbSQLServer.Items[m_cmbSQLServer.SelectedIndex];

            //load settings from database
            m_config = new CConfig();

            // Shifting the tab control up by 24 pixels pushes the flat tab buttons out of view, so
            // pages change only through SetTab from Back and Next.
            m_tabControl.Location = new Point(0,-24);
        }

        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Builds the layout: the left pane of six step labels, the bottom pane with Back, Next and
        /// Cancel, and the tab control with the six wizard pages. Pages are added in the order 9,
        /// 11, 10, 5, 6, 7, so the code selects them by reference and never by position. The server
        /// combo runs the same button check on typing and on selection, both radio buttons share
        /// one handler, and each database combo reloads its list on DropDown.
        /// </summary>
        private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FrmMain));
            this.m_pLeftPane = new System.Windows.Forms.Panel();
            this.m_label6 = new System.Windows.Forms.Label();
            this.m_label5 = new System.Windows.Forms.Label();
            this.m_label4 = new System.Windows.Forms.Label();
            this.m_label3 = new System.Windows.Forms.Label();
            this.m_label2 = new System.Windows.Forms.Label();
            this.m_label1 = new System.Windows.Forms.Label();
            this.m_pBottomPane = new System.Windows.Forms.Panel();
            this.m_btnCancel = new System.Windows.Forms.Button();
            this.m_btnNext = new System.Windows.Forms.Button();
            this.m_btnBack = new System.Windows.Forms.Button();
            this.m_pInner = new System.Windows.Forms.Panel();
            this.m_tabControl = new System.Windows.Forms.TabControl();
            this.tabPage9 = new System.Windows.Forms.TabPage();
            this.m_lMA3OneDB = new System.Windows.Forms.Label();
            this.m_cmbMA3DB = new System.Windows.Forms.ComboBox();
            this.m_lMA3DBName = new System.Windows.Forms.Label();
            this.tabPage11 = new System.Windows.Forms.TabPage();
            this.m_lFoundEmails = new System.Windows.Forms.Label();
            this.m_lFailed = new System.Windows.Forms.Label();
            this.m_lWait = new System.Windows.Forms.Label();
            this.m_pbUpload = new System.Windows.Forms.ProgressBar();
            this.m_pbDownload = new System.Windows.Forms.ProgressBar();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.m_lUpload = new System.Windows.Forms.Label();
            this.m_lDownload = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.tabPage10 = new System.Windows.Forms.TabPage();
            this.m_lVerifyNextButton = new System.Windows.Forms.Label();
            this.m_rtbDBVerification = new System.Windows.Forms.RichTextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.tabPage6 = new System.Windows.Forms.TabPage();
            this.m_cmbSQLServer = new BradaTroUpgrade.Components.ServerComboBox();
            this.m_lMA2Server = new System.Windows.Forms.Label();
            this.m_lMA2Config = new System.Windows.Forms.Label();
            this.m_gbSQLAuthentication = new System.Windows.Forms.GroupBox();
            this.m_tbPassword = new System.Windows.Forms.TextBox();
            this.m_tbUserID = new System.Windows.Forms.TextBox();
            this.m_lPassword = new System.Windows.Forms.Label();
            this.m_lLoginID = new System.Windows.Forms.Label();
            this.m_rbSQLLogin = new System.Windows.Forms.RadioButton();
            this.m_rbWindowsLogin = new System.Windows.Forms.RadioButton();
            this.tabPage7 = new System.Windows.Forms.TabPage();
            this.label11 = new System.Windows.Forms.Label();
            this.m_cmbMA2DB = new System.Windows.Forms.ComboBox();
            this.m_lMA2DB = new System.Windows.Forms.Label();
            this.m_lMA3Config = new System.Windows.Forms.Label();
            this.m_FolderBrowseDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.m_pLeftPane.SuspendLayout();
            this.m_pBottomPane.SuspendLayout();
            this.m_pInner.SuspendLayout();
            this.m_tabControl.SuspendLayout();
            this.tabPage9.SuspendLayout();
            this.tabPage11.SuspendLayout();
            this.tabPage10.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.tabPage6.SuspendLayout();
            this.m_gbSQLAuthentication.SuspendLayout();
            this.tabPage7.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_pLeftPane
            // 
            this.m_pLeftPane.BackColor = System.Drawing.Color.Navy;
            this.m_pLeftPane.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_pLeftPane.BackgroundImage")));
            this.m_pLeftPane.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_pLeftPane.Controls.Add(this.m_label6);
            this.m_pLeftPane.Controls.Add(this.m_label5);
            this.m_pLeftPane.Controls.Add(this.m_label4);
            this.m_pLeftPane.Controls.Add(this.m_label3);
            this.m_pLeftPane.Controls.Add(this.m_label2);
            this.m_pLeftPane.Controls.Add(this.m_label1);
            this.m_pLeftPane.Location = new System.Drawing.Point(0, 0);
            this.m_pLeftPane.Name = "m_pLeftPane";
            this.m_pLeftPane.Size = new System.Drawing.Size(128, 369);
            this.m_pLeftPane.TabIndex = 0;
            // 
            // m_label6
            // 
            this.m_label6.BackColor = System.Drawing.Color.Transparent;
            this.m_label6.ForeColor = System.Drawing.Color.White;
            this.m_label6.Location = new System.Drawing.Point(8, 224);
            this.m_label6.Name = "m_label6";
            this.m_label6.Size = new System.Drawing.Size(112, 48);
            this.m_label6.TabIndex = 5;
            this.m_label6.Text = "<m_label6>";
            this.m_label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_label5
            // 
            this.m_label5.BackColor = System.Drawing.Color.Transparent;
            this.m_label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.m_label5.ForeColor = System.Drawing.Color.White;
            this.m_label5.Location = new System.Drawing.Point(8, 176);
            this.m_label5.Name = "m_label5";
            this.m_label5.Size = new System.Drawing.Size(112, 48);
            this.m_label5.TabIndex = 4;
            this.m_label5.Text = "<m_label5>";
            this.m_label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_label4
            // 
            this.m_label4.BackColor = System.Drawing.Color.Transparent;
            this.m_label4.ForeColor = System.Drawing.Color.White;
            this.m_label4.Location = new System.Drawing.Point(8, 128);
            this.m_label4.Name = "m_label4";
            this.m_label4.Size = new System.Drawing.Size(112, 48);
            this.m_label4.TabIndex = 3;
            this.m_label4.Text = "<m_label4>";
            this.m_label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_label3
            // 
            this.m_label3.BackColor = System.Drawing.Color.Transparent;
            this.m_label3.ForeColor = System.Drawing.Color.White;
            this.m_label3.Location = new System.Drawing.Point(8, 88);
            this.m_label3.Name = "m_label3";
            this.m_label3.Size = new System.Drawing.Size(112, 40);
            this.m_label3.TabIndex = 2;
            this.m_label3.Text = "<m_label3>";
            this.m_label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_label2
            // 
            this.m_label2.BackColor = System.Drawing.Color.Transparent;
            this.m_label2.ForeColor = System.Drawing.Color.White;
            this.m_label2.Location = new System.Drawing.Point(8, 48);
            this.m_label2.Name = "m_label2";
            this.m_label2.Size = new System.Drawing.Size(112, 40);
            this.m_label2.TabIndex = 1;
            this.m_label2.Text = "<m_label2>";
            this.m_label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_label1
            // 
            this.m_label1.BackColor = System.Drawing.Color.Transparent;
            this.m_label1.ForeColor = System.Drawing.Color.White;
            this.m_label1.Location = new System.Drawing.Point(8, 8);
            this.m_label1.Name = "m_label1";
            this.m_label1.Size = new System.Drawing.Size(112, 40);
            this.m_label1.TabIndex = 0;
            this.m_label1.Text = "<m_label1>";
            this.m_label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_pBottomPane
            // 
            this.m_pBottomPane.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_pBottomPane.Controls.Add(this.m_btnCancel);
            this.m_pBottomPane.Controls.Add(this.m_btnNext);
            this.m_pBottomPane.Controls.Add(this.m_btnBack);
            this.m_pBottomPane.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.m_pBottomPane.Location = new System.Drawing.Point(0, 368);
            this.m_pBottomPane.Name = "m_pBottomPane";
            this.m_pBottomPane.Size = new System.Drawing.Size(530, 48);
            this.m_pBottomPane.TabIndex = 0;
            // 
            // m_btnCancel
            // 
            this.m_btnCancel.Location = new System.Drawing.Point(448, 16);
            this.m_btnCancel.Name = "m_btnCancel";
            this.m_btnCancel.TabIndex = 2;
            this.m_btnCancel.Text = "&Cancel";
            this.m_btnCancel.Click += new System.EventHandler(this.Event_m_btnCancel_Click);
            // 
            // m_btnNext
            // 
            this.m_btnNext.Location = new System.Drawing.Point(360, 16);
            this.m_btnNext.Name = "m_btnNext";
            this.m_btnNext.TabIndex = 1;
            this.m_btnNext.Text = "&Next >";
            this.m_btnNext.Click += new System.EventHandler(this.Event_m_btnNext_Click);
            // 
            // m_btnBack
            // 
            this.m_btnBack.Location = new System.Drawing.Point(280, 16);
            this.m_btnBack.Name = "m_btnBack";
            this.m_btnBack.TabIndex = 0;
            this.m_btnBack.Text = "< &Back";
            this.m_btnBack.Click += new System.EventHandler(this.Event_m_btnBack_Click);
            // 
            // m_pInner
            // 
            this.m_pInner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_pInner.Controls.Add(this.m_tabControl);
            this.m_pInner.Location = new System.Drawing.Point(128, 0);
            this.m_pInner.Name = "m_pInner";
            this.m_pInner.Size = new System.Drawing.Size(402, 369);
            this.m_pInner.TabIndex = 2;
            // 
            // m_tabControl
            // 
            this.m_tabControl.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.m_tabControl.Controls.Add(this.tabPage9);
            this.m_tabControl.Controls.Add(this.tabPage11);
            this.m_tabControl.Controls.Add(this.tabPage10);
            this.m_tabControl.Controls.Add(this.tabPage5);
            this.m_tabControl.Controls.Add(this.tabPage6);
            this.m_tabControl.Controls.Add(this.tabPage7);
            this.m_tabControl.Location = new System.Drawing.Point(0, 0);
            this.m_tabControl.Name = "m_tabControl";
            this.m_tabControl.SelectedIndex = 0;
            this.m_tabControl.Size = new System.Drawing.Size(400, 367);
            this.m_tabControl.TabIndex = 0;
            // 
            // tabPage9
            // 
            this.tabPage9.Controls.Add(this.m_lMA3OneDB);
            this.tabPage9.Controls.Add(this.m_cmbMA3DB);
            this.tabPage9.Controls.Add(this.m_lMA3DBName);
            this.tabPage9.Location = new System.Drawing.Point(4, 25);
            this.tabPage9.Name = "tabPage9";
            this.tabPage9.Size = new System.Drawing.Size(392, 338);
            this.tabPage9.TabIndex = 10;
            this.tabPage9.Text = "tabPage9";
            // 
            // m_lMA3OneDB
            // 
            this.m_lMA3OneDB.AutoSize = true;
            this.m_lMA3OneDB.Location = new System.Drawing.Point(16, 24);
            this.m_lMA3OneDB.Name = "m_lMA3OneDB";
            this.m_lMA3OneDB.Size = new System.Drawing.Size(348, 16);
            this.m_lMA3OneDB.TabIndex = 42;
            this.m_lMA3OneDB.Tag = "0";
            this.m_lMA3OneDB.Text = "Specify a database to where you want to put the new upgraded data.";
            // 
            // m_cmbMA3DB
            // 
            this.m_cmbMA3DB.Location = new System.Drawing.Point(192, 56);
            this.m_cmbMA3DB.Name = "m_cmbMA3DB";
            this.m_cmbMA3DB.Size = new System.Drawing.Size(160, 21);
            this.m_cmbMA3DB.Sorted = true;
            this.m_cmbMA3DB.TabIndex = 40;
            this.m_cmbMA3DB.Tag = "0";
            this.m_cmbMA3DB.Text = "<m_cmbMA3DB>";
            this.m_cmbMA3DB.DropDown += new System.EventHandler(this.Event_m_cmbMA3DB_DropDown);
            this.m_cmbMA3DB.SelectedIndexChanged += new System.EventHandler(this.Event_m_cmb_SelectedIndexChanged);
            // 
            // m_lMA3DBName
            // 
            this.m_lMA3DBName.AutoSize = true;
            this.m_lMA3DBName.Location = new System.Drawing.Point(40, 58);
            this.m_lMA3DBName.Name = "m_lMA3DBName";
            this.m_lMA3DBName.Size = new System.Drawing.Size(151, 16);
            this.m_lMA3DBName.TabIndex = 41;
            this.m_lMA3DBName.Tag = "0";
            this.m_lMA3DBName.Text = "LANDETRO MailArchiver 3 database:";
            // 
            // tabPage11
            // 
            this.tabPage11.Controls.Add(this.m_lFoundEmails);
            this.tabPage11.Controls.Add(this.m_lFailed);
            this.tabPage11.Controls.Add(this.m_lWait);
            this.tabPage11.Controls.Add(this.m_pbUpload);
            this.tabPage11.Controls.Add(this.m_pbDownload);
            this.tabPage11.Controls.Add(this.label17);
            this.tabPage11.Controls.Add(this.label16);
            this.tabPage11.Controls.Add(this.m_lUpload);
            this.tabPage11.Controls.Add(this.m_lDownload);
            this.tabPage11.Controls.Add(this.label15);
            this.tabPage11.Location = new System.Drawing.Point(4, 25);
            this.tabPage11.Name = "tabPage11";
            this.tabPage11.Size = new System.Drawing.Size(392, 338);
            this.tabPage11.TabIndex = 7;
            this.tabPage11.Text = "tabPage11";
            // 
            // m_lFoundEmails
            // 
            this.m_lFoundEmails.AutoSize = true;
            this.m_lFoundEmails.Location = new System.Drawing.Point(32, 112);
            this.m_lFoundEmails.Name = "m_lFoundEmails";
            this.m_lFoundEmails.Size = new System.Drawing.Size(102, 16);
            this.m_lFoundEmails.TabIndex = 9;
            this.m_lFoundEmails.Text = "<m_lFoundEmails>";
            // 
            // m_lFailed
            // 
            this.m_lFailed.AutoSize = true;
            this.m_lFailed.Location = new System.Drawing.Point(32, 208);
            this.m_lFailed.Name = "m_lFailed";
            this.m_lFailed.Size = new System.Drawing.Size(67, 16);
            this.m_lFailed.TabIndex = 8;
            this.m_lFailed.Text = "<m_lFailed>";
            // 
            // m_lWait
            // 
            this.m_lWait.AutoSize = true;
            this.m_lWait.Location = new System.Drawing.Point(32, 232);
            this.m_lWait.Name = "m_lWait";
            this.m_lWait.Size = new System.Drawing.Size(58, 16);
            this.m_lWait.TabIndex = 7;
            this.m_lWait.Text = "<m_lWait>";
            // 
            // m_pbUpload
            // 
            this.m_pbUpload.Location = new System.Drawing.Point(104, 168);
            this.m_pbUpload.Name = "m_pbUpload";
            this.m_pbUpload.Size = new System.Drawing.Size(248, 16);
            this.m_pbUpload.Step = 1;
            this.m_pbUpload.TabIndex = 6;
            // 
            // m_pbDownload
            // 
            this.m_pbDownload.Location = new System.Drawing.Point(104, 88);
            this.m_pbDownload.Name = "m_pbDownload";
            this.m_pbDownload.Size = new System.Drawing.Size(248, 16);
            this.m_pbDownload.Step = 1;
            this.m_pbDownload.TabIndex = 5;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(40, 168);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(53, 16);
            this.label17.TabIndex = 4;
            this.label17.Text = "Progress:";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(40, 88);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(53, 16);
            this.label16.TabIndex = 3;
            this.label16.Text = "Progress:";
            // 
            // m_lUpload
            // 
            this.m_lUpload.AutoSize = true;
            this.m_lUpload.Location = new System.Drawing.Point(32, 144);
            this.m_lUpload.Name = "m_lUpload";
            this.m_lUpload.Size = new System.Drawing.Size(72, 16);
            this.m_lUpload.TabIndex = 2;
            this.m_lUpload.Text = "<m_lUpload>";
            // 
            // m_lDownload
            // 
            this.m_lDownload.AutoSize = true;
            this.m_lDownload.Location = new System.Drawing.Point(32, 64);
            this.m_lDownload.Name = "m_lDownload";
            this.m_lDownload.Size = new System.Drawing.Size(86, 16);
            this.m_lDownload.TabIndex = 1;
            this.m_lDownload.Text = "<m_lDownload>";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(16, 16);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(358, 16);
            this.label15.TabIndex = 0;
            this.label15.Text = "Upgrading LANDETRO MailArchiver 2 MS SQL database to LANDETRO MailArchiver 3";
            // 
            // tabPage10
            // 
            this.tabPage10.Controls.Add(this.m_lVerifyNextButton);
            this.tabPage10.Controls.Add(this.m_rtbDBVerification);
            this.tabPage10.Controls.Add(this.label13);
            this.tabPage10.Location = new System.Drawing.Point(4, 25);
            this.tabPage10.Name = "tabPage10";
            this.tabPage10.Size = new System.Drawing.Size(392, 338);
            this.tabPage10.TabIndex = 6;
            this.tabPage10.Text = "tabPage10";
            // 
            // m_lVerifyNextButton
            // 
            this.m_lVerifyNextButton.AutoSize = true;
            this.m_lVerifyNextButton.Location = new System.Drawing.Point(16, 320);
            this.m_lVerifyNextButton.Name = "m_lVerifyNextButton";
            this.m_lVerifyNextButton.Size = new System.Drawing.Size(225, 16);
            this.m_lVerifyNextButton.TabIndex = 6;
            this.m_lVerifyNextButton.Text = "Click on the Next button to start the upgrade";
            // 
            // m_rtbDBVerification
            // 
            this.m_rtbDBVerification.BackColor = System.Drawing.SystemColors.Window;
            this.m_rtbDBVerification.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_rtbDBVerification.Location = new System.Drawing.Point(16, 48);
            this.m_rtbDBVerification.Name = "m_rtbDBVerification";
            this.m_rtbDBVerification.ReadOnly = true;
            this.m_rtbDBVerification.Size = new System.Drawing.Size(360, 192);
            this.m_rtbDBVerification.TabIndex = 2;
            this.m_rtbDBVerification.Text = "richTextBox1";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(8, 16);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(344, 24);
            this.label13.TabIndex = 0;
            this.label13.Text = "Verifying LANDETRO MailArchiver 2 MS SQL database upgrade to LANDETRO MailArchiver 3";
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.label9);
            this.tabPage5.Controls.Add(this.label8);
            this.tabPage5.Location = new System.Drawing.Point(4, 25);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Size = new System.Drawing.Size(392, 338);
            this.tabPage5.TabIndex = 9;
            this.tabPage5.Text = "tabPage5";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(8, 64);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(376, 40);
            this.label9.TabIndex = 31;
            this.label9.Text = "To upgrade the database please configure the following options.  Please note that this tool has to be executed for each database that you want to convert.";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(8, 16);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(376, 40);
            this.label8.TabIndex = 30;
            this.label8.Text = "For LANDETRO MailArchiver 3 to be able to search within databases created with LANDETRO Mai" +
                "lArchiver 2 you need to upgrade the database to the LANDETRO MailArchiver 3 format.";
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.m_cmbSQLServer);
            this.tabPage6.Controls.Add(this.m_lMA2Server);
            this.tabPage6.Controls.Add(this.m_lMA2Config);
            this.tabPage6.Controls.Add(this.m_gbSQLAuthentication);
            this.tabPage6.Location = new System.Drawing.Point(4, 25);
            this.tabPage6.Name = "tabPage6";
            this.tabPage6.Size = new System.Drawing.Size(392, 338);
            this.tabPage6.TabIndex = 4;
            this.tabPage6.Text = "tabPage6";
            // 
            // m_cmbSQLServer
            // 
            this.m_cmbSQLServer.AutoRefresh = true;
            this.m_cmbSQLServer.DomainName = null;
            this.m_cmbSQLServer.Items.AddRange(new object[] {
            "srv01.example",
            "srv02.example",
            "srv03.example",
            "srv04.example",
            "srv05.example",
            "srv06.example",
            "srv07.example",
            "srv08.example",
            "srv09.example",
            "srv10.example",
            "srv11.example",
            "srv12.example",
            "srv13.example",
            "srv14.example",
            "srv15.example"});
            this.m_cmbSQLServer.Location = new System.Drawing.Point(200, 56);
            this.m_cmbSQLServer.Name = "m_cmbSQLServer";
            this.m_cmbSQLServer.ServerType = BradaTroUpgrade.Components.ServerType.SQLServer;
            this.m_cmbSQLServer.Size = new System.Drawing.Size(176, 21);
            this.m_cmbSQLServer.TabIndex = 13;
            this.m_cmbSQLServer.Text = "comboBox1";
            this.m_cmbSQLServer.TextChanged += new System.EventHandler(this.Event_m_cmb_SelectedIndexChanged);
            this.m_cmbSQLServer.SelectedIndexChanged += new System.EventHandler(this.Event_m_cmb_SelectedIndexChanged);
            // 
            // m_lMA2Server
            // 
            this.m_lMA2Server.AutoSize = true;
            this.m_lMA2Server.Location = new System.Drawing.Point(16, 56);
            this.m_lMA2Server.Name = "m_lMA2Server";
            this.m_lMA2Server.Size = new System.Drawing.Size(184, 16);
            this.m_lMA2Server.TabIndex = 12;
            this.m_lMA2Server.Text = "MS SQL server name or IP number:";
            // 
            // m_lMA2Config
            // 
            this.m_lMA2Config.Location = new System.Drawing.Point(16, 16);
            this.m_lMA2Config.Name = "m_lMA2Config";
            this.m_lMA2Config.Size = new System.Drawing.Size(360, 32);
            this.m_lMA2Config.TabIndex = 11;
            this.m_lMA2Config.Text = "Specify the MS SQL server and authentication details where the LANDETRO MailArchiver 2 " +
                "database is stored.";
            // 
            // m_gbSQLAuthentication
            // 
            this.m_gbSQLAuthentication.Controls.Add(this.m_tbPassword);
            this.m_gbSQLAuthentication.Controls.Add(this.m_tbUserID);
            this.m_gbSQLAuthentication.Controls.Add(this.m_lPassword);
            this.m_gbSQLAuthentication.Controls.Add(this.m_lLoginID);
            this.m_gbSQLAuthentication.Controls.Add(this.m_rbSQLLogin);
            this.m_gbSQLAuthentication.Controls.Add(this.m_rbWindowsLogin);
            this.m_gbSQLAuthentication.Location = new System.Drawing.Point(16, 104);
            this.m_gbSQLAuthentication.Name = "m_gbSQLAuthentication";
            this.m_gbSQLAuthentication.Size = new System.Drawing.Size(360, 136);
            this.m_gbSQLAuthentication.TabIndex = 19;
            this.m_gbSQLAuthentication.TabStop = false;
            this.m_gbSQLAuthentication.Text = "MS SQL Server Authentication";
            // 
            // m_tbPassword
            // 
            this.m_tbPassword.Enabled = false;
            this.m_tbPassword.Location = new System.Drawing.Point(96, 104);
            this.m_tbPassword.Name = "m_tbPassword";
            this.m_tbPassword.PasswordChar = '*';
            this.m_tbPassword.Size = new System.Drawing.Size(160, 20);
            this.m_tbPassword.TabIndex = 19;
            this.m_tbPassword.Text = "";
            // 
            // m_tbUserID
            // 
            this.m_tbUserID.Enabled = false;
            this.m_tbUserID.Location = new System.Drawing.Point(96, 80);
            this.m_tbUserID.Name = "m_tbUserID";
            this.m_tbUserID.Size = new System.Drawing.Size(160, 20);
            this.m_tbUserID.TabIndex = 18;
            this.m_tbUserID.Text = "";
            // 
            // m_lPassword
            // 
            this.m_lPassword.AutoSize = true;
            this.m_lPassword.Enabled = false;
            this.m_lPassword.Location = new System.Drawing.Point(32, 106);
            this.m_lPassword.Name = "m_lPassword";
            this.m_lPassword.Size = new System.Drawing.Size(57, 16);
            this.m_lPassword.TabIndex = 23;
            this.m_lPassword.Text = "Password:";
            // 
            // m_lLoginID
            // 
            this.m_lLoginID.AutoSize = true;
            this.m_lLoginID.Enabled = false;
            this.m_lLoginID.Location = new System.Drawing.Point(32, 82);
            this.m_lLoginID.Name = "m_lLoginID";
            this.m_lLoginID.Size = new System.Drawing.Size(49, 16);
            this.m_lLoginID.TabIndex = 22;
            this.m_lLoginID.Text = "Login ID:";
            // 
            // m_rbSQLLogin
            // 
            this.m_rbSQLLogin.Location = new System.Drawing.Point(8, 56);
            this.m_rbSQLLogin.Name = "m_rbSQLLogin";
            this.m_rbSQLLogin.Size = new System.Drawing.Size(336, 19);
            this.m_rbSQLLogin.TabIndex = 21;
            this.m_rbSQLLogin.Tag = "1";
            this.m_rbSQLLogin.Text = "Use MS SQL Server Authentication";
            this.m_rbSQLLogin.CheckedChanged += new System.EventHandler(this.Event_m_rbSQLLogin_CheckedChanged);
            // 
            // m_rbWindowsLogin
            // 
            this.m_rbWindowsLogin.Checked = true;
            this.m_rbWindowsLogin.Location = new System.Drawing.Point(8, 16);
            this.m_rbWindowsLogin.Name = "m_rbWindowsLogin";
            this.m_rbWindowsLogin.Size = new System.Drawing.Size(336, 39);
            this.m_rbWindowsLogin.TabIndex = 20;
            this.m_rbWindowsLogin.TabStop = true;
            this.m_rbWindowsLogin.Tag = "1";
            this.m_rbWindowsLogin.Text = "Use Windows Authentication.  This uses the currently logged on user.";
            this.m_rbWindowsLogin.CheckedChanged += new System.EventHandler(this.Event_m_rbSQLLogin_CheckedChanged);
            // 
            // tabPage7
            // 
            this.tabPage7.Controls.Add(this.label11);
            this.tabPage7.Controls.Add(this.m_cmbMA2DB);
            this.tabPage7.Controls.Add(this.m_lMA2DB);
            this.tabPage7.Controls.Add(this.m_lMA3Config);
            this.tabPage7.Location = new System.Drawing.Point(4, 25);
            this.tabPage7.Name = "tabPage7";
            this.tabPage7.Size = new System.Drawing.Size(392, 338);
            this.tabPage7.TabIndex = 5;
            this.tabPage7.Text = "tabPage7";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(24, 98);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(151, 16);
            this.label11.TabIndex = 15;
            this.label11.Text = "LANDETRO MailArchiver 2 database:";
            // 
            // m_cmbMA2DB
            // 
            this.m_cmbMA2DB.Location = new System.Drawing.Point(180, 96);
            this.m_cmbMA2DB.Name = "m_cmbMA2DB";
            this.m_cmbMA2DB.Size = new System.Drawing.Size(168, 21);
            this.m_cmbMA2DB.Sorted = true;
            this.m_cmbMA2DB.TabIndex = 0;
            this.m_cmbMA2DB.Text = "<m_cmbMA2DB>";
            this.m_cmbMA2DB.DropDown += new System.EventHandler(this.Event_m_cmbMA2DB_DropDown);
            this.m_cmbMA2DB.SelectedIndexChanged += new System.EventHandler(this.Event_m_cmb_SelectedIndexChanged);
            // 
            // m_lMA2DB
            // 
            this.m_lMA2DB.AutoSize = true;
            this.m_lMA2DB.Location = new System.Drawing.Point(8, 72);
            this.m_lMA2DB.Name = "m_lMA2DB";
            this.m_lMA2DB.Size = new System.Drawing.Size(315, 16);
            this.m_lMA2DB.TabIndex = 10;
            this.m_lMA2DB.Text = "Specify the LANDETRO MailArchiver 2 database you want to upgrade.";
            // 
            // m_lMA3Config
            // 
            this.m_lMA3Config.Location = new System.Drawing.Point(8, 8);
            this.m_lMA3Config.Name = "m_lMA3Config";
            this.m_lMA3Config.Size = new System.Drawing.Size(376, 48);
            this.m_lMA3Config.TabIndex = 1;
            this.m_lMA3Config.Text = "Please note that the original LANDETRO MailArchiver 2 data will not be modified in any" +
                " way but the tool will write the new data (in Version 3 format) to a totally new" +
                " database.";
            // 
            // m_FolderBrowseDialog
            // 
            this.m_FolderBrowseDialog.ShowNewFolderButton = false;
            // 
            // FrmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(530, 416);
            this.Controls.Add(this.m_pInner);
            this.Controls.Add(this.m_pBottomPane);
            this.Controls.Add(this.m_pLeftPane);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FrmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LANDETRO MailArchiver Upgrade";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Event_FrmMain_Closing);
            this.Load += new System.EventHandler(this.Event_FrmMain_Load);
            this.m_pLeftPane.ResumeLayout(false);
            this.m_pBottomPane.ResumeLayout(false);
            this.m_pInner.ResumeLayout(false);
            this.m_tabControl.ResumeLayout(false);
            this.tabPage9.ResumeLayout(false);
            this.tabPage11.ResumeLayout(false);
            this.tabPage10.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.tabPage6.ResumeLayout(false);
            this.m_gbSQLAuthentication.ResumeLayout(false);
            this.tabPage7.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// BOTH has no case of its own and falls to default. NONE marks the end: Back and Next are
        /// off and Cancel reads Finish. Cancel closes the form either way.
        /// </summary>
        private void SetNavButtons( FrmMain.NavigationButtons buttons ) {
            switch( buttons ) {
                case NavigationButtons.BACK:
                    m_btnBack.Enabled    = true;
                    m_btnNext.Enabled    = false;
                    m_btnCancel.Text     = "&Cancel";
                    break;
                case NavigationButtons.NEXT:
                    m_btnBack.Enabled    = false;
                    m_btnNext.Enabled    = true;
                    m_btnCancel.Text     = "&Cancel";
                    break;
                case NavigationButtons.NONE:
                    m_btnBack.Enabled    = false;
                    m_btnNext.Enabled    = false;
                    m_btnCancel.Text     = "&Finish";
                    break;
                case NavigationButtons.DISABLE:
                    m_btnBack.Enabled    = false;
                    m_btnNext.Enabled    = false;
                    m_btnCancel.Text     = "&Cancel";
                    break;
                default:
                    m_btnBack.Enabled    = true;
                    m_btnNext.Enabled    = true;
                    m_btnCancel.Text     = "&Cancel";
                    break;
            }
        }

        /// <summary>
        /// The index matches the tabPage number. There is no page 8, and an unlisted index leaves
        /// the page unchanged while SetPath hides all step labels.
        /// </summary>
        private void SetTab( int index ) {
            Thread startThread;
            switch( index ) {
                // The welcome page gets only Next, since it has no earlier page.
                case 5: m_tabControl.SelectedTab = tabPage5;
                        SetNavButtons(NavigationButtons.NEXT);
                        break;

                // The page must be selected before this call, since the handler decides the
                // buttons from the selected page.
                case 6: m_tabControl.SelectedTab = tabPage6;
                        Event_m_cmb_SelectedIndexChanged(null,null);
                        break;

                case 7: m_tabControl.SelectedTab = tabPage7;
                        Event_m_cmb_SelectedIndexChanged(null,null);
                        break;

                case 9: m_tabControl.SelectedTab = tabPage9;
                        // Both buttons are enabled here without checking the target name. The
                        // check in Event_m_cmb_SelectedIndexChanged runs only when that combo
                        // changes or drops down.
                        SetNavButtons(NavigationButtons.BOTH);
                        break;

                // Cleared before the thread starts so a repeated verification after Back does not
                // append to the old report.
                case 10: m_rtbDBVerification.Text = "";
                         m_tabControl.SelectedTab = tabPage10;
                         // Back only, until VerifyDBUpgrade posts its result, which either turns
                         // on Next or ends the wizard.
                         SetNavButtons(NavigationButtons.BACK);

                         // Verification runs on its own thread. Its report lines come back through
                         // Event_DBMessageUpdate, which writes them only while this page is
                         // selected, so the page must be selected before the thread starts.
                         startThread = new Thread( new ThreadStart(VerifyDBUpgrade) );
                         startThread.Start();
                         break;

                // Progress labels and bars are reset so the run starts from zero.
                case 11: m_lWait.Text                  = "";
                         m_lFailed.Text                = "";
                         m_lDownload.Text              = CGlobals.STATISTICS_NA;
                         m_lUpload.Text                = CGlobals.STATISTICS_NA;
                         m_pbUpload.Value              = 0;
                         m_pbDownload.Value            = 0;
                         m_tabControl.SelectedTab      = tabPage11;
                         // Neither Back nor Next while the run goes on; the Finish state in
                         // Event_DBMessageUpdate later sets NONE.
                         SetNavButtons(NavigationButtons.DISABLE);

                         startThread = new Thread( new ThreadStart(MigrateDB) );
                         startThread.Start();
                         break;
            }

            this.SetPath(index);
        }

        /// <summary>
        /// Returns true only if the connection opens and, when ma2 is set, the database holds the
        /// version row with a version of 7 or more. A null user selects Windows authentication and
        /// the password is then ignored. A null db leaves the initial catalog empty, so the login's
        /// default database is used. Any exception yields false.
        /// </summary>
        private bool ValidSqlConnection(String server,String user,String password,String db,bool ma2) {
            String connectionString = null;
            bool retVal             = true;

            // The builder quotes values that need it, so a password or name holding a semicolon
            // stays a single value.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.InitialCatalog = (db==null)?"":db;
            builder.DataSource     = (server==null)?"":server;

            if( user == null ) {
                builder.IntegratedSecurity = true;
            }
            else {
                builder.UserID   = user;
                builder.Password = (password==null)?"":password;
            }
            connectionString = builder.ConnectionString;

            SqlConnection connection = new SqlConnection(connectionString);
            SqlDataReader reader     = null;
            SqlCommand command       = null;

            try {
                // A failed Open throws into the catch below, so an unreachable server and a
                // refused login both come back as false.
                connection.Open();

                // When ma2 is false, an open connection is the whole test.
                if( ma2 == true ) {
                    command             = new SqlCommand();
                    command.Connection  = connection;
                    command.CommandType = CommandType.Text;
                    // Closing brackets in the name are doubled so the name stays inside the
                    // bracketed identifier.
                    command.CommandText = "select * from [" + db.Replace("]", "]]") + "]..landetro_dle_db_version where [id] = '0526523C-8E06-44ae-906A-790F2BD7D4ED'";

                    reader = command.ExecuteReader();

                    if( reader.HasRows == true ) {
                        // Only the first matching row is read.
                        reader.Read();

                        // Column ordinal 1 is read as the version. A non-integer value throws and
                        // ends in the catch as false.
                        if( reader.GetInt32(1) >= 7 ) {
                            // For example, a stored version of 7 or 12 passes and a version of 6
                            // fails.
                            retVal = true;
                        }
                        else {
                            retVal = false;
                        }
                    }
                    else {
                        // No matching row means the database is not accepted as a source.
                        retVal = false;
                    }
                }
            }
            catch( Exception ) {
                // Any failure, from opening through reading the value, is reported only as false,
                // and the exception's message is not kept.
                retVal = false;
            }
            finally {

                if( reader != null ) {
                    reader.Close();
                }

                // The reader, connection and command are released here whatever the outcome,
                // including after a failed Open.
                connection.Close();

                if( command != null ) {
                    command.Dispose();
                }

                connection.Dispose();
            }

            return retVal;
        }

		/// <summary>
		/// The first switch resets all six step labels to regular text. The second bolds the label
		/// of the current step: 5, 6, 7, 9, 10 and 11 map to labels 1 through 6.
		/// </summary>
		private void SetPath( int index ) {
			switch( index ) {
                case 5:
				case 6:
				case 7:
				case 9:
                case 10:
                case 11:
                    m_label1.Text    = "Welcome";
                    m_label1.Visible = true;
                    m_label1.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				    m_label2.Text    = "LANDETRO MailArchiver2 SQL Authentication";
                    m_label2.Visible = true;
                    m_label2.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				    m_label3.Text    = "LANDETRO MailArchiver2 SQL Database";
                    m_label3.Visible = true;
                    m_label3.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				    m_label4.Text    = "LANDETRO MailArchiver3 SQL Database";
                    m_label4.Visible = true;
                    m_label4.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				    m_label5.Text    = "Verfication";
                    m_label5.Visible = true;
                    m_label5.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				    m_label6.Text    = "Upgrade";
                    m_label6.Visible = true;
                    m_label6.Font    = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				    break;

				// Unlisted steps hide the whole step list.
				default:
                    m_label1.Visible = false;
                    m_label2.Visible = false;
					m_label3.Visible = false;
					m_label4.Visible = false;
					m_label5.Visible = false;
                    m_label6.Visible = false;
					break;
			}

			// Runs after the reset, so exactly one label is bold for a listed step and none for an
			// unlisted one.
			switch( index ) {
                case 5:
                    m_label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
					break;

				case 6:
                    m_label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
					break;

				case 7:
					m_label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
					break;

                case 9:
                    m_label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
                    break;

                case 10:
                    m_label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
                    break;

				case 11:
					m_label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
					break;
			}
		}

        /// <summary>
        /// Runs on the form's thread what the wizard's own threads do to the controls. From another
        /// thread the work is posted with BeginInvoke, in the order of the calls, and not waited
        /// for: the Closing handler waits for the download and upload threads. Nothing is posted
        /// or run once the form is closing.
        /// </summary>
        private void RunOnFormThread( MethodInvoker work ) {
            lock( m_closingLock ) {
                // InvokeRequired is true on any thread other than the one that created the form's
                // handle.
                if( bClosing == false && this.InvokeRequired == true ) {
                    // The posted call is RunOnFormThread itself, so on the form's thread it checks
                    // bClosing again before running. Work posted just before closing began is
                    // dropped there.
                    this.BeginInvoke( new Action<MethodInvoker>(RunOnFormThread), new object[]{ work } );
                    return;
                }
            }
            // Also reached from another thread once bClosing is set; the work is then skipped
            // instead of posted.
            if( bClosing == false ) {
                work();
            }
        }

        /// <summary>
        /// Runs on the thread that SetTab(10) starts. It builds a fresh CDBUpgrade from the chosen
        /// server, login and both database names, wires its progress events to the report page,
        /// runs Verify, and then posts the outcome to the buttons.
        /// </summary>
        private void VerifyDBUpgrade() {
            RunOnFormThread( delegate { this.Cursor = Cursors.WaitCursor; } );
            
            // The upgrade object is built on each verification, from the values chosen now; the
            // one of an earlier verification is let go.
            if( m_DBUpgrade != null ) {
                m_DBUpgrade.UnloadDomains();
            }
            //load the desired upgrade class
            m_DBUpgrade = new CDBUpgrade(
                m_cmbSQLServer.Text,
                (m_rbSQLLogin.Checked==true)?m_tbUserID.Text.Trim():null,
                (m_rbSQLLogin.Checked==true)?m_tbPassword.Text.Trim():null,
                m_cmbMA2DB.Text,
                m_cmbMA3DB.Text
            );

            //pass status messages back to the user
            m_DBProgressEventHandler = new CDBUpgrade.ProgressEventHandler(this.Event_DBMessageUpdate);
            // Registered before Verify so that report lines reach the page as they are produced.
            m_DBUpgrade.AddOnProgress(m_DBProgressEventHandler);

            // Blocks this thread until the check ends, while the form's thread stays free to show
            // the lines posted in the meantime.
            bool verified = m_DBUpgrade.Verify();
            // Posted after the report lines, so Next comes only once the last line is shown.
            RunOnFormThread( delegate {
                if( verified == true ) {
                    //if the database is valid then users can move to next step
                    SetNavButtons(NavigationButtons.BOTH);
                }
                else {
                    //if the database is NOT valid then users CANNOT move to next step
                    SetNavButtons(NavigationButtons.NONE);
                    // Next stays disabled on failure, so the hint to press Next is hidden.
                    m_lVerifyNextButton.Visible = false;
                }

                this.Cursor = Cursors.Default;
            } );
        }

        /// <summary>
        /// Runs on the thread that SetTab(11) starts and uses the upgrade object from the
        /// verification just before it. Without an upgrade object, only the cursor is changed and
        /// restored.
        /// </summary>
        private void MigrateDB() {
            RunOnFormThread( delegate { this.Cursor = Cursors.WaitCursor; } );

            if( m_DBUpgrade != null ) {
                bUpgrading = true;

                //if the files are available reload them
                long filesFound = m_DBUpgrade.FilesFound;
                // Files left from a previous run are deleted and the email count is rebuilt before
                // migrating again.
                if( filesFound > 0 ) {

                    //delete left over pickup files
                    DeletePickupFiles();

                    //delete left over queue files
                    DeleteQueueFiles();

                    //initialize the email count
                        m_DBUpgrade.UpdateEmailCount();
                        filesFound = 0;
                }

                RunOnFormThread( delegate {
                    if( filesFound > 0 ) {
                        m_lFoundEmails.Visible = true;
                        m_lFoundEmails.Text = "Read " + filesFound + " emails which were found from previous upgrade.";
                    }
                    else {
                        m_lFoundEmails.Visible = false;
                    }
                } );

                // Blocks until the run ends; progress arrives in the meantime through
                // Event_DBMessageUpdate on the progress page.
                m_DBUpgrade.Migrate();

                RunOnFormThread( delegate { SetNavButtons(NavigationButtons.DISABLE); } );
            }

            RunOnFormThread( delegate { this.Cursor = Cursors.Default; } );
        }

        /// <summary>
        /// Runs on the thread started by the target drop-down, which waits for it. It replaces the
        /// items of m_cmbMA3DB with the databases CDBList reports, so the saved name added at load
        /// remains only if the server lists it.
        /// </summary>
        private void FillDBList() {
            if( m_cmbSQLServer.Text.Trim() != "" ) {
                CDBList dbList = null;

                //load all available dbs
                dbList = new CDBList(
                    m_cmbSQLServer.Text,
                    (m_rbWindowsLogin.Checked == true)?null:m_tbUserID.Text.Trim(),
                    (m_rbWindowsLogin.Checked == true)?null:m_tbPassword.Text.Trim(),
                    true
                );

                //populate the drop down list with databases
                m_cmbMA3DB.Items.Clear();
                // A null list leaves the combo empty.
                if( dbList.Databases != null ) {
                    m_cmbMA3DB.Items.AddRange( dbList.Databases );
                }
            }
            else {
                // A blank server name empties the list without contacting any server.
                m_cmbMA3DB.Items.Clear();
            }
        }

        /// <summary>
        /// Deletes *.envelope, *.body and *.eml files from the EnvelopeTargetDir setting. Each file
        /// is tried on its own; a failed delete is traced and the remaining files are still tried.
        /// Only the deletes are inside try blocks.
        /// </summary>
        private void DeleteQueueFiles() {
            // The setting must name an existing directory. A missing setting or folder throws from
            // here or from GetFiles, which are outside the try blocks, out to the caller.
            String targetDir           = System.Configuration.ConfigurationSettings.AppSettings.Get("EnvelopeTargetDir");
            DirectoryInfo dirInfo      = new DirectoryInfo(targetDir);
            FileInfo[] filters         = dirInfo.GetFiles("*.envelope");

            foreach( FileInfo fileInfo in filters ) {
                try {
                    fileInfo.Delete();
                }
                catch( Exception e ) {
                    CGlobals.TraceError( "DeleteQueueFiles()", e.Message );
                }
            }

            filters = dirInfo.GetFiles("*.body");
            foreach( FileInfo fileInfo in filters ) {
                try {
                    fileInfo.Delete();
                }
                catch( Exception e ) {
                    CGlobals.TraceError( "DeleteQueueFiles()", e.Message );
                }
            }

            filters = dirInfo.GetFiles("*.eml");
            foreach( FileInfo fileInfo in filters ) {
                try {
                    fileInfo.Delete();
                }
                catch( Exception e ) {
                    CGlobals.TraceError( "DeleteQueueFiles()", e.Message );
                }
            }
        }

        /// <summary>
        /// Same pattern for *.raw and *.queue files in the DSTargetDir setting.
        /// </summary>
        private void DeletePickupFiles() {
            // The same precondition holds for DSTargetDir as for EnvelopeTargetDir in
            // DeleteQueueFiles.
            String targetDir           = System.Configuration.ConfigurationSettings.AppSettings.Get("DSTargetDir");
            DirectoryInfo dirInfo      = new DirectoryInfo(targetDir);
            FileInfo[] filters         = dirInfo.GetFiles("*.raw");

            foreach( FileInfo fileInfo in filters ) {
                try {
                    fileInfo.Delete();
                }
                catch( Exception e ) {
                    CGlobals.TraceError( "DeletePickupFiles()", e.Message );
                }
            }

            filters = dirInfo.GetFiles("*.queue");
            foreach( FileInfo fileInfo in filters ) {
                try {
                    fileInfo.Delete();
                }
                catch( Exception e ) {
                    CGlobals.TraceError( "DeletePickupFiles()", e.Message );
                }
            }
        }

        private void Event_m_btnCancel_Click(object sender, System.EventArgs e) {
            // Close raises the Closing handler, which saves the settings and cleans up. The same
            // button reads Finish once the run ends.
            this.Close();
        }

        /// <summary>
        /// Restores the last saved server, login choice and database names. The password is never
        /// stored, so it always starts empty.
        /// </summary>
        private void Event_FrmMain_Load(object sender, System.EventArgs e) {
            m_rtbDBVerification.Text   = "";
            // The statistics show the not-available text until a run reports numbers.
            m_lDownload.Text           = CGlobals.STATISTICS_NA;
            m_lUpload.Text             = CGlobals.STATISTICS_NA;

            // The saved user name fills the field even when Windows login is restored; the field
            // is then only disabled.
            m_tbUserID.Text            = m_config.Settings.ma2user;
            // Setting this raises CheckedChanged, which enables or disables the login fields to
            // match.
            m_rbSQLLogin.Checked       = m_config.Settings.ma2sqlCredentials;
            m_tbPassword.Text          = "";

            // FindString matches by prefix without regard to case, so a saved name that begins an
            // existing entry is not added again.
            if( m_cmbSQLServer.FindString(m_config.Settings.ma2server) == -1 ) {
                m_cmbSQLServer.Items.Add( m_config.Settings.ma2server );
            }
            m_cmbSQLServer.Text        = m_config.Settings.ma2server;

            // Each database list holds only the saved name until its drop-down is opened and
            // reloads it from the server. The name is added as an item because a DropDownList
            // combo shows only text that is in its items.
            m_cmbMA2DB.Items.Clear();
            m_cmbMA2DB.Items.Add( m_config.Settings.ma2db );
            m_cmbMA2DB.SelectedIndex   = 0;
            m_cmbMA2DB.Text            = m_config.Settings.ma2db;

            m_cmbMA3DB.Items.Clear();
            m_cmbMA3DB.Items.Add( m_config.Settings.ma3db );
            m_cmbMA3DB.SelectedIndex   = 0;
            m_cmbMA3DB.Text            = m_config.Settings.ma3db;

            m_lWait.Text               = "";
            m_lFailed.Text             = "";
            m_lFoundEmails.Text        = "";
            m_lFoundEmails.Visible     = false;

            // The lists become pick-only after the saved names are in place, so only listed names
            // can be chosen afterwards.
            m_cmbMA2DB.DropDownStyle   = ComboBoxStyle.DropDownList;
            m_cmbMA3DB.DropDownStyle   = ComboBoxStyle.DropDownList;

            // The first page is set up directly instead of through SetTab(5), giving the same step
            // label, page and buttons.
            SetPath( 5 );
            m_tabControl.SelectedTab   = tabPage5;
			SetNavButtons(NavigationButtons.NEXT);

            m_btnNext.Focus();
		}

        private void Event_DBMessageUpdate( Object sender, CDBUpgradeEventArgs e )
        {
            // Raised on the verification, download, upload and timer threads: the handler runs
            // again on the form's thread.
            if( this.InvokeRequired == true ) {
                RunOnFormThread( delegate { Event_DBMessageUpdate( sender, e ); } );
                return;
            }

            // Messages are routed by the page on screen. On the verification page they append as
            // report lines, on the progress page they move the bars, and on any other page they
            // are dropped.
            if( m_tabControl.SelectedTab == tabPage10 ) {
                // Each message becomes one line, appended by rebuilding the whole text.
                m_rtbDBVerification.Text = m_rtbDBVerification.Text + e.Message + "\n";
            }
            else if( m_tabControl.SelectedTab == tabPage11 ) {
                long total      = 0;
                int percentage  = 0;

                // States other than Finish, Download and Upload change nothing on this page.
                switch( e.State ) {
                    case CGlobals.StateEnumeration.Finish:
                        // Once migration ends, Back and Next are disabled and Cancel becomes
                        // Finish.
                        this.SetNavButtons(NavigationButtons.NONE);
                        // The failed count is formatted into the finish message. With no failures,
                        // the label stays empty as SetTab reset it.
                        if( m_DBUpgrade.FailedCount > 0 ) {
                            m_lFailed.Text      = String.Format(CGlobals.DB_MIGRATE_FINISH_ERROR,m_DBUpgrade.FailedCount);
                        }
                        break;

                    case CGlobals.StateEnumeration.Download:
                        // The total is read on each message rather than once per run.
                        total                   = m_DBUpgrade.Total;
                        m_lDownload.Text        = e.Number+" emails read out of "+total;

                        // Percent of the total read, rounded by Convert.ToInt32; for example 100
                        // of 250 gives 40. Total must be above zero, since zero makes the division
                        // infinity or NaN, which Convert.ToInt32 does not accept.
                        percentage              = Convert.ToInt32((100.0/(double)total)*(double)e.Number);
                        // Values above 100 are capped because the bar keeps its default maximum of
                        // 100, and a larger Value would throw.
                        m_pbDownload.Value      = (percentage>100)?100:percentage;

                        break;

                    case CGlobals.StateEnumeration.Upload:
                        total                   = m_DBUpgrade.Total;
                        m_lUpload.Text          = ((e.Number>total)?total:e.Number)+" emails written out of "+total;

                        // The written count is clamped to the total before scaling, so the label
                        // never shows more written than the total; 260 against a total of 250
                        // shows 250 and 100 percent.
                        percentage              = Convert.ToInt32((100.0/(double)total)*(double)((e.Number>total)?total:e.Number));
                        m_pbUpload.Value          = (percentage>100)?100:percentage;
                        break;
                }
            }
        }

        /// <summary>
        /// Checks each page's input on the form's thread before moving on. When a check fails, it
        /// shows an error box and stays on the page.
        /// </summary>
        private void Event_m_btnNext_Click(object sender, System.EventArgs e) {
            if( m_tabControl.SelectedTab == tabPage5 ) {
                // The welcome page has nothing to check.
                this.SetTab(6);
            }
            else if( m_tabControl.SelectedTab == tabPage6 ) {   //from sql-authentication tab
                // The wait cursor covers the connection attempt, which blocks the form until Open
                // succeeds or fails.
                this.Cursor = Cursors.WaitCursor;
                // With Windows login the user is null, so the password passed here is ignored. db
                // is null, so only reaching the server is tested.
                bool validDriveAccess = this.ValidSqlConnection(
                    m_cmbSQLServer.Text,
                    (m_rbSQLLogin.Checked==true)?m_tbUserID.Text:null,
                    m_tbPassword.Text,
                    null,
                    false
                );

                this.Cursor = Cursors.Default;

                //check the sql server can be reached
                if( validDriveAccess == true ) {
                    // Page 7 is reached only once the server accepts the login.
                    this.SetTab(7);
                }
                else {
                    MessageBox.Show( this, "Cannot communicate with "+m_cmbSQLServer.Text+" server.\nPlease try a different server.", "LANDETRO MailArchiver Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            else if( m_tabControl.SelectedTab == tabPage7 ) {   //from select ma2 database
                this.Cursor = Cursors.WaitCursor;

                // ma2 is true, so besides opening the source database, its version row must pass
                // the check in ValidSqlConnection.
                bool validDatabase = this.ValidSqlConnection(
                    m_cmbSQLServer.Text,
                    (m_rbSQLLogin.Checked==true)?m_tbUserID.Text:null,
                    m_tbPassword.Text,
                    m_cmbMA2DB.Text,
                    true
                );

                this.Cursor = Cursors.Default;

                //check ma2 database can be opened
                if( validDatabase == true ) {
                    // There is no page 8, so the source page leads straight to the target page 9.
                    this.SetTab(9);
                }
                else {
                    MessageBox.Show( this, String.Format("{0} is not a valid LANDETRO MailArchvier2 database.\nPlease select a different database.",m_cmbMA2DB.Text), "LANDETRO MailArchiver Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            else if( m_tabControl.SelectedTab == tabPage9 ) {   //from select mad3 database
                this.Cursor = Cursors.WaitCursor;

                 // ma2 is false here, so the target database is only opened and its contents are
                 // not checked.
                 bool validDatabase = this.ValidSqlConnection(
                    m_cmbSQLServer.Text,
                    (m_rbSQLLogin.Checked==true)?m_tbUserID.Text:null,
                    m_tbPassword.Text,
                    m_cmbMA3DB.Text,
                    false
                );

                this.Cursor = Cursors.Default;

                //check ma3 database can be opened
                if( validDatabase == true ) {
                    // A reachable target starts the verification at once, on its own thread,
                    // through SetTab(10).
                    this.SetTab(10);
                }
                else {
                    MessageBox.Show( this, String.Format("Cannot access {0} database.\nPlease select a different database.",m_cmbMA3DB.Text), "LANDETRO MailArchiver Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            else if( m_tabControl.SelectedTab == tabPage10 ) {  //from verify ma2 database
                // On this page, only a successful verification enables Next, so reaching here
                // starts the run on the last page.
                this.SetTab(11);
            }
        }

        /// <summary>
        /// Pages 5 and 11 have no branch, so Back does nothing there.
        /// </summary>
        private void Event_m_btnBack_Click(object sender, System.EventArgs e) {
            if( m_tabControl.SelectedTab == tabPage6 ) {
                SetTab(5);
            }
            else if( m_tabControl.SelectedTab == tabPage7 ) {   //to sql-authentication tab
                SetTab(6);
            }
            else if( m_tabControl.SelectedTab == tabPage9 ) {
                SetTab(7);
            }
            else if( m_tabControl.SelectedTab == tabPage10 ) {
                // Going back from verification returns to the target choice; verifying again
                // builds a new upgrade object.
                SetTab(9);
            }
        }

        /// <summary>
        /// Both radio buttons share this handler; the login fields follow the SQL login choice.
        /// </summary>
        private void Event_m_rbSQLLogin_CheckedChanged(object sender, System.EventArgs e) {
            // Reading Checked of the SQL radio works for both senders, since checking one radio
            // button in the group unchecks the other.
            m_tbUserID.Enabled   = m_rbSQLLogin.Checked;
            m_tbPassword.Enabled = m_rbSQLLogin.Checked;

            m_lLoginID.Enabled   = m_rbSQLLogin.Checked;
            m_lPassword.Enabled  = m_rbSQLLogin.Checked;
        }

        /// <summary>
        /// The target list is loaded by FillDBList, and then the buttons are checked again against
        /// the new list.
        /// </summary>
        private void Event_m_cmbMA3DB_DropDown(object sender, System.EventArgs e) {
            this.Cursor      = Cursors.WaitCursor;

            //Populate drop down list on seperate thread
            Thread startThread = new Thread( new ThreadStart(FillDBList) );
            startThread.Start();
            // Join blocks the UI thread until the list is filled, so the button check below sees
            // the new items.
            startThread.Join();

            this.Event_m_cmb_SelectedIndexChanged(sender,e);
            this.Cursor      = Cursors.Default;
        }

        /// <summary>
        /// Next is enabled only while the field for the current page is not blank. The welcome page
        /// keeps its buttons, and the verification and progress pages fall through to Back only.
        /// </summary>
        private void Event_m_cmb_SelectedIndexChanged(object sender, System.EventArgs e) {
            if( m_tabControl.SelectedTab == tabPage5 ) {
                // dont change button
            }
            else if( m_tabControl.SelectedTab == tabPage6 && m_cmbSQLServer.Text.Trim() != "" ) {
                SetNavButtons(NavigationButtons.BOTH);
            }
            else if( m_tabControl.SelectedTab == tabPage7 && m_cmbMA2DB.Text.Trim() != ""  ) {
                SetNavButtons(NavigationButtons.BOTH);
            }
            else if( m_tabControl.SelectedTab == tabPage9 && m_cmbMA3DB.Text.Trim() != ""  ) {
                SetNavButtons(NavigationButtons.BOTH);
            }
            else {
                // This also covers a blank field on pages 6, 7 and 9, which leaves only Back.
                SetNavButtons(NavigationButtons.BACK);
            }
        }

        /// <summary>
        /// Loads the source list here on the form's thread, with the same credential rules as
        /// FillDBList, replacing the saved name added at load.
        /// </summary>
        private void Event_m_cmbMA2DB_DropDown(object sender, System.EventArgs e) {
            this.Cursor      = Cursors.WaitCursor;

            if( m_cmbSQLServer.Text.Trim() != "" ) {
                CDBList dbList = null;

                //load all available dbs
                dbList = new CDBList(
                    m_cmbSQLServer.Text,
                    (m_rbWindowsLogin.Checked == true)?null:m_tbUserID.Text.Trim(),
                    (m_rbWindowsLogin.Checked == true)?null:m_tbPassword.Text.Trim()
                );

                //populate the drop down list with databases
                m_cmbMA2DB.Items.Clear();
                if( dbList.Databases != null ) {
                    m_cmbMA2DB.Items.AddRange( dbList.Databases );
                }
            }
            else {
                m_cmbMA2DB.Items.Clear();
            }

            // The buttons are checked again because the list was just replaced.
            this.Event_m_cmb_SelectedIndexChanged(sender,e);
            this.Cursor      = Cursors.Default;
        }

        /// <summary>
        /// Settings are written on every close, including Cancel on the first page. The password is
        /// not saved.
        /// </summary>
        private void Event_FrmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            lock( m_closingLock ) {
                // Set first, before anything slow runs, so that work posted from the upgrade
                // threads from now on is dropped instead of touching the controls during shutdown.
                bClosing = true;
            }

            // Names are saved trimmed, and the user name is saved even when Windows login is
            // chosen.
            m_config.Settings.ma2db         = m_cmbMA2DB.Text.Trim();
            m_config.Settings.ma3db         = m_cmbMA3DB.Text.Trim();
            m_config.Settings.ma2server     = m_cmbSQLServer.Text.Trim();
            m_config.Settings.ma2user       = m_tbUserID.Text.Trim();
            m_config.Settings.ma2sqlCredentials = m_rbSQLLogin.Checked;
            m_config.Write();

            // Cleanup runs only once an upgrade object exists, that is, after verification was
            // reached. A running migration is stopped before domains are unloaded and incomplete
            // emails removed, then leftover files are deleted.
            if( m_DBUpgrade != null ) {
                this.Cursor = Cursors.WaitCursor;

                if( bUpgrading == true ) {
                    m_lWait.Text = CGlobals.WAIT_TOCLOSE;
                    m_DBUpgrade.Stop();
                }

                // These run whether or not a migration was started, as long as a verification
                // built the object.
                m_DBUpgrade.UnloadDomains();
                m_DBUpgrade.RemoveUncompletedEmails();
                
                //delete left over pickup files
				DeletePickupFiles();

				//delete left over queue files
				DeleteQueueFiles();

                this.Cursor = Cursors.Default;
            }
        }
    }
}
