<%@ Control Language="C#" AutoEventWireup="false" Inherits="BradaTro.Web.Configuration.Databases.DbFinish" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="LANDETRO.Common" %>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<h3><asp:Label id="txtHeading" runat="server">Finish</asp:Label></h3>
<asp:CheckBox id="checkVisible" runat="server" Text="Users can browse and search this database" Checked='<%# Config.Visible %>' />
