<%@ Page Language="C#" AutoEventWireup="false" EnableEventValidation="false" Inherits="BradaTro.Web.Configuration.main" %>
<%-- Mono validates every radio button group of a grid row, also those the browser posts no value for (none checked), and refuses the postback: event validation is off here. --%>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="AdminTabs" Src="~/Configuration/AdminTabs.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Administration</title>
	<link rel="stylesheet" type="text/css" href="../styles.css" />
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="Administration" />
<form id="Form1" method="post" runat="server">
	<uc:AdminTabs id="ctlAdminTabs" runat="server" />
	<div class="adminPage">
		<asp:PlaceHolder id="plhWizardStep" runat="server" />
	</div>
	<p>
		<asp:Label id="txtChanged" runat="server" Visible="false" CssClass="note">The configuration has changed. Press OK to save it.</asp:Label>
		<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
		<asp:Label id="txtResult" runat="server" EnableViewState="false" Visible="false" CssClass="result" />
	</p>
	<p class="buttons">
		<asp:Button id="btnOk" runat="server" Text="OK" />
		<asp:Button id="btnCancel" runat="server" Text="Cancel" CausesValidation="false" />
	</p>
</form>
</body>
</html>
