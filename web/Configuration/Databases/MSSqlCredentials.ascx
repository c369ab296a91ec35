<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.MSSqlCredentials" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Logins of the archive</asp:Label></h3>
<h4><asp:Label id="txtHeadingArchiving" runat="server">Archiving (writes new messages)</asp:Label></h4>
<p>
	<asp:Label id="txtLoginHeaderArchiving" runat="server">Login</asp:Label>
	<asp:TextBox id="txtLoginArchiving" runat="server" Text='<%# ConfigArchiving.Login %>' />
	<asp:Label id="txtPasswordHeaderArchiving" runat="server">Password</asp:Label>
	<asp:TextBox id="txtPasswordArchiving" runat="server" TextMode="Password" Text='<%# ConfigArchiving.Password %>' /><br />
	<asp:CheckBox id="checkCreateArchiving" runat="server" Text="Create this login" Checked='<%# CreateArchivingLogin %>' />
</p>
<asp:CheckBox id="checkSameCredentials" runat="server" AutoPostBack="true" Text="Browse with the same login" Checked='<%# SameCredentials %>' />
<asp:PlaceHolder id="plhBrowsingCredentials" runat="server">
	<h4><asp:Label id="txtHeadingBrowsing" runat="server">Browsing (reads messages for the web site)</asp:Label></h4>
	<asp:Label id="txtLoginHeaderBrowsing" runat="server">Login</asp:Label>
	<asp:TextBox id="txtLoginBrowsing" runat="server" Text='<%# ConfigBrowsing.Login %>' />
	<asp:Label id="txtPasswordHeaderBrowsing" runat="server">Password</asp:Label>
	<asp:TextBox id="txtPasswordBrowsing" runat="server" TextMode="Password" Text='<%# ConfigBrowsing.Password %>' /><br />
	<asp:CheckBox id="checkCreateBrowsing" runat="server" Text="Create this login" Checked='<%# CreateBrowsingLogin %>' />
</asp:PlaceHolder>
<p><asp:Label id="txtRolesNote" runat="server" CssClass="note">Logins that are created get only the rights the archive needs.</asp:Label></p>
<asp:Label id="txtError" runat="server" EnableViewState="false" Visible="false" CssClass="error" />
