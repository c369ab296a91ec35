<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Datasources.DSConfig" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Import Namespace="BradaTro.CS" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Data source settings</asp:Label></h3>
<p>
	<asp:Label id="txtNameHeader" runat="server">Name</asp:Label>
	<asp:TextBox id="txtName" runat="server" Columns="40" Text='<%# SourceConfig.DatasourceName %>' /><br />
	<asp:CheckBox id="checkActive" runat="server" Text="Active" Checked='<%# SourceConfig.Active %>' />
</p>
<h4><asp:Label id="txtAccessHeading" runat="server">Read the messages</asp:Label></h4>
<asp:RadioButton id="rbExOleDb" runat="server" GroupName="access" AutoPostBack="true" Text="Directly from the Exchange store" Checked='<%# SourceConfig.Type != LocationType.Imap %>' /><br />
<asp:RadioButton id="rbImap" runat="server" GroupName="access" AutoPostBack="true" Text="Over IMAP" Checked='<%# SourceConfig.Type == LocationType.Imap %>' />
<asp:PlaceHolder id="pnlImap" runat="server">
	<table>
		<tr><td><asp:Label id="txtImapServerHeader" runat="server">Server</asp:Label></td><td><asp:TextBox id="txtImapServer" runat="server" Text='<%# ImapConfig.Server %>' /></td></tr>
		<tr><td><asp:Label id="txtImapPortHeader" runat="server">Port</asp:Label></td><td><asp:TextBox id="txtImapPort" runat="server" Columns="6" Text='<%# ImapConfig.Port %>' />
			<asp:RangeValidator id="rangePort" runat="server" ControlToValidate="txtImapPort" Type="Integer" MinimumValue="1" MaximumValue="65535" Display="Dynamic" ErrorMessage="The port is a number from 1 to 65535." />
			<asp:RequiredFieldValidator id="reqPort" runat="server" ControlToValidate="txtImapPort" Display="Dynamic" ErrorMessage="Enter the port." /></td></tr>
		<tr><td></td><td><asp:CheckBox id="checkImapSsl" runat="server" Text="Use SSL" Checked='<%# ImapConfig.UseSSL %>' /></td></tr>
		<tr><td><asp:Label id="txtImapUserHeader" runat="server">User</asp:Label></td><td><asp:TextBox id="txtImapUser" runat="server" Text='<%# ImapConfig.User %>' /></td></tr>
		<tr><td><asp:Label id="txtImapPasswordHeader" runat="server">Password</asp:Label></td><td><asp:TextBox id="txtImapPassword" runat="server" TextMode="Password" Text='<%# ImapConfig.Password %>' /></td></tr>
		<tr><td><asp:Label id="txtImapMailboxHeader" runat="server">Folder</asp:Label></td><td><asp:TextBox id="txtImapMailbox" runat="server" Text='<%# ImapConfig.Mailbox %>' /></td></tr>
	</table>
</asp:PlaceHolder>
<p>
	<asp:Button id="btnTest" runat="server" Text="Test" />
	<asp:Label id="txtResult" runat="server" EnableViewState="false" CssClass="result" />
	<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
</p>
