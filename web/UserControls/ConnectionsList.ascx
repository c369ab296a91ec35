<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.ConnectionsList" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="rad" Namespace="Telerik.WebControls" Assembly="Telerik.WebControls" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<table id="tblMain" runat="server" cellspacing="0" cellpadding="2">
	<tr>
		<td><asp:Label id="txtHeading" runat="server">Archive:</asp:Label></td>
		<td><rad:RadComboBox id="comboConnections" runat="server" AutoPostBack="true" /></td>
	</tr>
</table>
