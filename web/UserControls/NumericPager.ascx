<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.NumericPager" %>
<asp:Repeater id="rpButtons" runat="server">
	<ItemTemplate><asp:LinkButton id="butNav" runat="server" CausesValidation="false" CommandName="Navigate" CommandArgument='<%# Eval("Arg") %>' Text='<%# Eval("Text") %>' Enabled='<%# !(bool)Eval("Selected") %>' CssClass="pager" /></ItemTemplate>
	<SeparatorTemplate> </SeparatorTemplate>
</asp:Repeater>
