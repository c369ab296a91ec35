<%@ Page Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.search" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="Header" Src="~/UserControls/Header.ascx" %>
<%@ Register TagPrefix="uc" TagName="Footer" Src="~/UserControls/Footer.ascx" %>
<%@ Register TagPrefix="uc" TagName="ConnectionsList" Src="~/UserControls/ConnectionsList.ascx" %>
<%@ Register TagPrefix="uc" TagName="SearchResults" Src="~/UserControls/SearchResults.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Mail Archive - Search</title>
	<link rel="stylesheet" type="text/css" href="styles.css" />
	<script type="text/javascript">
	// called by calendar.aspx with the name of the box to fill
	function DateUpdate(controlName, value)
	{
		document.getElementsByName(controlName)[0].value = value;
	}
	// the help on the operator chosen in the named drop-down
	function OpenHelp(dropId)
	{
		var drop = document.getElementsByName(dropId)[0];
		window.open("help.aspx?type=" + encodeURIComponent(drop.value), "_blank", "height=300, width=400, toolbar=no, status=no, scrollbars=yes");
	}
	</script>
</head>
<body>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<uc:Header id="Header1" runat="server" ShowTabs="true" TabName="Search" />
<form id="Form1" method="post" runat="server">
	<h3><asp:Label id="txtJournalSearch" runat="server">Search the archive</asp:Label></h3>
	<uc:ConnectionsList id="connectionsList" runat="server" />
	<asp:PlaceHolder id="plhClauses" runat="server" />
	<p>
		<asp:Button id="btnAddClause" runat="server" Text="More conditions" />
		<asp:Button id="btnRemoveClause" runat="server" Text="Fewer conditions" />
		<asp:Button id="btnPerformQuery" runat="server" Text="Search" />
		<asp:TextBox id="txtEmpty" runat="server" style="display: none" />
	</p>
	<table id="tblResults" runat="server" visible="false" width="100%">
		<tr>
			<td>
				<asp:Label id="lblError" runat="server" EnableViewState="false" CssClass="error" />
				<asp:Label id="txtResults" runat="server" />
				<asp:Label id="txtResultsOverflow" runat="server" Visible="false" CssClass="warning" />
			</td>
		</tr>
		<tr><td><uc:SearchResults id="ctlResults" runat="server" /></td></tr>
	</table>
</form>
<uc:Footer id="Footer1" runat="server" />
</body>
</html>
