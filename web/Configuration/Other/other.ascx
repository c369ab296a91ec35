<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Other.other" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Other settings</asp:Label></h3>
<h4><asp:Label id="txtVersioning" runat="server">Version</asp:Label></h4>
<table>
	<tr><td><asp:Label id="txtVersion" runat="server">Version</asp:Label></td><td><asp:Label id="Label1" runat="server" Text='<%# Config.ProductVersion %>' /></td></tr>
	<tr><td><asp:Label id="txtBuild" runat="server">Build</asp:Label></td><td><asp:Label id="Label3" runat="server" Text='<%# Config.ProductBuild %>' /></td></tr>
</table>
<h4><asp:Label id="txtEmailOptions" runat="server">E-mail</asp:Label></h4>
<table>
	<tr><td><asp:Label id="txtAdminEmail" runat="server">Administrator's e-mail address</asp:Label></td>
		<td><asp:TextBox id="txtEmail" runat="server" Columns="40" Text='<%# Config.AdminEmail %>' />
			<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" /><br />
			<asp:Label id="txtEmailNote" runat="server" CssClass="note">Notices go to this address, and forwarded messages come from it.</asp:Label></td></tr>
	<tr><td><asp:Label id="txtServer" runat="server">SMTP server</asp:Label></td>
		<td><asp:TextBox id="txtSmtpServer" runat="server" Columns="40" Text='<%# Config.SmtpServer %>' />
			<asp:RequiredFieldValidator EnableClientScript="false" id="serverReqValidator" runat="server" ControlToValidate="txtSmtpServer" Display="Dynamic" /></td></tr>
	<tr><td><asp:Label id="txtPort" runat="server">SMTP port</asp:Label></td>
		<td><asp:TextBox id="txtSmtpPort" runat="server" Columns="6" Text='<%# Config.SmtpPort %>' />
			<asp:RangeValidator EnableClientScript="false" id="portValidator" runat="server" ControlToValidate="txtSmtpPort" Type="Integer" MinimumValue="1" MaximumValue="65535" Display="Dynamic" />
			<asp:RequiredFieldValidator EnableClientScript="false" id="portReqValidator" runat="server" ControlToValidate="txtSmtpPort" Display="Dynamic" /></td></tr>
</table>
<h4><asp:Label id="txtLicensing" runat="server">Licence</asp:Label></h4>
<table>
	<tr><td><asp:Label id="txtKey" runat="server">Licence key</asp:Label></td>
		<td><asp:TextBox id="txtLicKey" runat="server" Columns="40" Text='<%# Licensing.Key %>' /> <asp:Button id="butTestKey" runat="server" Text="Check the key" /></td></tr>
	<tr><td><asp:Label id="txtStatus" runat="server">Status</asp:Label></td><td><asp:Label id="txtLicStatus" runat="server" /></td></tr>
	<tr><td><asp:Label id="txtMailboxes" runat="server">Licensed mailboxes</asp:Label></td><td><asp:Label id="txtLicMailboxes" runat="server" /></td></tr>
	<tr><td><asp:Label id="txtCurrent" runat="server">Last count</asp:Label></td><td><asp:Label id="txtLicCurrent" runat="server" /></td></tr>
</table>
