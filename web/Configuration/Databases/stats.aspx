<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.Stats" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Database statistics</title>
	<link rel="stylesheet" type="text/css" href="../../styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<form id="Form1" method="post" runat="server">
	<h2><img id="headerImage" runat="server" alt="" src='<%# "../../images/" + DatabaseConfig.Type + ".gif" %>' />
		<asp:Label id="txtHeading" runat="server">Database statistics</asp:Label></h2>
	<table class="details">
		<tr><th><asp:Label id="txtConnectionNameHeader" runat="server">Name</asp:Label></th><td><asp:Label id="txtConnectionName" runat="server" Text='<%# Server.HtmlEncode(ConnectionName) %>' /></td></tr>
		<tr><th><asp:Label id="txtServerHeader" runat="server">Server</asp:Label></th><td><asp:Label id="txtServer" runat="server" Text='<%# Server.HtmlEncode(ServerName) %>' /></td></tr>
		<tr><th><asp:Label id="txtDbTypeHeader" runat="server">Type</asp:Label></th><td><asp:Label id="txtDbType" runat="server" Text='<%# DBType %>' /></td></tr>
		<tr><th><asp:Label id="txtDbNameHeader" runat="server">Database</asp:Label></th><td><asp:Label id="txtDbName" runat="server" Text='<%# Server.HtmlEncode(Statistics.DatabaseName) %>' /></td></tr>
		<tr><th><asp:Label id="txtDbDateHeader" runat="server">Created</asp:Label></th><td><asp:Label id="txtDbDate" runat="server" Text='<%# Statistics.DatabaseDate %>' /></td></tr>
		<tr><th><asp:Label id="txtDbSizeHeader" runat="server">Size</asp:Label></th><td><asp:Label id="txtDbSize" runat="server" Text='<%# Statistics.DatabaseSize %>' /></td></tr>
		<tr><th><asp:Label id="txtMessageCountHeader" runat="server">Messages</asp:Label></th><td><asp:Label id="txtMessageCount" runat="server" Text='<%# Statistics.MessagesCount %>' /></td></tr>
		<tr><th><asp:Label id="txtFirstMessageHeader" runat="server">First message</asp:Label></th><td><asp:Label id="txtFirstMessage" runat="server" Text='<%# Statistics.FirstDate %>' /></td></tr>
		<tr><th><asp:Label id="txtLastMessageHeader" runat="server">Last message</asp:Label></th><td><asp:Label id="txtLastMessage" runat="server" Text='<%# Statistics.LastDate %>' /></td></tr>
		<tr><th><asp:Label id="txtDbSchemaHeader" runat="server">Tables</asp:Label></th><td><asp:Label id="txtDbSchema" runat="server" Text='<%# StringsProvider1.GetString(txtDbSchema, SchemaOk ? "Ok" : "Failed") %>' /></td></tr>
	</table>
</form>
</body>
</html>
