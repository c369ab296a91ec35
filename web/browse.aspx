<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.browse" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="Footer" Src="~/UserControls/Footer.ascx" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="UsersList" Src="~/UserControls/UsersList.ascx" %>
<%@ Register TagPrefix="uc" TagName="EmailsList" Src="~/UserControls/EmailsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="Conversations" Src="~/UserControls/Conversations.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Browse</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="Browse" />
<form id="Form1" method="post" runat="server">
	<table width="100%">
		<tr>
			<td><asp:Label id="txtWelcome" runat="server">Signed in as</asp:Label> <asp:Label id="txtUser" runat="server" CssClass="user" />
				<asp:LinkButton id="butLoginChange" runat="server" CausesValidation="false">(change login)</asp:LinkButton></td>
			<td align="right"><asp:LinkButton id="lnkReset" runat="server" CausesValidation="false">Reload</asp:LinkButton></td>
		</tr>
	</table>
	<asp:Label id="txtBadBrowser" runat="server" CssClass="warning">This site is made for Internet Explorer 5.5 or later; other browsers may show it differently.</asp:Label>
	<table>
		<tr>
			<td><uc:ConnectionsList id="connectionsList" runat="server" /></td>
			<td>Mailbox: <uc:UsersList id="usersList" runat="server" /></td>
		</tr>
	</table>
	<uc:EmailsList id="emailsList" runat="server" />
	<uc:Conversations id="ctlThreads" runat="server" />
</form>
<uc:Footer id="Footer1" runat="server" />
</body>
</html>
