<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Datasources.ExchangeBrowse" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Exchange mailbox or public folder</asp:Label></h3>
<asp:Panel id="Panel1" runat="server">
	<asp:DataGrid id="lstSources" runat="server" AutoGenerateColumns="false" CssClass="grid">
		<Columns>
			<asp:TemplateColumn><ItemTemplate><asp:RadioButton id="rbSelect" runat="server" GroupName="source" Visible='<%# IsSupported(Container.ItemIndex) %>' Checked='<%# SelectedSource == Container.ItemIndex %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn><ItemTemplate><img alt="" src='<%# "../../images/" + ResolveTypeIcon(Container.ItemIndex) + ".gif" %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Name"><ItemTemplate><%# Server.HtmlEncode(ResolveLocationName(Container.ItemIndex)) %></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Server"><ItemTemplate><%# ResolveServer(Container.ItemIndex) %></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Stores"><ItemTemplate>
				<asp:DataList id="dlStores" runat="server" DataSource='<%# GetStores(Container.ItemIndex) %>'><ItemTemplate><%# Server.HtmlEncode((string)Container.DataItem) %></ItemTemplate></asp:DataList>
			</ItemTemplate></asp:TemplateColumn>
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<p><asp:Label id="txtNotes" runat="server" CssClass="note">Only mailboxes and public folders can be archived.</asp:Label></p>
