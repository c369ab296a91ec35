<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.logoff" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Log off</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">You are logged off. Close the browser window to end the session.</asp:Label></h3>
<input type="button" id="butClose" runat="server" />
</body>
</html>
