<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.MessageHeader" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<div class="msgHeader">
	<h4><asp:Label id="txtHeaders" runat="server">Message</asp:Label></h4>
	<div><asp:Label id="txtSubjectHeader" runat="server" CssClass="hdr">Subject:</asp:Label> <asp:Label id="txtSubject" runat="server" CssClass="subject" Text='<%# Server.HtmlEncode(Subject) %>' /></div>
	<div><asp:Label id="txtFromHeader" runat="server" CssClass="hdr">From:</asp:Label>
		<asp:Repeater id="Repeater3" runat="server" DataSource='<%# FromAddressList %>'>
			<ItemTemplate><%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).DisplayName) %> &lt;<%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).Email) %>&gt;</ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:Repeater></div>
	<div><asp:Label id="txtToHeader" runat="server" CssClass="hdr">To:</asp:Label>
		<asp:Repeater id="Repeater1" runat="server" DataSource='<%# ToAddressList %>'>
			<ItemTemplate><%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).DisplayName) %> &lt;<%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).Email) %>&gt;</ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:Repeater></div>
	<asp:Panel id="pnlCC" runat="server" Visible='<%# CCAddressList.Count > 0 %>'><asp:Label id="txtCCHeader" runat="server" CssClass="hdr">Cc:</asp:Label>
		<asp:Repeater id="Repeater2" runat="server" DataSource='<%# CCAddressList %>'>
			<ItemTemplate><%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).DisplayName) %> &lt;<%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).Email) %>&gt;</ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:Repeater></asp:Panel>
	<asp:Panel id="pnlEFrom" runat="server" Visible='<%# EFromAddressList.Count > 0 %>'><asp:Label id="txtEFromHeader" runat="server" CssClass="hdr">Envelope sender:</asp:Label>
		<asp:Repeater id="Repeater4" runat="server" DataSource='<%# EFromAddressList %>'>
			<ItemTemplate><%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).Email) %></ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:Repeater></asp:Panel>
	<asp:Panel id="pnlETo" runat="server" Visible='<%# EToAddressList.Count > 0 %>'><asp:Label id="txtEToHeader" runat="server" CssClass="hdr">Envelope recipients:</asp:Label>
		<asp:Repeater id="Repeater5" runat="server" DataSource='<%# EToAddressList %>'>
			<ItemTemplate><%# Server.HtmlEncode(((BradaTro.Dal.DalAddress)Container.DataItem).Email) %></ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:Repeater></asp:Panel>
	<div><asp:Label id="txtSentDateHeader" runat="server" CssClass="hdr">Sent:</asp:Label> <asp:Label id="Label2" runat="server" Text='<%# SentDate.ToString("g") %>' /></div>
	<div><asp:Label id="txtArchivedDateHeader" runat="server" CssClass="hdr">Archived:</asp:Label> <asp:Label id="Label3" runat="server" Text='<%# ArchivedDate.ToString("g") %>' /></div>
	<div><asp:Label id="txtSize" runat="server" CssClass="hdr">Size:</asp:Label> <asp:Label id="Label4" runat="server" Text='<%# (Size / 1024) + " KB" %>' /></div>
	<asp:Panel id="pnlAttach" runat="server" Visible='<%# AttachmentsList.Count > 0 %>'><asp:Label id="txtAttachmentsHeader" runat="server" CssClass="hdr">Attachments:</asp:Label>
		<asp:DataList id="dlAttachments" runat="server" DataSource='<%# AttachmentsList %>' RepeatDirection="Horizontal" RepeatLayout="Flow">
			<ItemTemplate><a href='attachment.aspx?ID=<%# MessageId %>&amp;ConnectionID=<%# ConnectionId %>&amp;AID=<%# Container.ItemIndex %>'><%# Server.HtmlEncode(((BradaTro.Dal.DalAttachment)Container.DataItem).FileName) %></a> (<%# ((BradaTro.Dal.DalAttachment)Container.DataItem).Size / 1024 %> KB)</ItemTemplate>
			<SeparatorTemplate>; </SeparatorTemplate>
		</asp:DataList></asp:Panel>
</div>
