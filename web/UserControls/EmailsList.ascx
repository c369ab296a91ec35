<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.EmailsList" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:DataGrid id="dgEmails" runat="server" AutoGenerateColumns="false" CssClass="grid">
	<HeaderStyle CssClass="gridHeader" />
	<Columns>
		<asp:TemplateColumn HeaderText="Address">
			<ItemTemplate><%# Server.HtmlEncode(Convert.ToString(DataBinder.Eval(Container.DataItem, "Key"))) %></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Messages">
			<ItemTemplate><%# DataBinder.Eval(Container.DataItem, "Value") %></ItemTemplate>
		</asp:TemplateColumn>
	</Columns>
</asp:DataGrid>
