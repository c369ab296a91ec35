<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.AccessBrowse" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<%@ Register TagPrefix="tree" Namespace="LANDETRO.WebComponents.aspnetTREE" Assembly="LANDETRO.WebComponents" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Database file</asp:Label></h3>
<div class="tree"><tree:TreeView id="tvFiles" runat="server" /></div>
<p>
	<asp:Label id="txtFile" runat="server">File</asp:Label><br />
	<asp:TextBox id="txtFileName" runat="server" Columns="60" Text='<%# Config.File %>' />
</p>
