<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.Databases" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Archive databases</asp:Label></h3>
<asp:Panel id="Panel1" runat="server">
	<asp:DataGrid id="lstDatabases" runat="server" AutoGenerateColumns="false" CssClass="grid">
		<Columns>
			<asp:TemplateColumn HeaderText="Active"><ItemTemplate><asp:RadioButton id="rbActive" runat="server" GroupName="active" Checked='<%# IsActiveDb(Container.ItemIndex) %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Visible"><ItemTemplate><asp:CheckBox id="checkVisible" runat="server" Checked='<%# DataBinder.Eval(Container.DataItem, "Visible") %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:BoundColumn HeaderText="Name" DataField="DatabaseName" />
			<asp:TemplateColumn HeaderText="Type"><ItemTemplate><%# ResolveDatabaseType(Container.ItemIndex) %></ItemTemplate></asp:TemplateColumn>
			<asp:EditCommandColumn EditText="Edit" />
			<asp:ButtonColumn CommandName="Stats" Text="Statistics" />
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<p>
	<asp:Button id="butAddNew" runat="server" Text="Add database" />
	<asp:Button id="btnConfirmChange" runat="server" Visible="false" Text="Change the active database and save" />
</p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
<p><asp:Label id="txtNote" runat="server" CssClass="note">New messages go to the active database. Visible databases are searched and browsed.</asp:Label></p>
