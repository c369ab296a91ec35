<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.accounts" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="Footer" Src="~/UserControls/Footer.ascx" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="UsersList" Src="~/UserControls/UsersList.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Accounts</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="ListAccounts" />
<form id="Form1" method="post" runat="server">
	<h3><asp:Label id="txtAccounts" runat="server">Archived messages per mailbox</asp:Label>
		<asp:ImageButton id="butReset" runat="server" ImageUrl="~/images/refresh.gif" AlternateText="Count again" /></h3>
	<uc:ConnectionsList id="connectionsList" runat="server" />
	<div style="display: none"><uc:UsersList id="usersList" runat="server" /></div>
	<asp:Label id="lblError" runat="server" CssClass="error" />
	<asp:DataGrid id="dgUsers" runat="server" AutoGenerateColumns="false" CssClass="grid">
		<HeaderStyle CssClass="gridHeader" />
		<Columns>
			<asp:BoundColumn DataField="DisplayName" HeaderText="Name" />
			<asp:BoundColumn DataField="Name" HeaderText="Account" />
			<asp:BoundColumn DataField="PrimaryEmail" HeaderText="E-mail address" />
			<asp:BoundColumn DataField="Count" HeaderText="Messages" />
		</Columns>
	</asp:DataGrid>
</form>
<uc:Footer id="Footer1" runat="server" />
</body>
</html>
