<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.DbSelect" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Name and type</asp:Label></h3>
<p>
	<asp:Label id="txtNameHeader" runat="server">Name</asp:Label><br />
	<asp:TextBox id="txtDatabaseName" runat="server" Columns="40" Text='<%# Config.DatabaseName %>' /><br />
	<asp:Label id="txtNameNote" runat="server" CssClass="note">The name users see in the list of databases.</asp:Label>
</p>
<p>
	<asp:Label id="txtTypeHeader" runat="server">Type</asp:Label><br />
	<asp:DropDownList id="ddlDatabaseType" runat="server" Enabled='<%# EnableTypeSelection %>' SelectedValue='<%# Config.Type.ToString() %>' /><br />
	<asp:Label id="txtAccessNote" runat="server" CssClass="note">A file database suits small archives only.</asp:Label>
</p>
