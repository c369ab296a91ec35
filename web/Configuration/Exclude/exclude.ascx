<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Exclude.exclude" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="rad" Namespace="Telerik.WebControls" Assembly="Telerik.WebControls" %>
<%@ Import Namespace="BradaTro.CS" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Exclusions</asp:Label></h3>
<asp:CheckBox id="checkExclude" runat="server" AutoPostBack="true" Text="Use the exclusion list" Checked='<%# Config.Exclude.Mode != ExcludeMode.Disabled %>' /><br />
<asp:RadioButton id="rbExcludeIf" runat="server" GroupName="mode" Text="Do not archive messages of the addresses and accounts listed" Checked='<%# Config.Exclude.Mode != ExcludeMode.ExcludeIfNot %>' /><br />
<asp:RadioButton id="rbExcludeIfNot" runat="server" GroupName="mode" Text="Archive only messages of the addresses and accounts listed" Checked='<%# Config.Exclude.Mode == ExcludeMode.ExcludeIfNot %>' />
<asp:Panel id="pnlGrid" runat="server">
	<asp:DataGrid id="lstExceptions" runat="server" AutoGenerateColumns="false" ShowHeader="false" CssClass="grid">
		<Columns>
			<asp:TemplateColumn><ItemTemplate><%# Server.HtmlEncode(ResolveExcludeEntry(Container.ItemIndex)) %></ItemTemplate></asp:TemplateColumn>
			<asp:ButtonColumn CommandName="Delete" Text="Delete" />
		</Columns>
	</asp:DataGrid>
</asp:Panel>
<p>
	<asp:Label id="txtNewException" runat="server">Add</asp:Label>
	<rad:RadComboBox id="comboNewType" runat="server" AutoPostBack="true" />
	<asp:TextBox id="txtNewData" runat="server" />
	<rad:RadComboBox id="comboUsers" runat="server" Visible="false" />
	<asp:Button id="butAddException" runat="server" Text="Add" />
</p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
