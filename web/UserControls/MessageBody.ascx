<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.MessageBody" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:Panel id="pnlSMIME" runat="server" Visible='<%# Encrypted || Signed %>' CssClass="smime">
	<asp:Image id="imgEncrypted" runat="server" ImageUrl="~/images/encrypted.gif" Visible='<%# Encrypted %>' />
	<asp:Label id="txtEncrypted" runat="server" Visible='<%# Encrypted %>'>This message is encrypted.</asp:Label>
	<asp:Image id="imgSigned" runat="server" ImageUrl="~/images/signed.gif" Visible='<%# Signed %>' />
	<asp:Label id="txtSigned" runat="server" Visible='<%# Signed %>'>This message is digitally signed.</asp:Label>
</asp:Panel>
<asp:Panel id="pnlTop" runat="server" Visible='<%# ShowBody %>' CssClass="body">
	<iframe src='body.aspx?ID=<%# MessageId %>&amp;ConnectionID=<%# ConnectionId %>&amp;cp=utf-8' width="100%" height="450" frameborder="0"></iframe>
</asp:Panel>
<asp:Panel id="pnlBody" runat="server" Visible='<%# !ShowBody %>'>
	<asp:Label id="txtBody" runat="server">The body of an encrypted message cannot be shown; download the source to read it.</asp:Label>
</asp:Panel>
