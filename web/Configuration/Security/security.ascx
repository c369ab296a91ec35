<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Security.Security" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="rad" Namespace="Telerik.WebControls" Assembly="Telerik.WebControls" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Security</asp:Label></h3>
<h4><asp:Label id="txtFaOptions" runat="server">Full access</asp:Label></h4>
<p>
	<asp:Label id="txtFaGroup" runat="server">Members of this group can read every archived message:</asp:Label><br />
	<rad:RadComboBox id="comboFaGroup" runat="server" />
</p>
<h4><asp:Label id="txtManagementOptions" runat="server">Managers</asp:Label></h4>
<asp:Label id="txtManagementHeading" runat="server">A manager can read the archived messages of the members of a group.</asp:Label>
<asp:Panel id="pnlGrid" runat="server">
	<asp:DataGrid id="lstAccessGroups" runat="server" AutoGenerateColumns="false" CssClass="grid">
		<Columns>
			<asp:TemplateColumn HeaderText="Manager"><ItemTemplate><%# Server.HtmlEncode(ResolveUserEntry(Container.ItemIndex)) %></ItemTemplate></asp:TemplateColumn>
			<asp:TemplateColumn HeaderText="Group"><ItemTemplate><%# Server.HtmlEncode(ResolveGroupEntry(Container.ItemIndex)) %></ItemTemplate></asp:TemplateColumn>
			<asp:ButtonColumn CommandName="Delete" Text="Delete" />
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<p>
	<asp:Label id="txtNewManager" runat="server">Manager</asp:Label>
	<rad:RadComboBox id="comboManager" runat="server" />
	<asp:Label id="txtNewGroup" runat="server">Group</asp:Label>
	<rad:RadComboBox id="comboGroup" runat="server" />
	<asp:Button id="butAddGroup" runat="server" Text="Add" />
</p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
