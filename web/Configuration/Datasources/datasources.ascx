<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Datasources.Datasources" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Data sources</asp:Label></h3>
<asp:Panel id="Panel1" runat="server">
	<asp:DataGrid id="lstDatasourcesOther" runat="server" AutoGenerateColumns="false" CssClass="grid">
		<Columns>
			<asp:TemplateColumn HeaderText="Active"><ItemTemplate><asp:CheckBox id="checkEnableOther" runat="server" Checked='<%# DataBinder.Eval(Container.DataItem, "Active") %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn><ItemTemplate><img alt="" src='<%# "../images/" + ResolveTypeIcon(Container.ItemIndex) + ".gif" %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Name"><ItemTemplate><%# Server.HtmlEncode(ResolveName(Container.ItemIndex)) %></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Type"><ItemTemplate><%# ResolveType(Container.ItemIndex) %></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Access"><ItemTemplate><%# ResolveAccessType(Container.ItemIndex) %></ItemTemplate></asp:TemplateColumn>
			<asp:EditCommandColumn EditText="Edit" />
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<p><asp:Button id="butAddOther" runat="server" Text="Add data source" /></p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
<p><asp:Label id="txtNote" runat="server" CssClass="note">Active data sources are read for new messages to archive.</asp:Label></p>
