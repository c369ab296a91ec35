<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.MSSqlBrowse" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="rad" Namespace="Telerik.WebControls" Assembly="Telerik.WebControls" %>
<%@ Import Namespace="BradaTro.Dal" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">SQL Server</asp:Label></h3>
<p>
	<asp:Label id="txtServerHeader" runat="server">Server</asp:Label><br />
	<rad:RadComboBox id="comboServers" runat="server" AllowCustomText="true" />
</p>
<h4><asp:Label id="txtCredentialsHeading" runat="server">Sign in to the server</asp:Label></h4>
<asp:RadioButton id="rbWindows" runat="server" GroupName="authentication" AutoPostBack="true" Checked='<%# Config.AuthenticationType != MSSqlAuthentication.SqlServer %>' /><br />
<asp:RadioButton id="rbSql" runat="server" GroupName="authentication" AutoPostBack="true" Text="As this SQL Server login:" Checked='<%# Config.AuthenticationType == MSSqlAuthentication.SqlServer %>' /><br />
<asp:PlaceHolder id="plhSqlCredentials" runat="server">
	<asp:Label id="txtLoginHeader" runat="server">Login</asp:Label>
	<asp:TextBox id="txtLogin" runat="server" Text='<%# Config.Login %>' />
	<asp:Label id="txtPasswordHeader" runat="server">Password</asp:Label>
	<asp:TextBox id="txtPassword" runat="server" TextMode="Password" Text='<%# Config.Password %>' />
</asp:PlaceHolder>
<p><asp:Label id="txtNotes" runat="server" CssClass="note" /></p>
