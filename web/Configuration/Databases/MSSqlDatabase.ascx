<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.MSSqlDatabase" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Database on the server</asp:Label></h3>
<asp:Panel id="Panel1" runat="server">
	<asp:DataGrid id="lstDatabases" runat="server" AutoGenerateColumns="false" DataKeyField="Name" CssClass="grid">
		<Columns>
			<asp:TemplateColumn><ItemTemplate><asp:RadioButton id="rbSelected" runat="server" GroupName="database" Checked='<%# IsSelectedDb(Container.ItemIndex) %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:BoundColumn HeaderText="Name" DataField="Name" />
			<asp:BoundColumn HeaderText="Owner" DataField="Owner" />
			<asp:BoundColumn HeaderText="Size" DataField="Size" />
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
