<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.SearchResults" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="uc" TagName="NumericPager" Src="~/UserControls/NumericPager.ascx" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<table id="tblOptions" runat="server">
	<tr><td><asp:Label id="txtSortInstructions" runat="server">Click a column heading to sort by it; click it again to reverse the order.</asp:Label></td></tr>
</table>
<asp:DataGrid id="dgResults" runat="server" AutoGenerateColumns="false" AllowSorting="true" AllowPaging="true" AllowCustomPaging="true"
	PageSize="20" ShowFooter="true" Width="100%" CssClass="grid">
	<PagerStyle Visible="false" />
	<HeaderStyle CssClass="gridHeader" />
	<FooterStyle CssClass="gridFooter" />
	<Columns>
		<asp:TemplateColumn HeaderText="Date" SortExpression="Date">
			<ItemTemplate><%# ((BradaTro.Dal.DalSimpleMessage)Container.DataItem).SentDate.ToString("g") %></ItemTemplate>
			<FooterTemplate>
				<uc:NumericPager id="ctlPager" runat="server" PageCount='<%# dgResults.PageCount %>' CurrentPage='<%# dgResults.CurrentPageIndex %>' />
			</FooterTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="From" SortExpression="From">
			<ItemTemplate><%# Server.HtmlEncode(Convert.ToString(((BradaTro.Dal.DalSimpleMessage)Container.DataItem).From)) %></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="To" SortExpression="Recipients">
			<ItemTemplate><%# Server.HtmlEncode(Convert.ToString(((BradaTro.Dal.DalSimpleMessage)Container.DataItem).Recipients)) %></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Subject" SortExpression="Subject">
			<ItemTemplate><a href='message.aspx?ID=<%# ((BradaTro.Dal.DalSimpleMessage)Container.DataItem).MessageId %>&amp;ConnectionID=<%# ConnectionId %>'><%# Server.HtmlEncode(((BradaTro.Dal.DalSimpleMessage)Container.DataItem).Subject) %></a></ItemTemplate>
		</asp:TemplateColumn>
		<asp:TemplateColumn HeaderText="Size" SortExpression="Size">
			<ItemTemplate><%# ((BradaTro.Dal.DalSimpleMessage)Container.DataItem).Size / 1024 %> KB</ItemTemplate>
		</asp:TemplateColumn>
	</Columns>
</asp:DataGrid>
