<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.PageTabs" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<table class="tabs" width="100%" cellspacing="0" cellpadding="0">
	<tr>
		<td>
			<asp:DataList id="lstTabs" runat="server" RepeatDirection="Horizontal">
				<ItemTemplate><asp:HyperLink id="lnkTab" runat="server" /></ItemTemplate>
			</asp:DataList>
		</td>
		<td align="right">
			<asp:DataList id="lstRightTabs" runat="server" RepeatDirection="Horizontal">
				<ItemTemplate><asp:HyperLink id="lnkRightTab" runat="server" Target="_blank" /></ItemTemplate>
			</asp:DataList>
		</td>
	</tr>
</table>
