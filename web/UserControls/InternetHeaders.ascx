<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.UserControls.InternetHeaders" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<asp:LinkButton id="butShowHeaders" runat="server" CausesValidation="false">Show Internet headers</asp:LinkButton>
<asp:Panel id="pnlHeaders" runat="server" Visible="false" CssClass="inetHeaders">
	<asp:Label id="txtInetHeaders" runat="server" CssClass="hdr">Internet headers</asp:Label>
	<asp:LinkButton id="txtInetHeadersLink" runat="server" CausesValidation="false">(hide)</asp:LinkButton>
	<pre><asp:Label id="txtHeadersText" runat="server" Text='<%# Server.HtmlEncode(HeadersText) %>' /></pre>
</asp:Panel>
