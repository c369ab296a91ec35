<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.source" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="UsersList" Src="~/UserControls/UsersList.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Message</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="Browse" />
<form id="Form1" method="post" runat="server">
	<div style="display: none">
		<uc:ConnectionsList id="connectionsList" runat="server" />
		<uc:UsersList id="usersList" runat="server" />
	</div>
	<p><asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" /></p>
	<p><asp:Label id="txtResult" runat="server" /></p>
	<p><a href="javascript:history.back()"><asp:Label id="txtBack" runat="server">Back to the message</asp:Label></a></p>
</form>
</body>
</html>
