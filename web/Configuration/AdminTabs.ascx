<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.AdminTabs" %>
<asp:DataList id="lstTabs" runat="server" RepeatDirection="Horizontal" CssClass="adminTabs">
	<ItemTemplate><asp:LinkButton id="lnkTab" runat="server" CommandName="Select" CausesValidation="false" Text='<%# Container.DataItem %>' /></ItemTemplate>
</asp:DataList>
