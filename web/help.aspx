<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.help" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Help</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Help</asp:Label></h3>
<p><asp:Label id="txtText" runat="server" /></p>
<p><a href="javascript:window.close()">Close</a></p>
</body>
</html>
