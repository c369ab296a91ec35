<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Archiving.Archiving" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Import Namespace="BradaTro.CS" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Archiving options</asp:Label></h3>
<h4><asp:Label id="txtDirection" runat="server">Archive these messages</asp:Label></h4>
<asp:CheckBox id="checkInbound" runat="server" Text="Inbound (from outside the organization)" Checked='<%# Config.ArchiveIncoming %>' /><br />
<asp:CheckBox id="checkOutbound" runat="server" Text="Outbound (to outside the organization)" Checked='<%# Config.ArchiveOutgoing %>' /><br />
<asp:CheckBox id="checkInternal" runat="server" Text="Internal (within the organization)" Checked='<%# Config.ArchiveInternal %>' /><br />
<h4><asp:Label id="txtOptions" runat="server">Storage</asp:Label></h4>
<asp:CheckBox id="checkSource" runat="server" Text="Keep the message source" Enabled="false" Checked='<%# Config.ArchiveSource %>' /><br />
<asp:CheckBox id="checkCompress" runat="server" Text="Compress stored messages" Enabled="false" Checked='<%# Config.Compress %>' /><br />
<asp:PlaceHolder id="plhSignature" runat="server">
	<h4><asp:Label id="txtSignatureOptions" runat="server">Message signature key</asp:Label></h4>
	<asp:RadioButton id="rbDefault" runat="server" GroupName="keyType" AutoPostBack="true" Text="Default key" Checked='<%# ConfigSecurity.KeyType == EncryptionKeyType.Default %>' /><br />
	<asp:RadioButton id="rbCustom" runat="server" GroupName="keyType" AutoPostBack="true" Text="Key made from this password:" Checked='<%# ConfigSecurity.KeyType == EncryptionKeyType.Custom %>' /><br />
	<asp:PlaceHolder id="pnlPassword" runat="server">
		<asp:Label id="txtPasswordHeader" runat="server">Password</asp:Label>
		<asp:TextBox id="txtPassword" runat="server" TextMode="Password" />
	</asp:PlaceHolder>
</asp:PlaceHolder>
