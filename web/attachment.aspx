<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.attachment" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="UsersList" Src="~/UserControls/UsersList.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<form id="Form1" method="post" runat="server">
	<div style="display: none">
		<uc:ConnectionsList id="connectionsList" runat="server" />
		<uc:UsersList id="usersList" runat="server" />
	</div>
	<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
</form>
</body>
</html>
