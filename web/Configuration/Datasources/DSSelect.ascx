<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Datasources.DSSelect" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Kind of data source</asp:Label></h3>
<p>
	<asp:RadioButton id="rbExchangeSource" runat="server" GroupName="source" Checked='<%# IsExchangeType %>' />
	<label id="lbExchange" runat="server"><asp:Label id="rbExchangeSourceText" runat="server">A mailbox or public folder of the local Exchange server</asp:Label></label>
</p>
<p>
	<asp:RadioButton id="rbCustomSource" runat="server" GroupName="source" Checked='<%# !IsExchangeType %>' />
	<label id="lbCustom" runat="server"><asp:Label id="rbCustomSourceText" runat="server">A mailbox on an IMAP server</asp:Label></label>
</p>
