<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.calendar" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Choose a date</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<form id="Form1" method="post" runat="server">
	<asp:Calendar id="Calendar1" runat="server" />
</form>
</body>
</html>
