<%@ Page Language="C#" AutoEventWireup="false" EnableEventValidation="false" Inherits="BradaTro.Web.Configuration.Datasources.Configuration" %>
<%-- Mono validates every radio button group of a grid row, also those the browser posts no value for (none checked), and refuses the postback: event validation is off here. --%>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Data source</title>
	<link rel="stylesheet" type="text/css" href="../../styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<form id="Form1" method="post" runat="server">
	<h2><img id="headerImage" runat="server" alt="" src='<%# "../../images/" + (IsExchangeType ? "store" : "location") + ".gif" %>' />
		<asp:Label id="txtHeading" runat="server">Data source</asp:Label></h2>
	<asp:PlaceHolder id="plhWizardStep" runat="server" />
	<p class="buttons">
		<asp:Button id="btnDelete" runat="server" Text="Delete" CausesValidation="false" />
		<asp:Button id="btnPrev" runat="server" Text="&lt; Back" CausesValidation="false" />
		<asp:Button id="btnNext" runat="server" Text="Next &gt;" />
		<asp:Button id="btnFinish" runat="server" Text="Finish" />
		<asp:Button id="btnCancel" runat="server" Text="Cancel" CausesValidation="false" />
	</p>
</form>
</body>
</html>
