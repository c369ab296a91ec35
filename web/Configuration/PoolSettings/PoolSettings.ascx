<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.PoolSettings.PoolSettings" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Database pool</asp:Label></h3>
<asp:Panel id="SchPanel" runat="server">
	<h4><asp:Label id="txtScheduleHeader" runat="server">Swap schedule</asp:Label></h4>
	<table>
		<tr><td><asp:Label id="txtSchedulePattern" runat="server">Swap the active database</asp:Label></td><td><asp:Label id="txtDay" runat="server" /></td></tr>
		<tr><td><asp:Label id="txtNSD" runat="server">Next swap</asp:Label></td><td><asp:Label id="NSD" runat="server" /> <asp:Label id="Time" runat="server" /></td></tr>
		<tr><td><asp:Label id="txtActive" runat="server">Enabled</asp:Label></td><td><asp:Label id="txtEnabled" runat="server" /></td></tr>
	</table>
	<asp:Button id="btnChangeSch" runat="server" Text="Change schedule" />
</asp:Panel>
<asp:Button id="btnAddSchedule" runat="server" Visible="false" Text="Add schedule" />
<asp:Panel id="Panel1" runat="server">
	<asp:DataGrid id="lstDatabases" runat="server" AutoGenerateColumns="false" DataKeyField="Priority" CssClass="grid">
		<SelectedItemStyle CssClass="selected" />
		<Columns>
			<asp:ButtonColumn HeaderText="Order" CommandName="Select" ButtonType="LinkButton" DataTextField="Priority" />
			<asp:BoundColumn HeaderText="Name" DataField="DatabaseName" />
			<asp:BoundColumn HeaderText="Type" DataField="Type" />
			<asp:BoundColumn HeaderText="Active from" DataField="SwapDate" />
			<asp:TemplateColumn HeaderText="Visible"><ItemTemplate><asp:CheckBox id="checkVisible" runat="server" Checked='<%# DataBinder.Eval(Container.DataItem, "Visible") %>' /></ItemTemplate></asp:TemplateColumn>
			<asp:EditCommandColumn EditText="Edit" />
			<asp:ButtonColumn CommandName="Stats" Text="Statistics" />
		</Columns>
	</asp:DataGrid>
	<asp:ImageButton id="btnUp" runat="server" ImageUrl="~/images/up.gif" AlternateText="Up" />
	<asp:ImageButton id="btnDown" runat="server" ImageUrl="~/images/down.gif" AlternateText="Down" />
</asp:Panel>
<p><asp:Button id="btnAddNew" runat="server" Text="Add database" /></p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
<p><asp:Label id="txtNote" runat="server" CssClass="note">The databases take turns as the active database, in this order.</asp:Label></p>
