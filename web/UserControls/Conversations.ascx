<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.Conversations" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="tree" Namespace="LANDETRO.WebComponents.aspnetTREE" Assembly="LANDETRO.WebComponents" %>
<%@ Register TagPrefix="uc" TagName="NumericPager" Src="~/UserControls/NumericPager.ascx" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:DataGrid id="dgThreads" runat="server" DataSource='<%# threads %>' DataKeyField="ThreadId" AutoGenerateColumns="false"
	AllowPaging="true" AllowCustomPaging="true" PageSize="20" ShowFooter="true" Width="100%" CssClass="grid">
	<PagerStyle Visible="false" />
	<HeaderStyle CssClass="gridHeader" />
	<FooterStyle CssClass="gridFooter" />
	<Columns>
		<asp:TemplateColumn>
			<HeaderTemplate>Conversation <asp:LinkButton id="lnkRefresh" runat="server" CausesValidation="false" CommandName="Refresh">(refresh)</asp:LinkButton></HeaderTemplate>
			<ItemTemplate>
				<asp:LinkButton id="lnkTopic" runat="server" CausesValidation="false" CommandName="Edit" Text='<%# Server.HtmlEncode(((BradaTro.Dal.DalThread)Container.DataItem).Topic) %>' />
			</ItemTemplate>
			<EditItemTemplate>
				<asp:LinkButton id="lnkTopicEdit" runat="server" CausesValidation="false" CommandName="Cancel" Text='<%# Server.HtmlEncode(((BradaTro.Dal.DalThread)Container.DataItem).Topic) %>' />
				<tree:TreeView id="tvMessages" runat="server" Width="100%" />
			</EditItemTemplate>
			<FooterTemplate>
				<uc:NumericPager id="ctlPager" runat="server" PageCount='<%# dgThreads.PageCount %>' CurrentPage='<%# dgThreads.CurrentPageIndex %>' />
			</FooterTemplate>
		</asp:TemplateColumn>
		<asp:BoundColumn DataField="Count" HeaderText="Messages" ReadOnly="true" />
		<asp:BoundColumn DataField="LastDate" HeaderText="Last message" DataFormatString="{0:g}" ReadOnly="true" />
	</Columns>
</asp:DataGrid>
